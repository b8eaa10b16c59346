using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Hộp thoại chọn cấp phối vật liệu. Có hai cách chọn, mỗi cách một thẻ:
    ///   1. Lọc theo điều kiện (loại, xi măng, slump, cỡ đá, mác) - liệt kê mọi cấp phối khớp.
    ///   2. Tìm nhanh theo mã / tên / mác (bảng dữ liệu).
    /// Cách (1) bắt buộc một lựa chọn khớp mới chọn được nếu không có cấp phối khớp thì cách (2) là lối thoát.
    /// </summary>
    public partial class MixDesignPickerDialog : Window
    {
        private readonly MixDesignService _mixService;
        private readonly List<MixDesign> _all;
        private MixDesign _selected;

        // Giá trị lọc ban đầu khi định giá một công việc xây/trát.
        private readonly string _lockGrade;
        private readonly string _lockAggregateSize;
        private readonly string _preferredCementType;
        private readonly string _lockMortarType;
        private bool _loading;              // chặn sự kiện trong lúc nạp combo

        // Cấp phối đã chọn; null nếu chưa chọn.
        public MixDesign SelectedMix => _selected;
        public double FactorVua { get; private set; }
        private readonly double _defaultFactor;

        /// <param name="defaultFactor">Hao phí vữa theo định mức (m³ vữa / 1 đơn vị công tác).
        /// Không dương thì dùng 1,025.</param>
        public MixDesignPickerDialog(MixDesignService mixService, MixDesignType? initialType = null,
                                     double defaultFactor = 0,
                                     string lockGrade = null, string lockAggregateSize = null,
                                     string preferredCementType = null, string lockMortarType = null)
        {
            InitializeComponent();
            _mixService = mixService ?? throw new ArgumentNullException(nameof(mixService));
            // All designs are loaded once here. Both tabs filter this list in memory.
            _all = _mixService.GetAll(false);
            _lockGrade = string.IsNullOrWhiteSpace(lockGrade) ? null : lockGrade.Trim();
            _lockAggregateSize = string.IsNullOrWhiteSpace(lockAggregateSize) ? null : lockAggregateSize.Trim();
            _preferredCementType = string.IsNullOrWhiteSpace(preferredCementType) ? null : preferredCementType.Trim();
            _lockMortarType = string.IsNullOrWhiteSpace(lockMortarType) ? null : lockMortarType.Trim();
            // A zero or negative default falls back to 1.025.
            _defaultFactor = defaultFactor > 0 ? defaultFactor : 1.025;
            FactorVua = _defaultFactor;

            PopulateTypeCombo(initialType);
            PopulateConditionCombos();
            RefreshMatches();
            RefreshSearch();

            // The factor is shown with the vi-VN decimal comma, e.g. 1.025 shows as "1,025".
            // TryParseFactor turns the comma back into a dot before parsing, so the default
            // survives a round trip through the box.
            TxtFactor.Text = _defaultFactor.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("vi-VN"));
        }

        private void PopulateTypeCombo(MixDesignType? initialType)
        {
            _loading = true;
            CmbType.Items.Clear();
            CmbType.Items.Add(new TypeItem("Bê tông", MixDesignType.Concrete));
            CmbType.Items.Add(new TypeItem("Vữa xây / trát", MixDesignType.Mortar));
            CmbType.Items.Add(new TypeItem("Vật liệu đường (AO)", MixDesignType.Road));
            CmbType.DisplayMemberPath = "Label";
            // The indices follow the order the items are added above. Any type other than Mortar
            // or Road opens on Concrete.
            CmbType.SelectedIndex = initialType == MixDesignType.Mortar ? 1
                                  : initialType == MixDesignType.Road ? 2
                                  : 0;
            _loading = false;
        }

        /// <summary>
        /// With no selection, the dialog treats the type as Concrete.
        /// </summary>
        private MixDesignType CurrentType => (CmbType.SelectedItem as TypeItem)?.Type ?? MixDesignType.Concrete;

        private void PopulateConditionCombos()
        {
            _loading = true;
            var type = CurrentType;
            var pool = _all.Where(m => m.Type == type).ToList();
            bool isConcrete = type == MixDesignType.Concrete;
            bool isRoad = type == MixDesignType.Road;
            // Nhãn tổng quát theo loại vật liệu.
            TxtFactorLabel.Text = isRoad ? "Hao phí vật liệu theo định mức (tấn cấp phối / 1 đơn vị công tác):"
                                         : "Hao phí vữa theo định mức (m³ vữa / 1 đơn vị công tác):";
            // Slump/Cỡ đá chỉ có nghĩa với Bê tông; Loại vữa chỉ Vữa; "Nhóm" đường thay "Xi măng".
            LblSlump.Visibility = LblAgg.Visibility = CmbSlump.Visibility = CmbAgg.Visibility
                = isConcrete ? Visibility.Visible : Visibility.Collapsed;
            // The mortar type is shown only for Mortar, which is neither Concrete nor Road.
            LblMortarType.Visibility = CmbMortarType.Visibility
                = (!isConcrete && !isRoad) ? Visibility.Visible : Visibility.Collapsed;
            LblCement.Text = isRoad ? "Nhóm:" : "Xi măng:";

            FillCombo(CmbCement, pool.Select(m => m.CementType));
            // Ưu tiên loại xi măng tìm được (PC/PCB/PCHS) trước khi áp khoá chính của công việc.
            ApplyPreference(CmbCement, _preferredCementType);
            if (isConcrete)
            {
                FillCombo(CmbSlump, pool.Select(m => m.Slump));
                FillCombo(CmbAgg, pool.Select(m => m.AggregateSize));
                ApplyLock(CmbAgg, LblAgg, "Cỡ đá", _lockAggregateSize);
            }
            else if (!isRoad)   // Vữa: phân loại Loại vữa (xây/trát) riêng
            {
                FillCombo(CmbMortarType, pool.Select(MortarTypeOf));
                ApplyLock(CmbMortarType, LblMortarType, "Loại vữa", _lockMortarType);
            }
            LblGrade.Text = isRoad ? "Tỷ lệ:" : "Mác:";
            FillCombo(CmbGrade, pool.Select(m => m.Grade));
            // Vật liệu đường không khoá tỷ lệ theo định mức.
            ApplyLock(CmbGrade, LblGrade, isRoad ? "Tỷ lệ" : "Mác", isRoad ? null : _lockGrade);

            _loading = false;
        }

        private static void ApplyPreference(ComboBox cb, string preferred)
        {
            if (string.IsNullOrWhiteSpace(preferred)) return;
            var match = cb.Items.Cast<string>().FirstOrDefault(s =>
                string.Equals(s, preferred, StringComparison.OrdinalIgnoreCase));
            if (match != null) cb.SelectedItem = match;
        }

        /// <summary>Khoá một combo lọc theo giá trị của công việc (vd Mác 75). Không có giá trị thì mở lại.</summary>
        private static void ApplyLock(ComboBox cb, TextBlock label, string baseLabel, string lockValue)
        {
            if (string.IsNullOrWhiteSpace(lockValue))
            {
                cb.IsEnabled = true;
                label.Text = baseLabel + ":";
                return;
            }
            var match = cb.Items.Cast<string>().FirstOrDefault(s =>
                string.Equals(s, lockValue, StringComparison.OrdinalIgnoreCase));
            // The combo is locked only when the value exists in its list. Otherwise it stays open,
            // so the user is not stuck with a filter that matches nothing.
            if (match != null)
            {
                cb.SelectedItem = match;
                cb.IsEnabled = false;
                label.Text = baseLabel + " (cố định theo định mức):";
            }
            else
            {
                cb.IsEnabled = true;
                label.Text = baseLabel + ":";
            }
        }

        /// <summary>Phân loại vữa xây/trát từ tên cấp phối (các cấp phối BELTARIX xếp nhóm theo Loại vữa).
        /// Vữa khô trộn sẵn phân biệt riêng xây và trát để chọn tiếp xi măng.</summary>
        private const string MortarDrymixXay  = "Vữa khô trộn sẵn (xây)";
        private const string MortarDrymixTrat = "Vữa khô trộn sẵn (trát)";
        private static string MortarTypeOf(MixDesign m)
        {
            var n = (m.Name ?? "").ToLowerInvariant();
            // The dry-mix test comes first because those names may also contain the other
            // keywords. The name is lowercased, so the "(trát)" check is case-insensitive.
            if (n.Contains("khô trộn sẵn"))
                return n.Contains("(trát)") ? MortarDrymixTrat : MortarDrymixXay;
            if (n.Contains("tam hợp")) return "Tam hợp";
            if (n.Contains("xi măng")) return "Xi măng cát";
            return "Khác";
        }

        // Hàng "Tất cả" giúp bỏ lọc mà không phải chọn lại loại cấp phối.
        private const string ANY = "- Tất cả -";

        private static void FillCombo(ComboBox cb, IEnumerable<string> values)
        {
            cb.Items.Clear();
            cb.Items.Add(ANY);
            // Blank values are dropped. Distinct is case-sensitive while sorting ignores case. ANY
            // is always index 0, and each refill resets the combo to it.
            foreach (var v in values.Where(s => !string.IsNullOrWhiteSpace(s))
                                    .Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                cb.Items.Add(v);
            cb.SelectedIndex = 0;
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // A type change must refill the condition combos before filtering, or the filter would
            // use values from the previous type. The refill sets _loading, so each combo reset
            // does not trigger its own refresh.
            if (sender == CmbType) PopulateConditionCombos();
            RefreshMatches();
        }

        // Mác đổi thì danh sách cấp phối khớp phải nạp lại.
        private void CmbGrade_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            RefreshMatches();
        }

        private string Sel(ComboBox cb)
        {
            var s = cb.SelectedItem as string;
            // Both ANY and no selection mean "no filter" for this combo.
            return (s == null || s == ANY) ? null : s;
        }

        /// <summary>
        /// Vữa khô trộn sẵn (xây/trát): ô Mác = LOẠI VỮA (M1/M2.5/M5/M7.5/M10) - áp cho MỌI định mức,
        /// không khoá theo mác của định mức; phần VLMT (PC/PCB) mã hoá trong tên, có thể lọc tiếp.
        /// </summary>
        private void UpdateDryMixUiState()
        {
            // Dry-mix state applies only to Mortar. For other types the cement combo is always
            // shown.
            bool isMortar = CurrentType == MixDesignType.Mortar;
            var mt = isMortar ? CmbMortarType.SelectedItem as string : null;
            bool dryMix = mt == MortarDrymixXay || mt == MortarDrymixTrat;

            LblCement.Visibility = CmbCement.Visibility = dryMix ? Visibility.Collapsed : Visibility.Visible;

            // UpdateDryMixUiState runs from inside RefreshMatches. Changing CmbGrade.SelectedIndex
            // raises CmbGrade_Changed, which would call RefreshMatches again. The flag blocks
            // that, and the old value is restored rather than cleared so an outer load still stays
            // blocked.
            bool oldLoading = _loading;
            _loading = true;
            try
            {
                // This only applies when the job gives no grade. A grade lock from the job wins,
                // and the combo keeps the state ApplyLock gave it.
                if (dryMix && string.IsNullOrWhiteSpace(_lockGrade))
                {
                    // Danh sách mác định mức (M2.5/M5) cho phối trộn tại chỗ không khớp khô trộn sẵn (M1..M10)
                    // => bỏ chọn mác cũ và khoá combo để danh sách hiện đủ.
                    CmbGrade.SelectedIndex = 0;
                    CmbGrade.IsEnabled = false;
                    LblGrade.Text = "Mác (chọn trực tiếp trong danh sách dưới):";
                }
                else if (!dryMix && isMortar && string.IsNullOrWhiteSpace(_lockGrade))
                {
                    // Đổi từ khô trộn sẵn sang loại vữa khác: trả lại combo mác.
                    if (!CmbGrade.IsEnabled)
                    {
                        CmbGrade.IsEnabled = true;
                        LblGrade.Text = "Mác:";
                    }
                }
            }
            finally
            {
                _loading = oldLoading;
            }
        }

        private void RefreshMatches()
        {
            UpdateDryMixUiState();
            var type = CurrentType;
            // Filters chain on the snapshot loaded in the constructor. Values are compared
            // exactly, as the combo items come from the same data.
            var ms = _all.Where(m => m.Type == type);
            var fCement = Sel(CmbCement);
            if (fCement != null) ms = ms.Where(m => m.CementType == fCement);
            var fGrade = Sel(CmbGrade);
            if (fGrade != null) ms = ms.Where(m => m.Grade == fGrade);
            bool isConcrete = type == MixDesignType.Concrete;
            if (isConcrete)
            {
                var fSlump = Sel(CmbSlump);
                if (fSlump != null) ms = ms.Where(m => m.Slump == fSlump);
                var fAgg = Sel(CmbAgg);
                if (fAgg != null) ms = ms.Where(m => m.AggregateSize == fAgg);
            }
            else if (type == MixDesignType.Mortar)
            {
                var mt = Sel(CmbMortarType);
                if (mt != null) ms = ms.Where(m => MortarTypeOf(m) == mt);
            }
            // Results are ordered by short code so the list and the count text stay stable.
            var list = ms.OrderBy(m => m.ShortCode).ToList();

            LstMatches.Items.Clear();
            foreach (var m in list)
                LstMatches.Items.Add(new MixRow(m));

            TxtMatchInfo.Text = list.Count == 0 ? "Không có cấp phối khớp điều kiện."
                              : list.Count == 1 ? "1 cấp phối khớp - đã chọn sẵn."
                              : $"{list.Count} cấp phối khớp - chọn 1 trong danh sách dưới.";

            // Setting SelectedIndex raises LstMatches_Changed, which sets _selected and the
            // preview.
            if (list.Count == 1)
                LstMatches.SelectedIndex = 0;
            else
            {
                // With zero or several matches the selection is dropped, including one made on the
                // search tab, so OK needs a fresh pick.
                _selected = null;
                UpdatePreview(null);
            }
        }

        private void LstMatches_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (LstMatches.SelectedItem is MixRow row)
            {
                _selected = row.Mix;
                UpdatePreview(row.Mix);
            }
        }

        private void RefreshSearch()
        {
            var term = (TxtSearch.Text ?? "").Trim();
            IEnumerable<MixDesign> ms = _all;
            // A term matches if it appears in any of the four fields, ignoring case. A null field
            // counts as no match, because the comparison of a null index with 0 is false.
            if (!string.IsNullOrEmpty(term))
                ms = ms.Where(m => (m.ShortCode?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                                || (m.OfficialCode?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                                || (m.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                                || (m.Grade?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));
            // At most 300 rows are shown. Narrow the term to reach the rest.
            DgSearch.ItemsSource = ms.OrderBy(m => m.ShortCode).Take(300).ToList();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            RefreshSearch();
        }

        private void DgSearch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgSearch.SelectedItem is MixDesign m)
            {
                _selected = m;
                UpdatePreview(m);
            }
        }

        private void UpdatePreview(MixDesign mix)
        {
            bool has = mix != null;
            PreviewEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            PreviewHeader.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            DgPreview.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (!has)
            {
                DgPreview.ItemsSource = null;
                return;
            }

            // Road quantities are per tonne. The other types are per m³.
            TxtPvHeader.Text = mix.Type == MixDesignType.Road
                ? "Thành phần cho 1 tấn cấp phối:" : "Thành phần cho 1 m³ cấp phối:";
            TxtPvCode.Text = mix.ShortCode;
            TxtPvName.Text = mix.Name;
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(mix.CementType)) meta.Add(mix.CementType);
            if (!string.IsNullOrWhiteSpace(mix.Grade)) meta.Add("Mác " + mix.Grade);
            if (mix.Type == MixDesignType.Concrete)
            {
                if (!string.IsNullOrWhiteSpace(mix.Slump)) meta.Add("sụt " + mix.Slump + "cm");
                if (!string.IsNullOrWhiteSpace(mix.AggregateSize)) meta.Add("đá " + mix.AggregateSize);
            }
            if (!string.IsNullOrWhiteSpace(mix.OfficialCode)) meta.Add("mã gốc " + mix.OfficialCode);
            TxtPvMeta.Text = string.Join("  ·  ", meta);

            var rows = mix.Components
                .Select(c => new PreviewRow(c))
                .ToList();
            DgPreview.ItemsSource = rows;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null)
            {
                BTMessage.Show("Vui lòng chọn 1 cấp phối.", "Chưa chọn", MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // FactorVua changes only on OK with a positive number. Cancel leaves the default in
            // place.
            if (!TryParseFactor(TxtFactor.Text, out var f) || f <= 0)
            {
                BTMessage.Show("Hệ số vữa không hợp lệ. Nhập số dương, ví dụ 1,025.", "Hệ số vữa", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            FactorVua = f;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private static bool TryParseFactor(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The comma becomes a dot and the text is parsed with the invariant culture, so both
            // "1,025" and "1.025" read as 1.025.
            var s = text.Trim().Replace(",", ".");
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private sealed class TypeItem
        {
            public string Label { get; }
            public MixDesignType Type { get; }
            public TypeItem(string label, MixDesignType type) { Label = label; Type = type; }
        }

        private sealed class MixRow
        {
            public MixDesign Mix { get; }
            public string DisplayLabel { get; }
            /// <summary>
            /// Label format: "&lt;ShortCode&gt; - &lt;Name&gt;".
            /// </summary>
            public MixRow(MixDesign m) { Mix = m; DisplayLabel = m.ShortCode + " - " + m.Name; }
        }

        private sealed class PreviewRow
        {
            public string Name { get; }
            public string Unit { get; }
            public string QuantityText { get; }
            public PreviewRow(MixDesignComponent c)
            {
                Name = c.Name;
                Unit = c.Unit;
                if (c.IsCementPercentAdditive)
                {
                    // DosagePercent is stored as a fraction, e.g. 0.015 shows as "1.5% XM". Zero
                    // or less shows the text form instead.
                    var pct = c.DosagePercent * 100;
                    QuantityText = pct > 0 ? pct.ToString("0.##", CultureInfo.InvariantCulture) + "% XM" : "theo % XM";
                }
                else
                {
                    QuantityText = c.Consumption.ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
