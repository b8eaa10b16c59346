using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Evnovik;

/// Tuỳ chọn dựng dòng dự toán từ cấu kiện: cách đổ, xi măng, đá, độ sụt, mác theo loại, ván khuôn, lót, gạch, vữa.
public sealed class ElemEstOptions
{
    public string Pour { get; set; } = "bom";
    public string Cement { get; set; } = "PCB40";
    public string Agg { get; set; } = "1x2";
    public string Slump { get; set; } = "auto";
    public string GradeFoot { get; set; } = "250";
    public string GradeCol { get; set; } = "300";
    public string GradeBeam { get; set; } = "300";
    public string GradeWall { get; set; } = "300";
    public string Form { get; set; } = "go";
    public string Lean { get; set; } = "none";
    public string Brick { get; set; } = "XAY_GACHONG_8x8x19";
    public string Mortar { get; set; } = "75|min";
}

/// Số liệu cấu kiện 3D View trả về (window.bim4d.element.estimateData()).
public sealed class ElemEstData
{
    public bool Ok { get; set; }
    public string Reason { get; set; } = "";
    public List<ElemEstEl> Els { get; set; } = new();
    public List<ElemEstLevel> Levels { get; set; } = new();
}

/// Một cấu kiện đã đo: số đo (Nums), thông số dự toán của loại (Te).
public sealed class ElemEstEl
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public string Tpl { get; set; } = "";
    public string Fam { get; set; } = "";
    /// Vật liệu nối: concrete | masonry | other.
    public string Mat { get; set; } = "";
    public string TypeName { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Level { get; set; } = "";
    public double? Top { get; set; }
    public Dictionary<string, double?>? Nums { get; set; }
    public Dictionary<string, JsonElement>? Te { get; set; }

    /// Số đo theo khoá; không có thì NaN.
    public double Num(string key) => Nums != null && Nums.TryGetValue(key, out var v) && v is double d ? d : double.NaN;
}

public sealed class ElemEstLevel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Elev { get; set; }
}

/// Một dòng dự toán dựng từ cấu kiện, cùng cách áp vào dự toán.
public sealed class ElemEstLine : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string LevelId { get; init; } = "";
    public string Level { get; init; } = "";
    public string Work { get; init; } = "";
    public string[] KindCodes { get; init; } = [];
    public string Kinds { get; init; } = "";
    public string What { get; init; } = "";
    public string Detail { get; init; } = "";
    public double Base { get; init; }
    public string BaseUnit { get; init; } = "";
    public string TemplateId { get; init; } = "";
    public NormItem? Norm { get; init; }
    public double Amount { get; init; }
    public double Quantity { get; set; }
    public double AutoQty { get; init; }
    public double KeepQty { get; set; }
    public string Unit { get; set; } = "";
    public string Note { get; init; } = "";
    public string Warning { get; set; } = "";
    public int Count { get; init; }
    public string TaskId { get; set; } = "";
    public string TaskName { get; init; } = "";
    public string OldTask { get; set; } = "";
    public EstimateItem? Existing { get; set; }
    public bool Manual { get; set; }
    public bool QtyEdited { get; set; }
    public string Action { get; set; } = "add";

    bool _include = true, _keep = true;
    public bool Include { get => _include; set { if (_include != value) { _include = value; Raise(); } } }
    /// Giữ mã đã sửa tay ở dự toán.
    public bool KeepManual { get => _keep; set { if (_keep != value) { _keep = value; Raise(); } } }

    public string Code => Norm?.Code ?? Existing?.NormCode ?? "";
    public string NormName => Norm?.Name ?? Existing?.Name ?? "";
    /// Chuỗi nguồn ghi vào dòng dự toán: khoá#mã#khối lượng.
    public string Source => Key + "#" + (Norm?.Code ?? "") + "#" + Quantity.ToString("0.####", CultureInfo.InvariantCulture);
    public string QuantityText => Action == "remove" ? "" : Quantity.ToString("0.####", Coord.CoordText.Vn) + " " + Unit;
    public string ActionText => Action switch
    {
        "add" => "Thêm", "qty" => "Cập nhật khối lượng", "norm" => "Đổi công tác", "task" => "Đổi tiến độ",
        "same" => "Không đổi", "keep" => "Giữ mã sửa tay", "remove" => "Xoá (không còn)", _ => Action,
    };

    /// Công việc tiến độ của dòng khác liên kết đang có ở dòng dự toán.
    public bool TaskChanged(EstimateItem it) =>
        TaskId.Length > 0 ? TaskId != (it.LinkedTaskId ?? "").Trim() : OldTask.Length > 0 && (it.LinkedTaskId ?? "").Trim() == OldTask;

    /// Liên kết tiến độ cần ghi: công việc của dòng; không có thì bỏ liên kết do lần trước ghi, giữ liên kết người dùng tự đặt.
    public string? WantLink(EstimateItem it) =>
        TaskId.Length > 0 ? TaskId : OldTask.Length > 0 && (it.LinkedTaskId ?? "").Trim() == OldTask ? null : it.LinkedTaskId;

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

/// Lựa chọn trong ô tra.
public sealed class ElemEstChoice(string key, string text)
{
    public string Key { get; } = key;
    public string Text { get; } = text;
}
