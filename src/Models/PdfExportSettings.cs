using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Models;

/// <summary>
/// Cấu hình header/footer PDF: các chuỗi tùy chỉnh (đều tùy chọn), trọng số cột
/// và logo/watermark tùy chọn. Số trang luôn được in.
/// </summary>
public class PdfExportSettings
{
    public string HeaderLeftLine1 { get; set; } = ""; public string HeaderLeftLine2 { get; set; } = "";
    public string HeaderCenterLine1 { get; set; } = ""; public string HeaderCenterLine2 { get; set; } = "";
    public string HeaderRightLine1 { get; set; } = ""; public string HeaderRightLine2 { get; set; } = "";
    public string FooterLeft { get; set; } = ""; public string FooterCenter { get; set; } = ""; public string FooterRight { get; set; } = "";
    public double HeaderColLeftWeight { get; set; } = 1.0; public double HeaderColCenterWeight { get; set; } = 1.0; public double HeaderColRightWeight { get; set; } = 1.0;
    public double FooterColLeftWeight { get; set; } = 1.0; public double FooterColCenterWeight { get; set; } = 1.0; public double FooterColRightWeight { get; set; } = 1.0;

    [JsonIgnore] public bool ShowPageNumber => true; // số trang luôn in

    public bool UseLogo { get; set; }
    public string LogoFilePath { get; set; } = "";
    public double LogoOpacity { get; set; } = 0.12;
    public LogoPosition LogoPosition { get; set; }
    public double LogoWidthPercent { get; set; } = 0.45;

    /// <summary>
    /// Khi write: đồng thời ghi global settings (AppData/GalvoFen/pdf-export-settings.json)
    /// — default cho project không có cấu hình riêng.
    /// </summary>
    public bool IsAppliedToAll { get; set; }

    /// <summary>Bản sao độc lập của toàn bộ settings.</summary>
    public PdfExportSettings Clone() => new()
    {
        HeaderLeftLine1 = HeaderLeftLine1, HeaderLeftLine2 = HeaderLeftLine2,
        HeaderCenterLine1 = HeaderCenterLine1, HeaderCenterLine2 = HeaderCenterLine2,
        HeaderRightLine1 = HeaderRightLine1, HeaderRightLine2 = HeaderRightLine2,
        FooterLeft = FooterLeft, FooterCenter = FooterCenter, FooterRight = FooterRight,
        HeaderColLeftWeight = HeaderColLeftWeight, HeaderColCenterWeight = HeaderColCenterWeight,
        HeaderColRightWeight = HeaderColRightWeight,
        FooterColLeftWeight = FooterColLeftWeight, FooterColCenterWeight = FooterColCenterWeight,
        FooterColRightWeight = FooterColRightWeight,
        UseLogo = UseLogo, LogoFilePath = LogoFilePath, LogoOpacity = LogoOpacity,
        LogoPosition = LogoPosition, LogoWidthPercent = LogoWidthPercent,
        IsAppliedToAll = IsAppliedToAll,
    };

    /// <summary>
    /// True khi không còn chuỗi header/footer nào và không bật logo.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(HeaderLeftLine1) && string.IsNullOrWhiteSpace(HeaderLeftLine2)
        && string.IsNullOrWhiteSpace(HeaderCenterLine1) && string.IsNullOrWhiteSpace(HeaderCenterLine2)
        && string.IsNullOrWhiteSpace(HeaderRightLine1) && string.IsNullOrWhiteSpace(HeaderRightLine2)
        && string.IsNullOrWhiteSpace(FooterLeft) && string.IsNullOrWhiteSpace(FooterCenter) && string.IsNullOrWhiteSpace(FooterRight)
        && !UseLogo;
}

/// <summary>Store settings PDF: resolve chain projectProfile → globalDefault →
/// built-in; save per-project, và global khi toggle bật.</summary>
public static class PdfExportSettingsStore
{
    // Cấu hình chung tại %AppData%\GalvoFen\pdf-export-settings.json; cấu hình
    // riêng của project lưu TRONG JSON project qua PdfExportSettingsJson.
    private static readonly string GlobalDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen");
    private static readonly string GlobalFile = Path.Combine(GlobalDir, "pdf-export-settings.json");
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>(settings đã resolve, có dùng settings đã lưu không). Bảng có cấu
    /// hình riêng không rỗng ⇒ dùng cấu hình đó; không thì dùng cấu hình chung nếu
    /// đang bật "Áp cho tất cả"; còn lại trả mặc định.</summary>
    public static (PdfExportSettings Settings, bool AppliedFromSaved) Resolve(
        EstimateProject? project, PdfReportKey reportKey)
    {
        var dict = LoadProjectDict(project);
        // A per-report entry that is empty falls through to the global settings, so clearing every
        // field in a project restores the shared default.
        if (dict.TryGetValue(reportKey, out var ps) && !ps.IsEmpty) return (ps, true);
        var gs = LoadGlobal();
        // Returned as a clone so callers editing the result never alter the object just loaded;
        // the new-default branch needs no copy.
        if (gs.IsAppliedToAll && !gs.IsEmpty) return (gs.Clone(), true);
        return (new PdfExportSettings(), false);
    }

    public static void Save(EstimateProject? project, PdfReportKey reportKey, PdfExportSettings settings)
    {
        // Per-project chỉ cập nhật khóa bảng tương ứng.
        if (project != null)
        {
            var dict = LoadProjectDict(project);
            // Cloned so later edits to the caller's object do not change what is stored until Save
            // runs again.
            dict[reportKey] = settings.Clone();
            SaveProjectDict(project, dict);
        }
        // Turning the toggle off for one report also switches the global flag off, so other
        // projects stop inheriting it even though the global file's strings are kept.
        if (settings.IsAppliedToAll)
        {
            SaveGlobal(settings);
        }
        else
        {
            // Gỡ IsAppliedToAll trong global settings nếu đang bật.
            var existing = LoadGlobal();
            // Rewrites only when the flag was on, to avoid touching the file on every save.
            if (existing.IsAppliedToAll) { existing.IsAppliedToAll = false; SaveGlobal(existing); }
        }
    }

    // MARK: — Global settings (default cho project không có per-project settings)

    /// <summary>Đọc cấu hình chung, trả default rỗng khi lỗi.</summary>
    public static PdfExportSettings LoadGlobal()
    {
        try
        {
            // A missing file and a file that cannot be read or parsed all give the same empty
            // default.
            if (!File.Exists(GlobalFile)) return new PdfExportSettings();
            var json = File.ReadAllText(GlobalFile);
            return JsonSerializer.Deserialize<PdfExportSettings>(json, JsonOpts)
                   ?? new PdfExportSettings();
        }
        catch { return new PdfExportSettings(); }
    }

    private static void SaveGlobal(PdfExportSettings settings)
    {
        try
        {
            Directory.CreateDirectory(GlobalDir);
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            File.WriteAllText(GlobalFile, json);
        }
        catch { /* cấu hình là tùy chọn — không chết khi không ghi được file */ }
    }

    // MARK: — Per-project dict (key = PdfReportKey, value = settings)

    private static Dictionary<PdfReportKey, PdfExportSettings> LoadProjectDict(EstimateProject? project)
    {
        if (project == null || string.IsNullOrWhiteSpace(project.PdfExportSettingsJson))
            return new Dictionary<PdfReportKey, PdfExportSettings>();
        try
        {
            // Keys are stored as enum names rather than numbers; names that no longer parse are
            // dropped silently on load and lost on the next save.
            var raw = JsonSerializer.Deserialize<Dictionary<string, PdfExportSettings>>(project.PdfExportSettingsJson, JsonOpts);
            if (raw == null) return new Dictionary<PdfReportKey, PdfExportSettings>();
            var dict = new Dictionary<PdfReportKey, PdfExportSettings>();
            foreach (var kv in raw)
                if (Enum.TryParse<PdfReportKey>(kv.Key, out var key))
                    dict[key] = kv.Value;
            return dict;
        }
        catch { return new Dictionary<PdfReportKey, PdfExportSettings>(); }
    }

    private static void SaveProjectDict(EstimateProject project, Dictionary<PdfReportKey, PdfExportSettings> dict)
    {
        try
        {
            var raw = new Dictionary<string, PdfExportSettings>();
            // Written by name so the JSON stays readable and independent of enum numeric values.
            foreach (var kv in dict) raw[kv.Key.ToString()] = kv.Value;
            // Any serialization failure leaves the previous JSON untouched rather than failing the
            // project save.
            project.PdfExportSettingsJson = JsonSerializer.Serialize(raw, JsonOpts);
        }
        catch { /* không làm hỏng save project */ }
    }
}
