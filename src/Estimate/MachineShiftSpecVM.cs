/*
 * Drives a machine-shift price browser. It loads every catalog entry for the selected regulation
 * into a master list, then copies the entries that match an accent-insensitive search into Rows.
 * For the selected row, it asks the rate service for a breakdown using the chosen region, labor
 * price level, saltwater flag and a fuel-price lookup, and fills the fuel, operator and cost-line
 * collections. Changing the regulation reloads and refilters, changing the search refilters, and
 * changing the selection, region, level or saltwater flag recomputes. Scalar results are plain
 * properties that OnComputedChanged announces together after each recompute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public class MachineShiftSpecVM : BaseViewModel
{
    /// <summary>
    /// Either service can end up null when no instance is passed or registered; LoadAll then yields
    /// an empty list, and Recompute shows a warning instead of computing.
    /// </summary>
    private readonly MachineShiftSpecCatalog _catalog;
    private readonly MachineShiftRateService _rates;
    /// <summary>
    /// Every row for the current regulation; Rows is rebuilt from this list on each filter change
    /// and never holds rows that are absent from it.
    /// </summary>
    private readonly List<MachineSpecRow> _all = new();

    // ── Regulation toggle ─────────────────────────────────────────────────
    private string _selectedRegulation;
    public ObservableCollection<string> Regulations { get; }
    public string SelectedRegulation
    {
        get => _selectedRegulation;
        set
        {
            if (SetProperty(ref _selectedRegulation, value))
            {
                // LoadAll must run before ApplyFilter, which reads _all. Because LoadAll creates
                // new row objects, the old selection is never in the new Rows, so ApplyFilter
                // clears it and the detail panel empties.
                LoadAll();
                ApplyFilter();
                UpdateRegulationFooter();
            }
        }
    }

    // ── Catalog list ──────────────────────────────────────────────────────
    public ObservableCollection<MachineSpecRow> Rows { get; }

    private MachineSpecRow _selectedRow;
    public MachineSpecRow SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (SetProperty(ref _selectedRow, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                // Runs on every change, including to null, so deselecting clears the breakdown.
                Recompute();
            }
        }
    }

    public bool HasSelection => _selectedRow != null;

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }
    public ICommand ClearSearchCommand { get; }

    private void ApplyFilter()
    {
        // The query and the names are both lowered and stripped of accents, so "can truc" and "Cần
        // trục" both match a full name such as "Cần trục bánh xích". Codes are only lowered.
        var q = (_searchText ?? "").Trim();
        IEnumerable<MachineSpecRow> src = _all;
        if (q.Length > 0)
        {
            var qn = StripAccents(q).ToLowerInvariant();
            src = _all.Where(r =>
                r.Code.ToLowerInvariant().Contains(qn) ||
                StripAccents(r.FullName).ToLowerInvariant().Contains(qn) ||
                StripAccents(r.GroupName).ToLowerInvariant().Contains(qn));
        }
        Rows.Clear();
        foreach (var r in src) Rows.Add(r);
        // For example, 12 matches out of 340 loaded machines gives "12/340 máy".
        CountLabel = $"{Rows.Count}/{_all.Count} máy";
        // giữ selection hợp lệ
        if (_selectedRow != null && !Rows.Contains(_selectedRow)) SelectedRow = null;
    }

    private string _countLabel = "";
    public string CountLabel
    {
        get => _countLabel;
        private set => SetProperty(ref _countLabel, value);
    }

    private string _regulationFooter = "";
    public string RegulationFooter
    {
        get => _regulationFooter;
        private set => SetProperty(ref _regulationFooter, value);
    }

    private void UpdateRegulationFooter()
    {
        var reg = _selectedRegulation;
        string desc = MachineShiftSpecCatalog.DescribeRegulationRelation(reg);
        // When the catalog describes how this regulation relates to others, that description
        // appears in parentheses after the source; otherwise it is omitted.
        RegulationFooter = string.IsNullOrEmpty(desc)
            ? $"Nguồn: {reg} Phụ lục V · Giá ca máy nổ theo (5.1)-(5.6) · Đơn giá nhiên liệu tra V93, nhân công C_TL theo Phụ lục IV."
            : $"Nguồn: {reg} Phụ lục V ({desc}) · Giá ca máy nổ theo (5.1)-(5.6) · "
              + "Đơn giá nhiên liệu tra V93, nhân công C_TL theo Phụ lục IV.";
    }

    // ── Filter controls ───────────────────────────────────────────────────
    public ObservableCollection<string> Regions { get; }
    private string _selectedRegion;
    public string SelectedRegion
    {
        get => _selectedRegion;
        set { if (SetProperty(ref _selectedRegion, value)) Recompute(); }
    }

    public ObservableCollection<LaborPriceLevel> PriceLevels { get; }
    private LaborPriceLevel _selectedLevel;
    public LaborPriceLevel SelectedLevel
    {
        get => _selectedLevel;
        set { if (SetProperty(ref _selectedLevel, value)) Recompute(); }
    }

    private bool _saltwater;
    public bool Saltwater
    {
        get => _saltwater;
        set { if (SetProperty(ref _saltwater, value)) Recompute(); }
    }

    // ── Detail breakdown (right panel) ────────────────────────────────────
    public ObservableCollection<FuelDisplay> FuelLines { get; }
    public ObservableCollection<OperatorDisplay> OperatorLines { get; }
    public ObservableCollection<BreakdownDisplay> BreakdownLines { get; }

    public string DetailTitle { get; private set; } = "Chọn 1 máy để xem chi tiết";
    public string WarningText { get; private set; } = "";

    public MachineShiftSpecVM(
        MachineShiftSpecCatalog catalog = null,
        MachineShiftRateService rates = null,
        string initialRegulation = null)
    {
        // Fall back to the shared instances when no service is injected.
        _catalog = catalog ?? MachineShiftSpecCatalog.Instance;
        _rates = rates ?? MachineShiftRateService.Instance;

        // Regulation toggle — load all distinct regulations from catalog
        Regulations = new ObservableCollection<string>();
        if (_catalog != null)
            foreach (var r in _catalog.DistinctRegulations())
                Regulations.Add(r);
        
        // Fallback if catalog is empty or null
        if (Regulations.Count == 0)
        {
            // Ensures Regulations[0] exists, so the default selection below always has a value.
            Regulations.Add("TT13/2021");
        }

        // Default selection: prefer initialRegulation if provided and exists, else first available
        _selectedRegulation = !string.IsNullOrWhiteSpace(initialRegulation) && Regulations.Contains(initialRegulation)
            ? initialRegulation
            : Regulations[0];

        // The regulation is set through its backing field above, so the setter's reload does not
        // run before Rows exists; the footer is filled explicitly here instead.
        UpdateRegulationFooter();

        Regions = new ObservableCollection<string> { "I", "II", "III", "IV" };
        // Region and level also bypass their setters, because Recompute would touch collections
        // that are created further down.
        _selectedRegion = "II";
        PriceLevels = new ObservableCollection<LaborPriceLevel>
        {
            LaborPriceLevel.Min,
            LaborPriceLevel.Avg,
            LaborPriceLevel.Max
        };
        _selectedLevel = LaborPriceLevel.Avg;

        Rows = new ObservableCollection<MachineSpecRow>();
        FuelLines = new ObservableCollection<FuelDisplay>();
        OperatorLines = new ObservableCollection<OperatorDisplay>();
        BreakdownLines = new ObservableCollection<BreakdownDisplay>();

        // Goes through the property so ApplyFilter runs and Rows is restored to the full list.
        ClearSearchCommand = new RelayCommand(_ => SearchText = "");

        // Fills the list once; nothing is selected yet, so no recompute is needed.
        LoadAll();
        ApplyFilter();
    }

    private void LoadAll()
    {
        _all.Clear();
        if (_catalog == null) return;
        // FullName falls back to the group plus the name, for example "Máy đào" and "1,25 m3" give
        // "Máy đào 1,25 m3"; Trim drops the stray space when the group is empty. One diesel fuel
        // of 65 summarises as "65 lít diezel", and no fuels or operators give "-".
        foreach (var e in _catalog.AllEffective(_selectedRegulation))
        {
            var fuels = e.ParseFuels();
            var ops = e.ParseOperators();
            _all.Add(new MachineSpecRow
            {
                Code = e.Code,
                Name = e.Name,
                GroupName = e.GroupName,
                FullName = string.IsNullOrWhiteSpace(e.FullName)
                    ? (e.GroupName + " " + e.Name).Trim()
                    : e.FullName,
                Nca = e.Nca,
                Dkh = e.Dkh,
                Dsc = e.Dsc,
                Gk = e.Gk,
                G = e.G,
                FuelSummary = fuels.Count == 0 ? "-" : string.Join(" + ", fuels.Select(f => $"{Trim(f.Qty)} {FuelLabel(f.Type)}")),
                OperatorSummary = ops.Count == 0 ? "-" : string.Join(" + ", ops.Select(o => $"{o.Count}×{o.Grade}")),
                Spec = e
            });
        }
    }

    // ── Recompute rate breakdown for the selected machine ─────────────────
    private void Recompute()
    {
        // Clears the lists, Ccm, WaitingRate and the warning first, so each early return leaves no
        // figures from the previously selected machine.
        FuelLines.Clear();
        OperatorLines.Clear();
        BreakdownLines.Clear();
        Ccm = 0;
        WaitingRate = 0;
        WarningText = "";

        var row = _selectedRow;
        if (row == null)
        {
            OnComputedChanged();
            return;
        }

        // The title and spec figures are set before the service checks, so they still show when
        // the rate cannot be computed.
        DetailTitle = row.Code + " - " + row.FullName;
        DetailG = row.G; DetailNca = row.Nca; DetailDkh = row.Dkh;
        DetailDsc = row.Dsc; DetailGk = row.Gk;

        if (_rates == null)
        {
            WarningText = "⚠ Dịch vụ tính giá ca máy (MachineShiftRateService) chưa sẵn sàng.";
            OnComputedChanged();
            return;
        }

        // The fuel lookup is passed as a delegate, so the service asks for a price for each fuel
        // it prices.
        var input = new MachineShiftRateService.MachineRateInput
        {
            Region = _selectedRegion,
            Level = _selectedLevel,
            Saltwater = _saltwater,
            FuelUnitPrice = ResolveFuelPrice
        };
        var r = _rates.Compute(row.Code, input, _selectedRegulation);
        if (!r.Ok)
        {
            WarningText = "⚠ Không tính được: " + r.Reason;
            OnComputedChanged();
            return;
        }

        foreach (var f in r.Fuels)
            FuelLines.Add(new FuelDisplay
            {
                Type = FuelLabel(f.Type), Qty = f.Qty, UnitPrice = f.UnitPrice, Kp = f.Kp, Cost = f.Cost
            });

        foreach (var o in r.Operators)
            OperatorLines.Add(new OperatorDisplay
            {
                Group = o.GroupKey, Grade = o.Grade, Count = o.Count, DayRate = o.DayRate, Cost = o.Cost
            });

        // The five cost components are labelled with their formula numbers (5.2)-(5.6); their
        // total is shown separately as Ccm.
        BreakdownLines.Add(new BreakdownDisplay("(5.2) Khấu hao  C_KH", r.Ckh));
        BreakdownLines.Add(new BreakdownDisplay("(5.3) Sửa chữa  C_SC", r.Csc));
        BreakdownLines.Add(new BreakdownDisplay("(5.4) Nhiên liệu C_NL", r.Cnl));
        BreakdownLines.Add(new BreakdownDisplay("(5.5) Nhân công  C_NC", r.Cnc));
        BreakdownLines.Add(new BreakdownDisplay("(5.6) Chi phí khác C_CPK", r.Ccpk));

        Ccm = r.Ccm;
        WaitingRate = r.WaitingRate;
        Gth = r.Gth;
        // Multiple service warnings are joined into one line separated by "; ".
        WarningText = r.Warnings.Count > 0 ? "⚠ " + string.Join("; ", r.Warnings) : "";

        OnComputedChanged();
    }

    /// <summary>Đơn giá (chưa VAT) của nhiên liệu, tra theo các mã vật liệu tương ứng với loại nhiên liệu.</summary>
    private double ResolveFuelPrice(MachineFuel f)
    {
        // Tries each material code mapped to the fuel type at today's date and returns the first
        // positive ex-VAT price. A failed lookup for one code is swallowed, so the next code is
        // tried. The result is 0 when there is no price service, no mapping for the type, or no
        // positive price.
        var svc = EstimateContext.Instance?.PriceService;
        if (svc == null) return 0;
        foreach (var code in MachineShiftRateService.FuelVCodes.TryGetValue(f.Type, out var codes)
                     ? codes : System.Array.Empty<string>())
        {
            try
            {
                var e = svc.GetPriceAt(code, ResourceType.Material, DateTime.Today);
                if (e != null && e.UnitPriceExVat > 0) return e.UnitPriceExVat;
            }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// The computed values do not raise change notifications themselves, so each exit path from
    /// Recompute must call this; a new detail property must be added here as well.
    /// </summary>
    private void OnComputedChanged()
    {
        OnPropertyChanged(nameof(DetailTitle));
        OnPropertyChanged(nameof(DetailG));
        OnPropertyChanged(nameof(DetailNca));
        OnPropertyChanged(nameof(DetailDkh));
        OnPropertyChanged(nameof(DetailDsc));
        OnPropertyChanged(nameof(DetailGk));
        OnPropertyChanged(nameof(Gth));
        OnPropertyChanged(nameof(Ccm));
        OnPropertyChanged(nameof(WaitingRate));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(HasWarning));
    }

    public double DetailG { get; private set; }
    public int DetailNca { get; private set; }
    public double DetailDkh { get; private set; }
    public double DetailDsc { get; private set; }
    public double DetailGk { get; private set; }

    // ── Row / row-level display types ─────────────────────────────────────
    public sealed class MachineSpecRow
    {
        /// <summary>
        /// Init-only snapshot of a catalog entry for the grid, with its summaries prebuilt by
        /// LoadAll; Spec keeps the source entity.
        /// </summary>
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string GroupName { get; init; } = "";
        public string FullName { get; init; } = "";
        public int Nca { get; init; }
        public double Dkh { get; init; }
        public double Dsc { get; init; }
        public double Gk { get; init; }
        public double G { get; init; }
        public string FuelSummary { get; init; } = "";
        public string OperatorSummary { get; init; } = "";
        public MachineShiftSpecEntity Spec { get; init; }
    }

    public sealed class FuelDisplay
    {
        public string Type { get; init; } = "";
        public double Qty { get; init; }
        public double UnitPrice { get; init; }
        public double Kp { get; init; }
        public double Cost { get; init; }
    }

    public sealed class OperatorDisplay
    {
        public string Group { get; init; } = "";
        public string Grade { get; init; } = "";
        public int Count { get; init; }
        public double DayRate { get; init; }
        public double Cost { get; init; }
    }

    public sealed class BreakdownDisplay
    {
        /// <summary>
        /// One labelled cost component of the breakdown panel.
        /// </summary>
        public BreakdownDisplay(string label, double value) { Label = label; Value = value; }
        public string Label { get; }
        public double Value { get; }
    }

    // ── Computed values ───────────────────────────────────────────────────
    public double Gth { get; private set; }
    public double Ccm { get; private set; }
    public double WaitingRate { get; private set; }
    /// <summary>
    /// Derived from WarningText and announced by OnComputedChanged, not by its own setter.
    /// </summary>
    public bool HasWarning => !string.IsNullOrEmpty(WarningText);

    // ── Helpers ───────────────────────────────────────────────────────────
    private static string FuelLabel(string type) => type?.ToLowerInvariant() switch
    {
        "diesel" => "lít diezel",
        "petrol" => "lít xăng",
        "electric" => "kWh điện",
        _ => "đv"
    };

    /// <summary>
    /// Whole numbers print without decimals, so 65.0 gives "65"; other values keep at most three
    /// decimals in the current culture, so 0.12345 gives "0.123".
    /// </summary>
    private static string Trim(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.###");

    /// <summary>
    /// Decomposes to FormD, drops the combining marks, maps đ and Đ (which have no decomposition)
    /// to d and D, then recomposes, so "Đầm cóc" becomes "Dam coc". Null or empty input gives "".
    /// </summary>
    private static string StripAccents(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var n = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormC);
    }
}
