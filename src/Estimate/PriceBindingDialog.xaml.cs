using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

/// <summary>
/// Hộp thoại <b>Áp giá vật tư (VL / NC / MTC)</b> cho một công tác dự toán.
///
/// Mỗi dòng được gán **CẢ TỈNH + VỊ TRÍ**, và thanh lọc trên cùng đổi lại
/// danh sách ứng viên để gán theo từng nơi — tô cửa ở Đà Nẵng ≠ tô cửa ở
/// An Giang, và giá thay đổi theo thời gian.
///
/// Giá trị hiển thị chỉ là giá nền của dòng.
/// </summary>
public partial class PriceBindingDialog : Window
{
    private readonly EstimateProject _project;
    private readonly EstimateItem _item;
    private readonly PriceCatalogService _priceService;
    private readonly PriceMatchService _match;
    private readonly ObservableCollection<BindingRow> _rows = new();
    private bool _initializing;
    private bool _buildingWard; // true lúc rebuild combo Phường (tránh recursion)

    /// <summary>True nếu khi bấm Lưu có ít nhất một dòng thay đổi gán giá.</summary>
    public bool Changed { get; private set; }
    /// <summary>Số dòng đã gán giá (để hiển thị footer thống kê).</summary>
    public int AppliedCount { get; private set; }

    public PriceBindingDialog(EstimateProject project, EstimateItem item, PriceCatalogService priceService)
    {
        InitializeComponent();
        _project = project;
        _item = item;
        _priceService = priceService;
        _match = new PriceMatchService(priceService);

        // Header
        TxtItem.Text = string.IsNullOrWhiteSpace(item.Name) ? item.NormCode : item.Name;
        TxtLocation.Text =
            $"{(string.IsNullOrEmpty(project.ProvinceCode)
                ? "(chưa chọn tỉnh)"
                : ProvinceRegistry.DisplayName(project.ProvinceCode))} / " +
            $"{(string.IsNullOrEmpty(project.WardCode)
                ? "(toàn tỉnh)"
                : WardDisplay(project.WardCode))}" +
            $"  ·  Vùng {project.LaborRegion}";

        // Prep rows
        foreach (var snap in item.Resources)
        {
            // Bindings are looked up by resource type plus id, so the same id under two types
            // gives two independent bindings.
            var existing = project.FindBinding(snap.Type, snap.ResourceId);
            string existingKey = existing is { LocalResourceKey.Length: > 0 }
                ? existing.LocalResourceKey : "";

            // A saved binding is rebuilt with UnitPrice 0, which makes the new-price column show
            // "?" until a live candidate with the same key replaces it.
            PriceCandidate? existingCand = null;
            if (!string.IsNullOrEmpty(existingKey))
            {
                // Hiển thị được ngay cả khi hiện giờ ở tỉnh khác (không có
                // trong catalog tỉnh đang hiển thị) — dựng lại từ gán đã lưu.
                existingCand = new PriceCandidate
                {
                    Key     = existing!.LocalResourceKey,
                    Name    = string.IsNullOrEmpty(existing.LocalResourceName)
                              ? existing.LocalResourceKey : existing.LocalResourceName,
                    Unit    = existing.LocalUnit,
                    UnitPrice = 0,
                    MatchLevel = "đã gán",
                    ProvinceCode = existing.LocalProvinceCode ?? "",
                    WardCode     = existing.LocalWardCode,
                };
            }

            _rows.Add(new BindingRow(snap, existingKey,
                existing?.LocalProvinceCode, existing?.LocalWardCode,
                existingCand));
        }
        RowGrid.ItemsSource = _rows;

        // Dropdown tỉnh + phường → load ứng viên
        // NOTE: BuildProvinceCombo/BuildWardCombo set SelectedItem → bắn
        // SelectionChanged → đệ quy vào RebuildCandidates lúc ward còn chưa
        // có selection. Đóng cổng _initializing quanh block build để tránh.
        _initializing = true;
        // The _initializing gate stops both combo SelectionChanged handlers from rebuilding
        // candidates while the ward combo has no selection yet; candidates are built once,
        // explicitly, after the gate reopens.
        BuildProvinceCombo();
        BuildWardCombo();
        _initializing = false;
        RebuildCandidates();
    }

    // ==================================================================
    // PROVINCE + WARD combos
    // ==================================================================

    private ProvinceChoice? SelectedProvince =>
        CmbProvince.SelectedItem as ProvinceChoice;

    private void BuildProvinceCombo()
    {
        var items = new List<ProvinceChoice>
        {
            new() { Code = "", IsNationwide = true, Display = "🌐  Cả nước (giá mặc định nhà nước)" },
        };
        foreach (var p in ProvinceRegistry.All)
        {
            items.Add(new ProvinceChoice
            {
                Code = p.Code,
                Display = $"{p.Name} ({p.Code})",
            });
        }
        CmbProvince.DisplayMemberPath = nameof(ProvinceChoice.Display);
        CmbProvince.ItemsSource = items;

        // Mặc định: tỉnh của dự toán, không thì tỉnh đầu tiên, cuối cùng là "Cả nước"
        var sel = items.FirstOrDefault(i =>
            !i.IsNationwide && string.Equals(i.Code, _project.ProvinceCode, StringComparison.OrdinalIgnoreCase))
            ?? items.FirstOrDefault(i => !i.IsNationwide)
            ?? items[0];
        CmbProvince.SelectedItem = sel;
    }

    private void BuildWardCombo()
    {
        var prov = SelectedProvince;
        var items = new List<WardChoice>();
        // Nationwide, or no selection, leaves the ward combo empty and disabled; RebuildCandidates
        // then sees a null ward.
        if (prov is null || prov.IsNationwide)
        {
            CmbWard.ItemsSource = items;
            CmbWard.IsEnabled = false;
            CmbWard.SelectedItem = null;
            return;
        }

        CmbWard.IsEnabled = true;
        items.Add(new WardChoice { Slug = null, Display = "Toàn tỉnh (mọi phường)" });

        List<string> wards;
        // A failing ward lookup degrades to "Toàn tỉnh" only instead of breaking the dialog.
        try { wards = _priceService.GetWards(prov.Code); }
        catch { wards = new List<string>(); }

        foreach (var w in wards)
            items.Add(new WardChoice { Slug = w, Display = WardDisplay(w) });

        CmbWard.DisplayMemberPath = nameof(WardChoice.Display);
        CmbWard.ItemsSource = items;

        // Mặc định: phường hiện tại của dự toán nếu cùng tỉnh, không thì "Toàn tỉnh"
        var sel = items[0]; // Toàn tỉnh
        // The project's ward is preselected only when the shown province is the project's own,
        // because ward slugs are compared within a province.
        if (string.Equals(prov.Code, _project.ProvinceCode, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(_project.WardCode))
        {
            var match = items.FirstOrDefault(i =>
                string.Equals(i.Slug, _project.WardCode, StringComparison.OrdinalIgnoreCase));
            if (match is not null) sel = match;
        }
        CmbWard.SelectedItem = sel;
    }

    private void CmbProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // _buildingWard suppresses the ward SelectionChanged that BuildWardCombo raises, so
        // candidates are rebuilt once per province change instead of twice.
        _buildingWard = true;
        BuildWardCombo();
        _buildingWard = false;
        RebuildCandidates();
    }

    private void CmbWard_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || _buildingWard) return;
        RebuildCandidates();
    }

    private void RebuildCandidates()
    {
        var prov = SelectedProvince;
        if (prov is null) return;

        bool nation = prov.IsNationwide;
        string? ward = (CmbWard.SelectedItem as WardChoice)?.Slug;

        foreach (var row in _rows)
        {
            var candidates = nation
                ? _match.GetCandidatesNationwide(row.Snap, _item.PricingDate, top: 15)
                : _match.GetCandidates(row.Snap, prov.Code, ward,
                                       _item.PricingDate, top: 15);

            // Giữ lựa chọn cũ của row (nếu vẫn xuất hiện trong list hoặc là "đã gán" từ file cũ)
            var cur = row.SelectedCandidate;
            // Only a real choice is carried over; a None selection lets the new list's first entry
            // win.
            var curKey = cur is { IsNone: false } ? cur.Key : "";

            // The list is never empty here, because BindingRow replaces an empty list with a
            // single None entry, and index 0 is treated as the base-price row.
            PriceCandidate newSelection = candidates[0];
            if (!string.IsNullOrEmpty(curKey))
            {
                var found = candidates.FirstOrDefault(c => c.Key == curKey);
                if (found is null)
                {
                    // Chèn ngay sau dòng giá nền để giữ lựa chọn cũ
                    candidates.Insert(1, cur);
                    found = cur;
                }
                newSelection = found;
            }

            row.SetCandidates(candidates, newSelection);
        }
    }

    // ==================================================================
    // AUTO MATCH / SAVE / CANCEL
    // ==================================================================

    private void BtnAutoMatch_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows)
        {
            // Rows that already carry a real selection, whether manual, restored or from an
            // earlier auto-match, are never overwritten.
            if (row.IsBound) continue; // giữ lựa chọn đã có
            var candidates = row.Candidates;
            // candidates[0] luôn là dòng giá nền — bỏ qua để lấy ứng viên
            // tốt nhất thực sự.
            var best = candidates.Skip(1).FirstOrDefault();
            // A candidate is auto-picked only when its score is at least 0.34; below that the row
            // keeps the base price.
            if (best is not null && best.Score >= 0.34)
                row.SelectedCandidate = best;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        int applied = 0;
        bool changed = false;

        foreach (var row in _rows)
        {
            var cand = row.SelectedCandidate;
            bool chose = cand is not null && !cand.IsNone;
            string newKey = chose ? cand!.Key : "";
            // A chosen candidate with no province is stored as "" rather than null, so RowChanged
            // can tell it apart from "no binding".
            string? newProv = chose
                ? (cand!.ProvinceCode ?? "")
                : (string?)null;
            string? newWard = chose ? cand!.WardCode : null;

            // Cờ "có thay đổi" — so cả KEY lẫn PROVINCE/WARD vì 1 key có thể
            // xuất hiện ở nhiều tỉnh (tô cửa An Giang ≠ tô cửa Đà Nẵng).
            if (RowChanged(row, newKey, newProv, newWard))
                changed = true;

            // Every row is written back, including unchosen ones, which are stored with an empty
            // key and null name, unit, province and ward, clearing any earlier binding.
            _project.SetResourceBinding(
                row.Snap,
                newKey,
                chose ? cand!.Name : null,
                chose ? cand!.Unit : null,
                newProv,
                newWard);

            if (chose) applied++;
        }

        AppliedCount = applied;
        Changed = changed;
        DialogResult = true;
    }

    private static bool RowChanged(BindingRow r, string newKey, string? newProv, string? newWard)
    {
        if (newKey != r.InitialKey) return true;
        // Null is mapped to "\0" so that null and "" count as different: an unbound row stores a
        // null province, while a bound nationwide candidate stores "".
        if (!string.Equals(newProv ?? "\0", r.InitialProvince ?? "\0", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.Equals(newWard ?? "\0", r.InitialWard ?? "\0", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    // ==================================================================
    // Ward slug display (ha-noi → Ha Noi)
    // ==================================================================
    //
    // Slug phường DB lưu ASCII-lower + nối bằng gạch (ha-noi, quan-cau-giay).
    // Dropdown dùng Title Case cho dễ đọc.
    private static string WardDisplay(string slug)
    {
        slug = (slug ?? "").Trim();
        if (slug.Length == 0) return slug;
        // Example: "quan-cau-giay" or "quan_cau_giay" both become "Quan Cau Giay"; repeated
        // separators collapse because empty parts are dropped.
        var parts = slug.Replace('_', ' ').Replace('-', ' ')
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ti = System.Globalization.CultureInfo.GetCultureInfo("vi-VN").TextInfo;
        for (int i = 0; i < parts.Length; i++)
            parts[i] = ti.ToTitleCase(parts[i].ToLowerInvariant());
        return string.Join(" ", parts);
    }

    private sealed class ProvinceChoice
    {
        public bool IsNationwide { get; init; }
        public string Code { get; init; } = "";
        public string Display { get; init; } = "";
    }

    private sealed class WardChoice
    {
        public string? Slug { get; init; }
        public string Display { get; init; } = "";
    }
}

// ---------------------------------------------------------------------------
// Row model.
// ---------------------------------------------------------------------------
public sealed class BindingRow : System.ComponentModel.INotifyPropertyChanged
{
    public ResourceSnapshot Snap { get; }
    public string InitialKey { get; }
    public string? InitialProvince { get; }
    public string? InitialWard { get; }

    private List<PriceCandidate> _candidates = new() { new PriceCandidate() };
    public List<PriceCandidate> Candidates
    {
        get => _candidates;
        private set
        {
            // An empty or null list is replaced by one default entry, so Candidates[0] and the
            // SelectedCandidate getter never index an empty list.
            _candidates = value is { Count: > 0 } ? value : new List<PriceCandidate> { new() };
            OnPropertyChanged(nameof(Candidates));
        }
    }

    public void SetCandidates(List<PriceCandidate> cands, PriceCandidate sel)
    {
        // NOTE: set Candidates TRƯỚC SelectedCandidate — ComboBox rebuild
        // list items → SelectionChanged bắn lên BindingRow.SelectedCandidate
        // (2 chiều). Đặt Selected ở cuối để ghi đè lại đúng sel truyền vào.
        Candidates = cands;
        // This must stay last: assigning Candidates makes the bound ComboBox push its own
        // selection back through the two-way binding, and this line overwrites it with sel.
        SelectedCandidate = sel;
    }

    private PriceCandidate? _selected;
    public PriceCandidate SelectedCandidate
    {
        // When nothing is selected, the first candidate is shown, which is the base-price entry.
        get => _selected ?? _candidates[0];
        set
        {
            _selected = value;
            OnPropertyChanged(nameof(SelectedCandidate));
            OnPropertyChanged(nameof(IsBound));
            OnPropertyChanged(nameof(NewPriceDisplay));
            OnPropertyChanged(nameof(SourceDisplay));
        }
    }

    public BindingRow(ResourceSnapshot snap, string initialKey,
        string? initialProvince, string? initialWard,
        PriceCandidate? existing)
    {
        Snap = snap;
        InitialKey = initialKey ?? "";
        InitialProvince = initialProvince;
        InitialWard = initialWard;
        // Seeding _selected with the rebuilt saved candidate makes the row count as bound before
        // any candidate list is loaded.
        _selected = existing;

        (TypeLabel, TypeColor) = snap.Type switch
        {
            ResourceType.Material => ("VL", "#2E7D32"),
            ResourceType.Labor => ("NC", "#1565C0"),
            ResourceType.Machine => ("MTC", "#E65100"),
            _ => ("?", "#6E7781"),
        };
        NormCode = !string.IsNullOrEmpty(snap.ResourceId) ? snap.ResourceId : "-";
        NormName = snap.Name;
        Unit = snap.Unit;
        CurrentPrice = snap.UnitPriceSnapshot;
    }

    // Display columns
    public string TypeLabel { get; }
    public string TypeColor { get; }
    public string NormCode { get; }
    public string NormName { get; }
    public string Unit { get; }
    public double CurrentPrice { get; }

    public string CurrentPriceDisplay =>
        CurrentPrice > 0 ? CurrentPrice.ToString("N0") : "0";

    public bool IsBound =>
        _selected is { IsNone: false };

    public string NewPriceDisplay => IsBound
        ? (_selected!.UnitPrice > 0 ? _selected.UnitPrice.ToString("N0") : "?")
        : "(giá nền)";

    // Cột "Nguồn": hiển thị MatchLevel để user thấy lý do tại sao pick
    // giá này.
    public string SourceDisplay => IsBound ? _selected!.MatchLevel : "-";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
