using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.Services;

namespace GalvoFen.Building;

/// <summary>
/// Lưới trục và cao độ tầng của dự án đang mở (bảng b3d_Building): đọc, ghi, báo đổi, đẩy sang 3D View
/// (window.bim4d.building.load) và đối chiếu với tầng, trục của IFC.
/// </summary>
public sealed class BuildingService
{
    public static BuildingService Instance { get; } = new();
    private BuildingService() { }

    public event Action? Changed;

    private EstimateDbContext? _db;
    private bool _loaded;
    private BuildingDoc _doc = new();

    /// Dữ liệu lưu bị hỏng, đã mở trống.
    public bool LoadFailed { get; private set; }

    private static EstimateDbContext? Db()
    {
        try { return AnimSceneStore.TryGetDb(); } catch { return null; }
    }

    /// Tài liệu của dự án đang mở; đổi dự án thì đọc lại.
    public BuildingDoc Doc { get { EnsureProject(); return _doc; } }

    public void EnsureProject()
    {
        var db = Db();
        if (_loaded && ReferenceEquals(db, _db)) return;
        _db = db; _loaded = true; LoadFailed = false;
        if (db == null) { _doc = new BuildingDoc(); return; }
        _doc = BuildingStore.Load(db, out bool failed);
        LoadFailed = failed;
    }

    /// Ghi tài liệu (đã chuẩn hoá) vào dự án rồi báo đổi và đẩy sang 3D View.
    public bool Commit(BuildingDoc doc, out string? err)
    {
        err = null;
        EnsureProject();
        if (_db == null) { err = "Chưa mở dự án."; return false; }
        try
        {
            doc.Normalize();
            BuildingStore.Save(_db, doc);
            _doc = doc;
            LoadFailed = false;
        }
        catch (Exception ex) { err = "Không ghi được lưới trục, cao độ tầng: " + ex.Message; return false; }
        try { Changed?.Invoke(); } catch (Exception) { }
        _ = PushAsync();
        return true;
    }

    /// Dự án vừa mở: đọc lại rồi đẩy sang 3D View.
    public void OnProjectOpened()
    {
        // Thư viện của dự án (nguồn loại, phía 3D View) và việc cấu kiện đi theo lưới nối một lần.
        ElementEdit.EnsureHooked();
        _loaded = false;
        EnsureProject();
        try { Changed?.Invoke(); } catch (Exception) { }
        _ = PushAsync();
    }

    private string LoadCall() => "(window.bim4d && window.bim4d.building) ? (window.bim4d.building.load(" + Doc.ToJson() + "), true) : null";

    private async Task PushAsync()
    {
        try { await SiteBridge.EvalAsync(LoadCall()); } catch (Exception) { }
    }

    /// Đẩy lưới trục, tầng sang một khung xem riêng (mặt bằng sống).
    internal async Task PushToAsync(Plan.LiveViewHost host) => await host.EvalAsync(LoadCall());

    /// Tin từ 3D View: "buildingHello" xin dữ liệu; "buildingEdit" mang tài liệu đã sửa bằng chuột ({doc:{...}}).
    public void OnViewerMessage(string type, JsonElement msg)
    {
        if (type == "buildingHello") { _ = PushAsync(); return; }
        if (type == "buildingEdit" && msg.TryGetProperty("doc", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            var doc = BuildingDoc.Parse(d.GetRawText(), out bool failed);
            if (!failed) Commit(doc, out _);
        }
    }

    /// Tầng IFC của các mô hình đang nạp (có cao độ).
    public static List<AnimLevel> IfcLevels()
    {
        try { return AnimLevelService.GetLevels().Where(l => l.Elevation.HasValue).ToList(); }
        catch (Exception) { return new List<AnimLevel>(); }
    }

    /// Tầng dùng để dựng: tầng của dự án nếu có, không thì tầng IFC.
    public List<AnimLevel> EffectiveLevels()
    {
        var own = Doc.Levels.OrderBy(l => l.Elev).Select(l => new AnimLevel { Name = l.Name, Elevation = l.Elev }).ToList();
        return own.Count > 0 ? own : IfcLevels();
    }

    /// Lưới trục trong IFC do 3D View đọc; null khi 3D View chưa sẵn sàng.
    public static async Task<List<IfcGridInfo>?> IfcGridsAsync()
    {
        string? json = await SiteBridge.EvalAsync("(window.bim4d && window.bim4d.building && window.bim4d.building.ifcGrids) ? JSON.stringify(window.bim4d.building.ifcGrids()) : null");
        if (string.IsNullOrEmpty(json)) return null;
        // ExecuteScript trả chuỗi JSON được bọc trong một chuỗi JSON.
        if (json.StartsWith('"')) json = JsonSerializer.Deserialize<string>(json);
        return JsonSerializer.Deserialize<List<IfcGridInfo>>(json!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?.Where(g => !string.IsNullOrWhiteSpace(g.Name)).ToList() ?? new();
    }

    /// Theo dõi tầng IFC: null = tầng tạo trong GalvoFen; "" = khớp (hoặc chưa đọc được IFC); khác = lời báo lệch.
    public static string? MonitorText(BuildingLevel lv, List<AnimLevel> ifc)
    {
        if (string.IsNullOrEmpty(lv.Ifc)) return null;
        if (ifc.Count == 0) return "";
        var m = ifc.FirstOrDefault(x => x.Name == lv.Ifc);
        if (m?.Elevation is not double el) return "Không còn tầng IFC \"" + lv.Ifc + "\"";
        return Math.Abs(el - lv.Elev) < 0.0005 ? "" : "Tầng IFC \"" + lv.Ifc + "\" ở " + Math.Round(el * 1000) + " mm (lệch " + Math.Round((el - lv.Elev) * 1000) + " mm)";
    }

    /// Theo dõi trục IFC: null = trục tạo trong GalvoFen; "" = khớp (hoặc chưa đọc được IFC); khác = lời báo lệch.
    public static string? GridMonitorText(BuildingGrid g, List<IfcGridInfo>? ifc)
    {
        if (string.IsNullOrEmpty(g.Ifc)) return null;
        if (ifc == null || ifc.Count == 0) return "";
        var m = ifc.FirstOrDefault(x => x.Name == g.Ifc);
        if (m == null) return "Không còn trục IFC \"" + g.Ifc + "\"";
        double d = Math.Max(Math.Max(Math.Abs(m.X1 - g.X1), Math.Abs(m.Y1 - g.Y1)), Math.Max(Math.Abs(m.X2 - g.X2), Math.Abs(m.Y2 - g.Y2)));
        return d < 0.0005 ? "" : "Trục IFC \"" + g.Ifc + "\" lệch " + Math.Round(d * 1000) + " mm";
    }

    public static void SnapGridToIfc(BuildingGrid g, IfcGridInfo ifc)
    {
        g.X1 = ifc.X1; g.Y1 = ifc.Y1; g.X2 = ifc.X2; g.Y2 = ifc.Y2;
    }
}

/// Một trục trong IFC (toạ độ mặt bằng, m).
public sealed class IfcGridInfo
{
    public string Name { get; set; } = "";
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
}

/// Hàng thư viện trong tab Thư viện.
public sealed class BuildingLibRow
{
    public string FamilyId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string SrcPath { get; init; } = "";
    /// File nguồn không còn ở chỗ cũ (nạp lại phải chọn file khác).
    public bool Warn { get; init; }
    public int Uses { get; init; }
    public string UsesText => Uses == 0 ? "" : Uses.ToString("N0", Coord.CoordText.Vn);

    public static BuildingLibRow Of(EvnovikFamily f) => new()
    {
        FamilyId = f.FamilyId, Name = f.Row.Name, SrcPath = f.Row.SrcPath,
        Category = f.Template is { } t ? (t.CategoryName.Length > 0 ? t.CategoryName : t.Name) : f.Row.Tpl,
        Warn = f.Row.SrcPath.Length > 0 && !File.Exists(f.Row.SrcPath),
        Uses = EvnovikLibrary.Instance.Uses(f.FamilyId),
    };

    public bool SameAs(BuildingLibRow o) => o != null && FamilyId == o.FamilyId && Name == o.Name && Category == o.Category
        && SrcPath == o.SrcPath && Warn == o.Warn && Uses == o.Uses;
}

/// Gốc hàng bảng tầng/trục: người dùng sửa ô thì báo Edited.
public abstract class BuildingRowBase<T> : INotifyPropertyChanged where T : BuildingRowBase<T>
{
    public string Id { get; init; } = "";
    public string MonitorText { get; init; } = "";
    public string MonitorTip { get; init; } = "";
    public bool Warn { get; init; }
    public event Action<T>? Edited;
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set(ref string f, string? v, [CallerMemberName] string? n = null)
    {
        v ??= "";
        if (f == v) return;
        f = v;
        PropertyChanged?.Invoke(this, new(n));
        Edited?.Invoke((T)this);
    }
}

public sealed class BuildingLevelRow : BuildingRowBase<BuildingLevelRow>
{
    public string? Ifc { get; init; }
    public double? IfcElev { get; init; }
    public double Elev { get; init; }
    public string HeightText { get; init; } = "";
    string _name = "", _elev = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    public string ElevText { get => _elev; set => Set(ref _elev, value); }
    /// Giá trị đầu, không báo Edited.
    public void Init(string name, string elev) { _name = name; _elev = elev; }
}

public sealed class BuildingGridRow : BuildingRowBase<BuildingGridRow>
{
    public string LenText { get; init; } = "";
    string _name = "", _x1 = "", _y1 = "", _x2 = "", _y2 = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    public string X1Text { get => _x1; set => Set(ref _x1, value); }
    public string Y1Text { get => _y1; set => Set(ref _y1, value); }
    public string X2Text { get => _x2; set => Set(ref _x2, value); }
    public string Y2Text { get => _y2; set => Set(ref _y2, value); }
    public void Init(string name, string x1, string y1, string x2, string y2) { _name = name; _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2; }
}
