using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D;

/// <summary>Thông tin tay cần / vận thăng của một đối tượng thư viện. Ok=false thì kèm Reason.</summary>
public sealed class AnimArmInfo
{
    public bool Ok { get; set; }
    public bool Loading { get; set; }
    public string Reason { get; set; }
    /// <summary>"crane" hoặc "hoist".</summary>
    public string Kind { get; set; }
    /// <summary>
    /// IsCrane and IsHoist are computed from Kind and marked JsonIgnore, so they never travel back
    /// to the viewer; only Kind does.
    /// </summary>
    [JsonIgnore] public bool IsCrane => Kind == "crane";
    [JsonIgnore] public bool IsHoist => Kind == "hoist";

    public List<AnimHoistCage> Cages { get; set; }
    public string Swing { get; set; }
    public List<string> Chain { get; set; }
    public double? GroundMin { get; set; }
    public double? GroundMax { get; set; }
    public double? MaxReach { get; set; }
    public double? MaxDepth { get; set; }
    public double? MaxHeight { get; set; }
}

/// <summary>Một khung Lồng. Floor0 là cao độ ở giá trị 0, S là hệ số đổi giá trị sang cao độ, Min/Max là hành trình khớp.</summary>
public sealed class AnimHoistCage
{
    public string Id { get; set; } = "";
    public double Floor0 { get; set; }
    public int S { get; set; } = 1;
    public double Min { get; set; }
    public double Max { get; set; }
    public string Door { get; set; }
    public double? DoorOpen { get; set; }
    public double? DoorClosed { get; set; }
    public string Mast { get; set; }
    public double? Pitch { get; set; }
    public int MastN { get; set; }
    public int MastMax { get; set; }

    /// <summary>
    /// FloorAt and ValueFor are inverses because S is 1 or -1: with Floor0=2 and S=-1, value 3
    /// gives floor -1 and floor -1 gives back value 3.
    /// </summary>
    public double FloorAt(double v) => Floor0 + S * v;
    public double ValueFor(double y) => (y - Floor0) * S;
    /// <summary>Giá trị đưa vào khớp, kẹp trong hành trình.</summary>
    public double ClampedValue(double y) => Math.Clamp(ValueFor(y), Math.Min(Min, Max), Math.Max(Min, Max));
    public double ReachFloor(double y) => FloorAt(ClampedValue(y));
    /// <summary>Số đốt cần chèn thêm cho giá trị này — 0 nếu trong hành trình, null nếu không có bước đốt.</summary>
    public int? SectionsNeeded(double y)
    {
        // A missing pitch, or one of 0.01 or less, means there is no mast step to count in, so the
        // result is null rather than zero.
        if (Pitch is not { } p || p <= 0.01) return null;
        // Room is how far the wanted value lies beyond the top of the travel; zero or negative
        // means no extra sections.
        var room = ValueFor(y) - Math.Max(Min, Max);
        // The 0.001 shave keeps an exact multiple from rounding up: room 6.0 with pitch 1.5 gives
        // 4, while room 6.2 gives 5.
        return room > 0.01 ? (int)Math.Ceiling((room - 0.001) / p) : 0;
    }
    public string NeedText(double y, System.Globalization.CultureInfo vi)
    {
        // An empty string is returned both when no sections are needed and when the pitch is
        // unknown.
        if (SectionsNeeded(y) is not (var n and > 0)) return "";
        var total = MastN + n;
        var p = (Pitch ?? 0).ToString("0.###", vi);
        // The over-limit wording is used only when MastMax is positive; a MastMax of 0 means no
        // limit is known.
        return total > MastMax && MastMax > 0
            ? $"cần thêm {n} đốt thân, tổng {total} đốt vượt tối đa {MastMax} đốt của thư viện"
            : $"cần thêm {n} đốt thân ({p} m mỗi đốt), tổng {total} đốt chèn thêm";
    }
    /// <summary>Lồng / Lồng trái.</summary>
    public string Label => (Id ?? "") switch { "long" => "Lồng", var i when i.StartsWith("long_", StringComparison.Ordinal) => "Lồng " + i[5..].Replace('_', ' ') switch { "trai" => "trái", "phai" => "phải", "truoc" => "trước", "sau" => "sau", var s2 => s2 }, var i => i };
}

public sealed class AnimReachSpec
{
    public double[] P { get; set; }
    public double? Y { get; set; }
    public double? Pull { get; set; }
    public double? Att { get; set; }
    public string Bucket { get; set; }
    public bool? Keep { get; set; }
    public bool? Hold { get; set; }
}

public sealed class AnimReachResult
{
    public bool Ok { get; set; }
    public string Reason { get; set; }
    public Dictionary<string, double> J { get; set; }
    public double Err { get; set; }
    public double? AttErr { get; set; }
    public int? Need { get; set; }
    public string Mast { get; set; }
    public int MastN { get; set; }
    public int MastMax { get; set; }
}

public sealed class AnimReachMany
{
    public bool Ok { get; set; }
    public string Reason { get; set; }
    public List<AnimReachResult> Items { get; set; } = new();
}

/// <summary>Số liệu hình hộp giới hạn của một đối tượng thư viện.</summary>
public sealed class AnimObjInfo
{
    public bool Ok { get; set; }
    public bool Hidden { get; set; }
    public bool Loading { get; set; }
    public string Reason { get; set; }
    public double[] Min { get; set; }
    public double[] Max { get; set; }
    public double[] Top { get; set; }
    public double[] Bottom { get; set; }
    public string Carrier { get; set; }
    public double[] Hook { get; set; }
}
