/*
 * Presents a searchable list of labor groups and, for the selected group, its regional price
 * ranges, its grade coefficient scale and a computed daily rate, all read from LaborPricingCatalog
 * for the selected regulation. LoadAll builds the unfiltered _all list, and ApplyFilter copies the
 * matching subset into Rows. Any change to the selected row, region, price level or grade text
 * runs Recompute, which refills RangeRows, ScaleRows and the result properties. Recompute writes
 * its outputs through private setters that raise no events, so it calls OnComputedChanged on every
 * exit path. Changing the regulation rebuilds the rows as new objects, so any current selection is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// ViewModel of tab "Đơn giá nhân công". ONE master list (no tree/category chips):
    /// search the labor groups; select one → left panel shows Nhóm giá + hệ số
    /// biểu + Hbq, right panel shows the daily rate computed by LaborPricingCatalog.
    /// </summary>
    public class LaborPricingVM : BaseViewModel
    {
        /// <summary>
        /// Null only if both the constructor argument and LaborPricingCatalog.Instance are null;
        /// LoadAll and Recompute check for that case.
        /// </summary>
        private readonly LaborPricingCatalog _catalog;

        /// <summary>1 dòng nhóm nhân công (hiển thị trong danh sách tìm kiếm/lựa chọn).</summary>
        public sealed class LaborGroupRow
        {
            public string GroupKey { get; init; } = "";
            public string Label { get; init; } = "";
            public string PriceGroupCode { get; init; } = "";
            public string CoefProfileCode { get; init; } = "";
            /// <summary>
            /// Average grade text of the group's coefficient profile, or empty when no profile is
            /// found; SelectedRow uses it to prefill GradeText.
            /// </summary>
            public string AvgGradeText { get; init; } = "";
            public bool IsDefault { get; init; }

            public bool IsMachineOperator { get; init; }
            /// <summary>
            /// The catalog entity this row was built from.
            /// </summary>
            public LaborGroupMappingEntity? Mapping { get; init; }
        }

        /// <summary>
        /// One region's min/avg/max from the price group's parsed ranges; IsCurrent marks the
        /// region that equalled SelectedRegion when Recompute ran.
        /// </summary>
        public sealed class RangeRow
        {
            public string Region { get; init; } = "";
            public double Min { get; init; }
            public double Avg { get; init; }
            public double Max { get; init; }
            public bool IsCurrent { get; init; }
        }

        /// <summary>
        /// One grade and its coefficient from the profile scale; Recompute adds these in ascending
        /// grade order.
        /// </summary>
        public sealed class ScaleRow
        {
            public int Grade { get; init; }
            public double Coef { get; init; }
        }

        /// <summary>
        /// Every row for the current regulation; Rows holds only the subset that ApplyFilter keeps.
        /// </summary>
        private readonly List<LaborGroupRow> _all = new List<LaborGroupRow>();
        private LaborGroupRow? _selectedRow;
        private string _searchText = "";
        private string _countLabel = "";
        private string _selectedRegulation;
        private string _selectedRegion;
        private LaborPricingCatalog.LevelOption _selectedLevel;
        private string _gradeText = "";

        /// <summary>
        /// Order matters: Regulations is filled before _selectedRegulation is taken from it, and
        /// all collections exist before LoadAll and ApplyFilter run. Backing fields are set
        /// directly, so no Recompute runs during construction.
        /// </summary>
        public LaborPricingVM(LaborPricingCatalog? catalog = null)
        {
            _catalog = catalog ?? LaborPricingCatalog.Instance;

            Regulations = new ObservableCollection<string>();
            if (_catalog != null)
                foreach (var r in _catalog.DistinctRegulations())
                    Regulations.Add(r);
            // Fallback so that Regulations[0] below has an element when the catalog is null or
            // lists no regulations.
            if (Regulations.Count == 0) Regulations.Add("TT13/2021");
            _selectedRegulation = Regulations[0];

            Regions = new ObservableCollection<string> { "I", "II", "III", "IV" };
            _selectedRegion = "II"; // Tuyến II — default region
            PriceLevels = new ObservableCollection<LaborPricingCatalog.LevelOption>(LaborPricingCatalog.LevelOptions);
            _selectedLevel = LaborPricingCatalog.GetLevelOption(LaborPriceLevel.Avg);

            Rows = new ObservableCollection<LaborGroupRow>();
            RangeRows = new ObservableCollection<RangeRow>();
            ScaleRows = new ObservableCollection<ScaleRow>();

            // Goes through the SearchText setter, so the filter is reapplied.
            ClearSearchCommand = new RelayCommand(_ => SearchText = "");

            LoadAll();
            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds _all for the current regulation. A blank label falls back to the key: Label "
        /// " with GroupKey "X1" shows "X1".
        /// </summary>
        private void LoadAll()
        {
            _all.Clear();
            if (_catalog == null) return;
            foreach (var m in _catalog.AllMappings(_selectedRegulation))
            {
                // The profile is looked up here only to copy its average grade text.
                var p = _catalog.GetProfile(m.CoefProfileCode, _selectedRegulation);
                _all.Add(new LaborGroupRow
                {
                    GroupKey = m.GroupKey,
                    Label = string.IsNullOrWhiteSpace(m.Label) ? m.GroupKey : m.Label,
                    PriceGroupCode = m.PriceGroupCode,
                    CoefProfileCode = m.CoefProfileCode,
                    AvgGradeText = p?.AvgGradeText ?? "",
                    IsDefault = m.IsDefault,
                    IsMachineOperator = m.IsMachineOperator,
                    Mapping = m
                });
            }
        }

        public ObservableCollection<LaborGroupRow> Rows { get; }

        public LaborGroupRow? SelectedRow
        {
            get => _selectedRow;
            set
            {
                // SetProperty returns false for an unchanged value, so reselecting the same row
                // does not recompute.
                if (SetProperty(ref _selectedRow, value))
                {
                    OnPropertyChanged(nameof(HasSelection));
                    // Prefill the grade from the group while still empty (never
                    // overwrite user typing)
                    if (value != null && string.IsNullOrWhiteSpace(_gradeText))
                        _gradeText = value.AvgGradeText;
                    // _gradeText was written directly, so the GradeText setter's Recompute is
                    // skipped; the single Recompute below covers the new group and grade. Because
                    // prefilling happens only while the text is empty, a grade from an earlier
                    // selection carries over to the next group.
                    OnPropertyChanged(nameof(GradeText));
                    Recompute();
                }
            }
        }

        public bool HasSelection => _selectedRow != null;

        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
        }
        public ICommand ClearSearchCommand { get; }

        /// <summary>
        /// An empty or whitespace query keeps all rows. Matching is case-insensitive, and accents
        /// are stripped from the query and Label but not from GroupKey or PriceGroupCode. For
        /// example, "Nhóm" becomes "nhom" and matches a label containing "nhóm".
        /// </summary>
        private void ApplyFilter()
        {
            var q = (_searchText ?? "").Trim();
            IEnumerable<LaborGroupRow> filtered = _all;
            if (q.Length > 0)
            {
                string qn = StripAccents(q).ToLowerInvariant();
                filtered = _all.Where(r =>
                    r.GroupKey.ToLowerInvariant().Contains(qn) ||
                    StripAccents(r.Label).ToLowerInvariant().Contains(qn) ||
                    r.PriceGroupCode.ToLowerInvariant().Contains(qn));
            }
            Rows.Clear();
            foreach (var r in filtered) Rows.Add(r);
            // For example, 3 rows shown out of 20 gives "3/20 nhóm".
            CountLabel = $"{Rows.Count}/{_all.Count} nhóm";
            // Drops a selection that the filter removed. Going through SelectedRow runs Recompute,
            // which zeroes the computed values.
            if (_selectedRow != null && !Rows.Contains(_selectedRow))
                SelectedRow = null;
        }

        public string CountLabel
        {
            get => _countLabel;
            private set => SetProperty(ref _countLabel, value);
        }

        // ---------- ngữ cảnh đơn giá (left panel) ----------

        public ObservableCollection<string> Regulations { get; }

        public string SelectedRegulation
        {
            get => _selectedRegulation;
            // The rebuilt rows are new objects, so ApplyFilter always clears a previous selection
            // here.
            set { if (SetProperty(ref _selectedRegulation, value)) { LoadAll(); ApplyFilter(); /* grade/coef từ catalog mới */ } }
        }

        public ObservableCollection<string> Regions { get; }

        public string SelectedRegion
        {
            get => _selectedRegion;
            set { if (SetProperty(ref _selectedRegion, value)) Recompute(); }
        }

        public ObservableCollection<LaborPricingCatalog.LevelOption> PriceLevels { get; }

        public LaborPricingCatalog.LevelOption SelectedLevel
        {
            get => _selectedLevel;
            set { if (SetProperty(ref _selectedLevel, value)) Recompute(); }
        }

        public string GradeText
        {
            get => _gradeText;
            set { if (SetProperty(ref _gradeText, value)) Recompute(); }
        }

        // ---------- chi tiết nhóm (left panel) ----------

        public string DetailTitle { get; private set; } = "Chọn 1 nhóm để xem chi tiết";
        public string DetailPriceGroup { get; private set; } = "";
        public string DetailProfile { get; private set; } = "";
        public string DetailAvgGrade { get; private set; } = "";
        public double DetailHbq { get; private set; }

        public ObservableCollection<RangeRow> RangeRows { get; }
        public ObservableCollection<ScaleRow> ScaleRows { get; }

        // ---------- tính toán (right panel) ----------

        public double DayRate { get; private set; }
        public double GroupRate { get; private set; }
        public double Coef { get; private set; }
        public double AvgCoef { get; private set; }

        public string WarningText { get; private set; } = "";

        public bool HasWarning => !string.IsNullOrEmpty(WarningText);

        /// <summary>
        /// Resets every computed output first, so a failed lookup or calculation shows zeros and a
        /// warning rather than the previous group's numbers.
        /// </summary>
        private void Recompute()
        {
            RangeRows.Clear();
            ScaleRows.Clear();
            DayRate = GroupRate = Coef = AvgCoef = 0;
            WarningText = "";

            var row = _selectedRow;
            if (row == null)
            {
                OnComputedChanged();
                return;
            }

            DetailTitle = row.GroupKey + " - " + row.Label;
            DetailPriceGroup = row.PriceGroupCode;
            DetailProfile = row.CoefProfileCode;

            if (_catalog == null)
            {
                WarningText = "⚠ Danh mục đơn giá nhân công (LaborPricingCatalog) chưa sẵn sàng.";
                OnComputedChanged();
                return;
            }

            // Nhóm giá theo vùng
            var pg = _catalog.GetPriceGroup(row.PriceGroupCode, _selectedRegulation);
            if (pg != null)
            {
                var ranges = pg.ParseRanges();
                foreach (var region in Regions)
                {
                    if (!ranges.TryGetValue(region, out var rr)) continue;
                    RangeRows.Add(new RangeRow
                    {
                        Region = region, Min = rr.Min, Avg = rr.Avg, Max = rr.Max,
                        IsCurrent = region == _selectedRegion
                    });
                }
            }

            // Hệ số biểu bảng cấp bậc
            var profile = _catalog.GetProfile(row.CoefProfileCode, _selectedRegulation);
            if (profile != null)
            {
                DetailAvgGrade = profile.AvgGradeText;
                DetailHbq = profile.AvgCoef;
                // Sorted by grade key so that ScaleRows lists grades in ascending order.
                foreach (var kv in profile.ParseScale().OrderBy(k => k.Key))
                    ScaleRows.Add(new ScaleRow { Grade = kv.Key, Coef = kv.Value });
            }
            else
            {
                DetailAvgGrade = "";
                DetailHbq = 0;
            }

            // Tính đơn giá ngày
            var res = _catalog.ComputeDayRate(row.GroupKey, _gradeText, _selectedRegion, _selectedLevel.Level, _selectedRegulation);
            if (res.Ok)
            {
                // Rates are rounded to whole units with midpoints away from zero, so 245678.5
                // becomes 245679. Coef and AvgCoef stay unrounded.
                DayRate   = Math.Round(res.DayRate, 0, MidpointRounding.AwayFromZero);
                GroupRate = Math.Round(res.GroupRate, 0, MidpointRounding.AwayFromZero);
                Coef      = res.Coef;
                AvgCoef   = res.AvgCoef;
            }
            else
            {
                WarningText = "⚠ Không tính được: " + res.Reason;
            }

            OnComputedChanged();
        }

        /// <summary>
        /// Notifies every output that Recompute writes, because their private setters raise no
        /// events. HasWarning is derived from WarningText and needs its own notification.
        /// </summary>
        private void OnComputedChanged()
        {
            OnPropertyChanged(nameof(DetailTitle));
            OnPropertyChanged(nameof(DetailPriceGroup));
            OnPropertyChanged(nameof(DetailProfile));
            OnPropertyChanged(nameof(DetailAvgGrade));
            OnPropertyChanged(nameof(DetailHbq));
            OnPropertyChanged(nameof(DayRate));
            OnPropertyChanged(nameof(GroupRate));
            OnPropertyChanged(nameof(Coef));
            OnPropertyChanged(nameof(AvgCoef));
            OnPropertyChanged(nameof(WarningText));
            OnPropertyChanged(nameof(HasWarning));
        }

        /// <summary>Bỏ dấu tiếng Việt (cho ô tìm kiếm).</summary>
        private static string StripAccents(string s)
        {
            // Decomposes to FormD, drops combining marks, then maps đ/Đ, which have no
            // decomposition, to d/D before recomposing. For example, "ợ" splits into o plus two
            // combining marks and reduces to "o".
            if (string.IsNullOrEmpty(s)) return "";
            var n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (var ch in n)
                if (char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            return sb.ToString().Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormC);
        }
    }
}
