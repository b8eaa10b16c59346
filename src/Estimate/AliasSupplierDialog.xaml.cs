/*
 * Lets the user pick which supplier price entry one resource of one estimate item should use,
 * saved either for that item or for the whole project. The constructor fetches candidates from the
 * price service using the project's location, marks and selects any saved choice, and enables
 * saving only when the resource has an AliasId and at least one candidate exists. Save clears both
 * scopes of choice for the alias, writes at most one new choice, and reports through Changed
 * whether anything was written. A price binding on the same resource triggers a warning and can be
 * cleared from the dialog before saving.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

public partial class AliasSupplierDialog : Window
{
    private readonly EstimateProject _project;
    private readonly EstimateItem _item;
    private readonly ResourceSnapshot _resource;
    private readonly ObservableCollection<SupplierRow> _rows = new();
    /// <summary>
    /// Saved key when the dialog opened, or empty if there is none; Save compares the new selection
    /// with it to decide whether anything changed.
    /// </summary>
    private readonly string _initialChosenKey;
    private readonly bool _initialProjectWide;
    /// <summary>
    /// Binding found for this resource at open; it is set to null once cleared so RefreshWarning
    /// stops showing the blocking message.
    /// </summary>
    private ResourcePriceBinding _blockingBinding;
    /// <summary>
    /// Set after the binding is cleared; it makes Save rewrite the choice even when the selected
    /// supplier and scope are unchanged.
    /// </summary>
    private bool _bindingCleared;

    /// <summary>True nếu lần đóng Lưu này có làm thay đổi lựa chọn NCC (caller cần tính lại chi phí).</summary>
    public bool Changed { get; private set; }

    public AliasSupplierDialog(EstimateProject project, EstimateItem item, ResourceSnapshot resource,
        PriceCatalogService priceService)
    {
        InitializeComponent();
        _project = project ?? throw new System.ArgumentNullException(nameof(project));
        _item = item ?? throw new System.ArgumentNullException(nameof(item));
        _resource = resource ?? throw new System.ArgumentNullException(nameof(resource));
        // The price service is used only to fetch candidates in this constructor, so it is checked
        // but not stored.
        if (priceService == null) throw new System.ArgumentNullException(nameof(priceService));

        TxtItem.Text = string.IsNullOrWhiteSpace(item.Name) ? item.NormCode : item.Name;
        TxtResource.Text = string.IsNullOrWhiteSpace(resource.Name) ? resource.ResourceId : resource.Name;

        // Vị trí neo: vật liệu lọc theo phường/xã của dự án; vật liệu và nhân công lọc theo vùng lương.
        string wardCode = resource.Type == ResourceType.Material ? project.WardCode : null;
        // For any type other than material or labor, both the ward and the labor region are null,
        // leaving province and pricing date to narrow the search.
        string laborRegion = (resource.Type == ResourceType.Material ||
                              resource.Type == ResourceType.Labor) ? project.LaborRegion : null;
        var candidates = priceService.GetSupplierCandidates(resource.ResourceId, resource.Type,
            item.PricingDate, project.ProvinceCode, wardCode, laborRegion);

        // Lựa chọn NCC đã lưu (riêng mục hoặc toàn dự án) - chỉ tra khi vật liệu đã gắn AliasId.
        var choice = string.IsNullOrEmpty(resource.AliasId) ? null
            : project.FindAliasSupplierChoice(resource.AliasId, item.Id);
        _initialChosenKey = choice?.ChosenSupplierKey ?? "";
        _initialProjectWide = choice?.IsProjectWide ?? false;

        // Entry ids are compared as text because the saved key is a string, so entry Id 42 matches
        // saved key "42".
        foreach (var e in candidates.Candidates)
            _rows.Add(new SupplierRow(e, candidates.MatchLevel,
                !string.IsNullOrEmpty(_initialChosenKey) && e.Id.ToString() == _initialChosenKey));
        // With no saved choice, the first row is only flagged as in use for display; the grid
        // selection stays empty, so saving without picking a row writes nothing.
        if (string.IsNullOrEmpty(_initialChosenKey) && _rows.Count > 0) _rows[0].WasChosen = true;

        RowGrid.ItemsSource = _rows;
        if (!string.IsNullOrEmpty(_initialChosenKey))
            RowGrid.SelectedItem = _rows.FirstOrDefault(r => r.Id.ToString() == _initialChosenKey);

        ChkProjectWide.IsChecked = _initialProjectWide;

        TxtLocationLevel.Text = candidates.Found
            ? $"{candidates.SupplierCount} nhà cung cấp - tầng vị trí: {candidates.MatchLevel}"
            : "Chưa có nhà cung cấp nào tại vị trí dự án đang neo.";

        // Choices are keyed by AliasId, so without one, or without any candidate, neither saving
        // nor the project-wide option is possible.
        bool canSave = !string.IsNullOrEmpty(resource.AliasId) && _rows.Count > 0;
        BtnSave.IsEnabled = canSave;
        ChkProjectWide.IsEnabled = canSave;

        // Nếu vật liệu này đang bị ghim giá, lựa chọn NCC ở đây sẽ không có tác dụng cho tới khi gỡ khóa giá.
        _blockingBinding = project.FindBinding(resource.Type, resource.ResourceId);
        RefreshWarning(canSave);
    }

    /// <summary>
    /// Shows one message, in order of priority: the blocking binding, the just-cleared
    /// confirmation, then a missing AliasId or no candidates. The text block is hidden when the
    /// message is empty.
    /// </summary>
    private void RefreshWarning(bool canSave)
    {
        if (_blockingBinding != null)
        {
            TxtWarning.Text = "⚠ Vật liệu này đang bị GHIM GIÁ bởi \"Gán đơn giá địa phương\" (trỏ sang mã \"" + _blockingBinding.LocalResourceKey + "\") - " +
                "lựa chọn NCC ở dialog này sẽ KHÔNG có tác dụng (kể cả khi tick \"Áp dụng toàn dự án\") cho tới khi gỡ khóa. " +
                "Bấm \"Gỡ khóa giá\" bên dưới rồi Lưu lại.";
            BtnClearBinding.Visibility = Visibility.Visible;
        }
        else if (_bindingCleared)
        {
            TxtWarning.Text = "✓ Đã gỡ khóa giá cho vật liệu này - chọn NCC bên dưới rồi bấm \"Lưu & Tính lại\".";
            BtnClearBinding.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtWarning.Text = string.IsNullOrEmpty(_resource.AliasId)
                ? "⚠ Vật liệu này CHƯA gắn AliasId nên chưa thể lưu lựa chọn NCC - hãy khớp AliasId trước (xem Khớp AliasId)."
                : _rows.Count == 0 ? "⚠ Chưa có nhà cung cấp nào để chọn tại vị trí dự án đang neo." : "";
            BtnClearBinding.Visibility = Visibility.Collapsed;
        }
        TxtWarning.Visibility = string.IsNullOrEmpty(TxtWarning.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnClearBinding_Click(object sender, RoutedEventArgs e)
    {
        // Null targets remove the lock on the project at once, not on Save, so the change stays
        // even if the dialog is then closed without saving.
        _project.SetResourceBinding(_resource.Type, _resource.ResourceId, _resource.Name, _resource.Unit, null, null, null, null, null);
        _blockingBinding = null;
        _bindingCleared = true;
        RefreshWarning(BtnSave.IsEnabled);
    }

    private void BtnClearChoice_Click(object sender, RoutedEventArgs e)
    {
        RowGrid.SelectedItem = null;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var selected = RowGrid.SelectedItem as SupplierRow;
        string newKey = selected != null ? selected.Id.ToString() : "";
        bool projectWide = ChkProjectWide.IsChecked == true;
        // For example, if the saved key is "42" for this item only and the user keeps that row but
        // ticks project-wide, the scope differs and the choice is rewritten project-wide.
        bool needApply = newKey != _initialChosenKey || projectWide != _initialProjectWide || _bindingCleared;

        if (needApply)
        {
            // Luôn xóa cả lựa chọn riêng-mục lẫn toàn-dự-án trước, rồi ghi đúng một lựa chọn theo chế độ đã chọn.
            _project.ClearAliasSupplierChoice(_resource.AliasId, _item.Id);
            _project.ClearAliasSupplierChoice(_resource.AliasId, null);
            // A null item id writes the project-wide choice. An empty key writes nothing, so
            // clearing the selection and saving leaves the alias with no saved choice.
            if (!string.IsNullOrEmpty(newKey))
                _project.SetAliasSupplierChoice(_resource.AliasId, projectWide ? null : _item.Id,
                    newKey, selected.SupplierName, selected.MatchLevel);
        }

        // Changed is false when nothing differed; closing with the Close button leaves it false as
        // well.
        Changed = needApply;
        DialogResult = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held, which is why other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}

/// <summary>
/// Read-only grid row copied from a price entry. Null text fields become empty strings, and a blank
/// supplier name gets a placeholder. Only WasChosen is settable, so the dialog can flag the first
/// row after construction.
/// </summary>
public sealed class SupplierRow
{
    public long Id { get; }
    public string SupplierKey { get; }
    public string SupplierName { get; }
    public double UnitPrice { get; }
    /// <summary>
    /// N0 rounds to whole units with group separators in the current culture, for example 1234567.8
    /// becomes "1,234,568" under en-US. Zero or negative prices show "0".
    /// </summary>
    public string UnitPriceDisplay => UnitPrice > 0 ? UnitPrice.ToString("N0") : "0";   // hiện sạch, không tràn phần lẻ
    public string MatchLevel { get; }
    public string TechnicalStandard { get; }
    public string Specification { get; }
    public string Origin { get; }
    public string CommercialTerms { get; }
    public string Transport { get; }
    public string Note { get; }
    public bool WasChosen { get; set; }
    public string WasChosenDisplay => WasChosen ? "✓ Đang dùng" : "";

    public SupplierRow(PriceEntry e, string matchLevel, bool wasChosen)
    {
        Id = e.Id;
        SupplierKey = e.SupplierKey ?? "";
        SupplierName = string.IsNullOrWhiteSpace(e.SupplierName) ? "(chưa rõ NCC)" : e.SupplierName;
        UnitPrice = e.UnitPriceExVat;
        MatchLevel = matchLevel ?? "";
        TechnicalStandard = e.TechnicalStandard ?? "";
        Specification = e.Specification ?? "";
        Origin = e.Origin ?? "";
        CommercialTerms = e.CommercialTerms ?? "";
        Transport = e.Transport ?? "";
        Note = e.PriceNote ?? "";
        WasChosen = wasChosen;
    }
}
