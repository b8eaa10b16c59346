/*
 * Read-only browser over the imported price catalog. The province, ward, date, type and search
 * controls feed RefreshGrid, which asks PriceCatalogService for a snapshot and shows it in the
 * main grid. Picking a row loads that item's price history for its own province and ward. A shared
 * _initializing flag stops the selection and text handlers from querying while InitFilters or
 * ReloadWards fill the combos. Search typing is debounced by a timer, so a query runs only after a
 * pause.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

/// <summary>
/// Xem bảng giá đã import: chọn tỉnh / phường / ngày tra cứu, lọc loại,
/// tìm tên → danh sách giá hiện hành; chọn mặt hàng → lịch sử theo vị trí.
///
/// Đọc qua <see cref="PriceCatalogService"/>, chỉ đọc — không sửa dữ liệu.
/// </summary>
public partial class PriceCatalogViewerDialog : Window
{
    private readonly PriceCatalogService _priceService;
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Starts true, so change events raised by InitializeComponent or before Loaded return without
    /// querying.
    /// </summary>
    private bool _initializing = true;

    public PriceCatalogViewerDialog(PriceCatalogService priceService)
    {
        InitializeComponent();
        _priceService = priceService ?? throw new ArgumentNullException(nameof(priceService));

        // Debounce tìm kiếm: không query SQL trên mỗi phím gõ.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Stopping inside Tick makes the timer fire once per typing pause instead of every 350 ms.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RefreshGrid(); };

        Loaded += (_, _) => InitFilters();
    }

    private void InitFilters()
    {
        _initializing = true;

        var provinces = _priceService.GetProvinces();
        CmbProvince.ItemsSource = provinces;
        if (provinces.Count > 0)
            CmbProvince.SelectedIndex = 0;

        DpDate.SelectedDate = DateTime.Today;
        TxtHeaderStats.Text =
            $"  {_priceService.TotalRecords:N0} bản ghi " +
            $"({_priceService.CurrentRecords:N0} hiện hành)";

        // The province selection set above was swallowed by the guard, so the wards and the grid
        // for that province are loaded explicitly here.
        _initializing = false;
        ReloadWards();   // đến đây mới nạp phường của tỉnh đầu tiên
        RefreshGrid();
    }

    private void ReloadWards()
    {
        var province = CmbProvince.SelectedItem as string;
        // The leading null entry stands for the whole province; RefreshGrid then passes a null
        // ward to the service.
        var list = new List<string?> { null };   // null = Toàn tỉnh
        if (!string.IsNullOrEmpty(province))
            list.AddRange(_priceService.GetWards(province!).Cast<string?>());

        // Chắn không để SelectionChanged của ward bắn RefreshGrid khi đang nạp.
        bool wasInit = _initializing;
        _initializing = true;
        CmbWard.ItemsSource = list;
        CmbWard.SelectedIndex = 0;
        // Restores the previous value rather than false, so a call made during initialization
        // leaves the guard up.
        _initializing = wasInit;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // Only a province change rebuilds the ward list, which resets the ward to the
        // whole-province entry before the grid refreshes.
        if (ReferenceEquals(sender, CmbProvince))
            ReloadWards();
        RefreshGrid();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        _searchDebounce.Stop();
        _searchDebounce.Start();   // chỉ query sau 350ms không gõ
    }

    private void BtnApplyFilter_Click(object sender, RoutedEventArgs e) => RefreshGrid();

    private void RefreshGrid()
    {
        var province = CmbProvince.SelectedItem as string;
        // With no imported province there is nothing to query, so the grid is cleared and the
        // footer asks for an import.
        if (string.IsNullOrEmpty(province))
        {
            DgPrices.ItemsSource = null;
            TxtFooterStats.Text = "Chưa có tỉnh nào - hãy Import đơn giá trước.";
            return;
        }

        var ward   = CmbWard.SelectedItem as string;
        // A cleared date picker falls back to today.
        var date   = DpDate.SelectedDate ?? DateTime.Today;
        var type   = SelectedType();
        var search = TxtSearch.Text?.Trim();

        try
        {
            var rows = _priceService.GetCatalogSnapshot(province, ward, date, type, search);
            DgPrices.ItemsSource = rows;

            var where = string.IsNullOrEmpty(ward) ? "toàn tỉnh" : ward;
            TxtFooterStats.Text =
                $"{rows.Count:N0} mặt hàng · {province} · {where} · " +
                $"giá tại {date:dd/MM/yyyy}";
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Lỗi tra cứu: " + ex.Message,
                ex: ex, title: "Lỗi");
        }
    }

    private ResourceType? SelectedType()
    {
        // Maps the displayed Vietnamese item text to a ResourceType; any other text or no
        // selection gives null, which is passed on to GetCatalogSnapshot as is.
        if (CmbType.SelectedItem is not ComboBoxItem item) return null;
        return item.Content?.ToString() switch
        {
            "Vật liệu"   => ResourceType.Material,
            "Nhân công"  => ResourceType.Labor,
            "Máy thi công" => ResourceType.Machine,
            _ => null,
        };
    }

    private void DgPrices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, or an item that is not a PriceEntry, empties the history pane and
        // restores its hint.
        if (DgPrices.SelectedItem is not PriceEntry pe)
        {
            DgHistory.ItemsSource = null;
            TxtHistoryTitle.Text = "(Chọn 1 dòng bên trái để xem lịch sử giá theo thời gian)";
            return;
        }

        var key = pe.ResourceId;
        var history = _priceService.GetLocationHistory(
            key, pe.Type, pe.ProvinceCode, pe.WardCode);
        DgHistory.ItemsSource = history;

        var where = string.IsNullOrEmpty(pe.WardCode) ? "toàn tỉnh" : pe.WardCode;
        TxtHistoryTitle.Text =
            $"{pe.ResourceName}\n{pe.ProvinceCode} · {where} · {history.Count} mốc giá";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
