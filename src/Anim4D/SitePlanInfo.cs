using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalvoFen.Anim4D;

/// <summary>
/// Thông tin khung tên bản vẽ xuất/in của mặt bằng thi công.
/// </summary>
public sealed class SitePlanInfo
{
    /// <summary>Độ phân giải xuất (0..2).</summary>
    public int Dpi { get; set; } = 1;

    public bool Rings { get; set; } = true;

    public bool Notes { get; set; } = true;

    /// <summary>Tên dự án.</summary>
    public string Project { get; set; }

    /// <summary>Tên công ty/đơn vị.</summary>
    public string Company { get; set; }

    /// <summary>Tên người lập.</summary>
    public string DrawnBy { get; set; }

    /// <summary>Tên người kiểm tra.</summary>
    public string CheckedBy { get; set; }

    /// <summary>Mẫu trang (0..2).</summary>
    public int Paper { get; set; }

    /// <summary>Khung tên bản vẽ.</summary>
    public SiteTitleBlock Tb { get; set; }

    /// <summary>Giá trị cũ theo id ô chữ của khung tên; Normalize chuyển sang Params rồi xóa.</summary>
    public Dictionary<string, string> TbValues { get; set; }

    /// <summary>Giá trị ô khung tên theo khóa.</summary>
    public Dictionary<string, string> Params { get; set; }

    /// <summary>
    /// Các trường JSON không nhận biết, giữ nguyên khi lưu lại.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Extra { get; set; }

    public void Normalize()
    {
        // A blank or whitespace-only value becomes null, so saved files omit it instead of holding
        // empty strings.
        static string T(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        Project = T(Project);
        Company = T(Company);
        DrawnBy = T(DrawnBy);
        CheckedBy = T(CheckedBy);
        // Paper and Dpi each pick from three presets; an out-of-range value falls to the nearest
        // end, e.g. Dpi 5 becomes 2.
        Paper = Math.Clamp(Paper, 0, 2);
        Dpi = Math.Clamp(Dpi, 0, 2);
        if (Tb != null)
        {
            // An unknown format tag or a non-positive size drops the title block. The negated
            // comparisons also reject NaN.
            if (Tb.V != "innotb/1" || !(Tb.W > 0) || !(Tb.H > 0)) Tb = null;
            else Tb.Normalize();
        }
        // Chuyển giá trị cũ theo ô chữ sang Params một lần.
        if (TbValues != null)
        {
            // Without a title block the ids cannot be mapped to keys, so the old values are
            // discarded.
            if (Tb != null)
                foreach (var (id, value) in TbValues)
                {
                    // Old values are matched to a text field by id, then stored under that field's
                    // key.
                    var o = System.Linq.Enumerable.FirstOrDefault(Tb.Texts, x => x.Id == id);
                    // Stage and info keys are filled from other data, so old values for them are
                    // not carried over.
                    if (o == null || o.Key.Length == 0 || SiteTbKeys.IsStage(o.Key) || value == null
                        || SiteTbKeys.IsInfo(o.Key)) continue;
                    Params ??= new Dictionary<string, string>();
                    // A value already in Params wins over the old one.
                    if (!Params.ContainsKey(o.Key)) Params[o.Key] = value;
                }
            // Clearing the field makes the move happen only once; the next save no longer writes
            // it.
            TbValues = null;
        }
        // Chỉ giữ khóa hợp lệ; bỏ khóa thông tin và giai đoạn.
        if (Params != null)
        {
            // Keys are collected into a list first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var k in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Params, p => p.Value == null || !SiteTbKeys.IsKey(p.Key)
                    || p.Key.Length == 0 || SiteTbKeys.IsStage(p.Key) || SiteTbKeys.IsInfo(p.Key)),
                p => p.Key)))
                Params.Remove(k);
            // An empty dictionary becomes null, so the field is left out when saved.
            if (Params.Count == 0) Params = null;
        }
    }
}

/// <summary>Một giai đoạn thi công: tên hiển thị, tiêu đề và mã khung tên, ngày,
/// mặt cắt theo tầng, bật/tắt.</summary>
public sealed class SitePlanStage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool On { get; set; } = true;
    /// <summary>now = ngày hiện tại · all = tất cả · date = đúng <see cref="Date"/> ·
    /// phase = theo giai đoạn tiến độ (<see cref="PhaseId"/>).</summary>
    public string Day { get; set; } = "now";
    /// <summary>
    /// Any value other than "level" or "z" becomes "" in Normalize, meaning no cut.
    /// </summary>
    public string Cut { get; set; } = "";           // "" / level / z
    public double CutOffset { get; set; } = 1.2;

    public string Title { get; set; }
    public string Code { get; set; }
    public string Date { get; set; }               // yyyy-MM-dd
    public string TaskName { get; set; }
    public string TaskRef { get; set; }
    /// <summary>Giai đoạn tiến độ dùng khi Day = phase.</summary>
    public string PhaseId { get; set; }
    public string CutLevel { get; set; }           // tên tầng dùng khi Cut = level
    public double? CutZ { get; set; }

    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Extra { get; set; }

    public SitePlanStage()
    {}

    /// <summary>Mã ngắn ngẫu nhiên.</summary>
    public static string NewId() => "ps_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Chuẩn hóa (id rỗng thì sinh, ngày sang yyyy-MM-dd, giới hạn phạm vi số, ô rỗng → null).</summary>
    public void Normalize()
    {
        // Whitespace-only ids get a fresh id, so each stage ends up with a non-empty key.
        Id = string.IsNullOrWhiteSpace(Id) ? NewId() : Id.Trim();
        Name = string.IsNullOrWhiteSpace(Name) ? "Giai đoạn" : Name.Trim();
        // An unknown Day value falls back to "now".
        Day = Day is "date" or "all" or "phase" ? Day : "now";
        if (string.IsNullOrWhiteSpace(PhaseId)) PhaseId = null;
        var d = DateValue;
        // Writing back through DateValue turns any date ParseDate accepts into yyyy-MM-dd; an
        // unparsable date becomes null.
        Date = d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        Cut = Cut is "level" or "z" ? Cut : "";
        if (!double.IsFinite(CutOffset)) CutOffset = 1.2;
        // A non-finite offset resets to the default before clamping, e.g. 25 becomes 20 and
        // -7.12345 becomes -5.
        CutOffset = Math.Round(Math.Clamp(CutOffset, -5, 20), 3);
        // A non-finite CutZ is cleared to null, not clamped.
        if (CutZ is double z) CutZ = double.IsFinite(z) ? Math.Round(Math.Clamp(z, -500, 2000), 3) : null;
        if (string.IsNullOrWhiteSpace(Title)) Title = null;
        if (string.IsNullOrWhiteSpace(Code)) Code = null;
        if (string.IsNullOrWhiteSpace(CutLevel)) CutLevel = null;
        if (string.IsNullOrWhiteSpace(TaskName)) TaskName = null;
        if (string.IsNullOrWhiteSpace(TaskRef)) TaskRef = null;
    }

    /// <summary>
    /// Date alone is serialized; this is a typed view over it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? DateValue
    {
        get => SiteItem.ParseDate(Date);
        set => Date = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>3 giai đoạn mặc định: phần ngầm cắt ở tầng mặt đất, hai phần còn lại không cắt.</summary>
    public static List<SitePlanStage> Defaults(string groundLevel)
    {
        var list = new List<SitePlanStage>
        {
            new() { Name = "Phần ngầm", Title = "TỔNG MẶT BẰNG THI CÔNG PHẦN NGẦM", Code = "TMB-01",
                Cut = groundLevel != null ? "level" : "", CutLevel = groundLevel, CutOffset = 1.2 },
            new() { Name = "Phần thân", Title = "TỔNG MẶT BẰNG THI CÔNG PHẦN THÂN", Code = "TMB-02" },
            new() { Name = "Hoàn thiện", Title = "TỔNG MẶT BẰNG THI CÔNG PHẦN HOÀN THIỆN", Code = "TMB-03" }
        };
        // Normalize gives each default stage a new random id.
        foreach (var s in list) s.Normalize();
        return list;
    }
}
