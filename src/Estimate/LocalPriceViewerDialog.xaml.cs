/*
 * Shows the current price catalog for one province, optionally narrowed to one ward, a resource
 * type and a search keyword, always for today's month. Once the window loads, InitFilters fills
 * the province combo, choosing a requested default province if it exists. It then fills the wards
 * and runs the first query. Every later filter change goes through RefreshGrid, which asks
 * PriceCatalogService for a snapshot. The _initializing flag keeps the change events raised while
 * combos are filled in code from running extra queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

public partial class LocalPriceViewerDialog : Window
{
    /// <summary>
    /// First ward entry; when it is selected, no ward slug is passed, so the query covers the whole
    /// province.
    /// </summary>
    private const string AllWardsLabel = "(Toàn tỉnh)";

    private readonly PriceCatalogService _priceService;
    private readonly string? _defaultProvinceCode;
    private readonly string? _defaultWardSlug;
    /// <summary>
    /// Each keystroke restarts this timer, so typing five characters quickly yields one query 300
    /// ms after the last one; the tick stops the timer so it fires once.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Starts true so that events raised while the combos are first filled are ignored until
    /// InitFilters finishes.
    /// </summary>
    private bool _initializing = true;

    public LocalPriceViewerDialog(PriceCatalogService priceService, string? defaultProvinceCode = null, string? defaultWardSlug = null)
    {
        InitializeComponent();
        _priceService = priceService ?? throw new ArgumentNullException(nameof(priceService));
        // Blank defaults become null, so the later lookups treat them as "no default".
        _defaultProvinceCode = string.IsNullOrWhiteSpace(defaultProvinceCode) ? null : defaultProvinceCode.Trim();
        _defaultWardSlug = string.IsNullOrWhiteSpace(defaultWardSlug) ? null : defaultWardSlug.Trim();

        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RefreshGrid(); };

        Loaded += (_, _) => InitFilters();
    }

    private void InitFilters()
    {
        _initializing = true;
        var codes = _priceService.GetProvinces();
        var options = codes.Select(c => new ProvinceOption
            {
                Code = c,
                Display = ProvinceRegistry.DisplayName(c)
            })
            .OrderBy(o => o.Display, StringComparer.CurrentCulture)
            .ToList();

        CmbProvince.ItemsSource = options;
        if (options.Count > 0)
        {
            // The default province is matched without regard to case; if it is absent, the first
            // option is used.
            var target = _defaultProvinceCode == null
                ? null
                : options.FirstOrDefault(o => string.Equals(o.Code, _defaultProvinceCode, StringComparison.OrdinalIgnoreCase));
            CmbProvince.SelectedItem = target ?? options[0];
        }
        TxtHeaderStats.Text = $"  {_priceService.CurrentRecords:N0} đơn giá hiện hành · {options.Count} tỉnh";
        _initializing = false;
        // Called explicitly because Filter_Changed ignored the province change made while the flag
        // was set.
        ReloadWards();
        RefreshGrid();
    }

    private void ReloadWards()
    {
        var code = (CmbProvince.SelectedItem as ProvinceOption)?.Code;
        var list = new List<string> { AllWardsLabel };
        if (!string.IsNullOrEmpty(code))
            list.AddRange(_priceService.GetWards(code));

        // The previous flag value is restored afterwards, so filling the ward combo cannot trigger
        // Filter_Changed while leaving the flag as it was.
        var prev = _initializing;
        _initializing = true;
        CmbWard.ItemsSource = list;
        var idx = 0;
        // Ưu tiên xã/phường mặc định khi mở đúng tỉnh đó; không có thì về (Toàn tỉnh).
        if (code != null && _defaultProvinceCode != null &&
            string.Equals(code, _defaultProvinceCode, StringComparison.OrdinalIgnoreCase) &&
            _defaultWardSlug != null)
        {
            // The default ward applies only when the default province is shown; a slug that is not
            // in the list leaves index 0, the whole province.
            var wi = list.FindIndex(w => string.Equals(w, _defaultWardSlug, StringComparison.OrdinalIgnoreCase));
            if (wi >= 0)
                idx = wi;
        }
        CmbWard.SelectedIndex = idx;
        _initializing = prev;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // Wards are rebuilt first, so RefreshGrid reads a ward that belongs to the new province.
        if (sender == CmbProvince) ReloadWards();
        RefreshGrid();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        // Stop then Start restarts the 300 ms interval instead of letting an earlier one fire.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    /// <summary>Tra giá theo 1 tỉnh + 1 xã/phường + tháng hiện tại.</summary>
    private void RefreshGrid()
    {
        var provinceCode = (CmbProvince.SelectedItem as ProvinceOption)?.Code;
        // Only an empty catalog leaves no province selected, so the grid is cleared and the user
        // is pointed to loading a package.
        if (string.IsNullOrEmpty(provinceCode))
        {
            DgPrices.ItemsSource = null;
            TxtFooterStats.Text = "Chưa có tỉnh nào có giá - hãy nạp Gói đơn giá tỉnh (trong Quản lý dự án).";
            return;
        }
        var selectedWard = CmbWard.SelectedItem as string;
        var wardSlug = selectedWard == null || selectedWard == AllWardsLabel ? null : selectedWard;
        var month = DateTime.Today;
        var type = SelectedType();
        var keyword = TxtSearch.Text?.Trim();

        try
        {
            var snapshot = _priceService.GetCatalogSnapshot(provinceCode, wardSlug, month, type, keyword);
            DgPrices.ItemsSource = snapshot;
            var wardDisplay = wardSlug ?? "toàn tỉnh";
            TxtFooterStats.Text =
                $"{snapshot.Count:N0} vật tư · {ProvinceRegistry.DisplayName(provinceCode)} · {wardDisplay}";
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Lỗi tra giá: " + ex.Message, ex, "Lỗi");
        }
    }

    private ResourceType? SelectedType()
    {
        // Maps the type combo's text to a ResourceType; no selection or any other text gives null,
        // meaning no type filter.
        return (CmbType.SelectedItem as ComboBoxItem)?.Content?.ToString() switch
        {
            "Vật liệu" => ResourceType.Material,
            "Nhân công" => ResourceType.Labor,
            "Máy thi công" => ResourceType.Machine,
            _ => null
        };
    }

    /// <summary>Mở thẳng hộp Nạp gói đơn giá tỉnh - không phải đi vòng Quản lý dự án.</summary>
    private void BtnPricePackages_Click(object sender, RoutedEventArgs e)
    {
        var ctx = EstimateContext.Instance;
        // The package manager needs the shared context's database and price service, so nothing
        // opens until they exist.
        if (!ctx.IsInitialized || ctx.MasterDb == null || ctx.PriceService == null)
        {
            BTMessage.Message("EstimateContext chưa sẵn sàng.", MessageInfo.Warning);
            return;
        }
        var dlg = new PricePackageManagerDialog(ctx.MasterDb, ctx.PriceService) { Owner = this };
        dlg.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// ToString returns Display, so the combo shows the readable name without an item template.
    /// </summary>
    private sealed class ProvinceOption
    {
        public string Code { get; init; } = "";
        public string Display { get; init; } = "";
        public override string ToString() => Display;
    }
}
