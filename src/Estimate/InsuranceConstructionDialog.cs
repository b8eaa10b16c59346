/*
 * Works out a construction insurance premium for the user. It loads a per-mille rate table from
 * InsuranceFeeService for the installation share that the config implies, and shows that table
 * filtered by group. It recomputes the fee whenever an input or the selected row changes. The
 * constructor fills the controls while _loading is set, then clears it so the event handlers start
 * writing edits back into _cfg. Every fee goes through Recompute, which uses a manual rate first,
 * then the selected table row, then the service's own lookup, and stores the outcome in the Result
 * properties that the caller reads after Apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class InsuranceConstructionDialog : Window
    {
        private readonly InsuranceFeeService _service;
        private readonly InsuranceConstructionConfig _cfg;
        /// <summary>
        /// Backs the grid. The same instance is cleared and refilled on each filter change rather
        /// than replaced.
        /// </summary>
        private readonly ObservableCollection<InsuranceConstructionRate> _rates = new();
        /// <summary>
        /// Holds every rate for the current share, unfiltered. Saving writes this whole list.
        /// </summary>
        private List<InsuranceConstructionRate> _allRates = new();
        /// <summary>
        /// Starts true so that handlers fired while the controls are being filled return early
        /// instead of parsing half-bound text into _cfg.
        /// </summary>
        private bool _loading = true;

        public double ResultPremium { get; private set; }
        public double ResultRatePerMille { get; private set; }
        public string ResultNote { get; private set; } = "";
        public bool Applied { get; private set; }
        /// <summary>
        /// Returns the object the dialog edits, which is a fresh one if the caller passed null.
        /// </summary>
        public InsuranceConstructionConfig Config => _cfg;

        public InsuranceConstructionDialog(InsuranceFeeService service, InsuranceConstructionConfig config)
        {
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _cfg = config ?? new InsuranceConstructionConfig();

            LoadRates();
            BindConfigToUi();
            _loading = false;
            // Runs after _loading is cleared so the first result reflects the bound config and any
            // row reselected by the filter.
            Recompute();
        }

        // ----- init -----

        private void LoadRates()
        {
            _service.SeedIfEmpty(); // nạp bảng ND67-2023 nếu DB chưa có
            // Runs before the group combo has items, so ApplyGroupFilter sees no selection and
            // shows every row.
            RefreshRatesForShare();

            // combo nhóm
            CboGroupFilter.Items.Clear();
            // Index 0 is the all-groups entry. ApplyGroupFilter recognises it by its prefix, not
            // by its index.
            CboGroupFilter.Items.Add("(Tất cả nhóm)");
            // The group list is built once, from the rates loaded when the dialog opens.
            foreach (var g in _allRates.Select(r => r.GroupName).Distinct())
                CboGroupFilter.Items.Add(g);
            CboGroupFilter.SelectedIndex = 0;
        }

        /// <summary>Nạp bảng tỷ lệ theo bên (Mục I/II) đang áp dụng.</summary>
        private void RefreshRatesForShare()
        {
            _allRates = _service.GetRates("ND67-2023", _cfg.EffectiveShare);
            ApplyGroupFilter();
        }

        private void ApplyGroupFilter()
        {
            var grp = CboGroupFilter.SelectedItem as string;
            IEnumerable<InsuranceConstructionRate> view = _allRates;
            // A null selection or the all-groups entry leaves the view unfiltered.
            if (!string.IsNullOrEmpty(grp) && !grp.StartsWith("(Tất cả"))
                view = view.Where(r => r.GroupName == grp);

            _rates.Clear();
            foreach (var r in view) _rates.Add(r);
            DgRates.ItemsSource = _rates;

            // Nếu mã loại đã chọn đang nằm trong view → chọn lại dòng đó (cho người dùng thấy)
            if (!string.IsNullOrEmpty(_cfg.SelectedClassCode))
            {
                // Reselecting the row keeps Recompute working after a reload, because it reads the
                // grid selection rather than SelectedClassCode.
                var row = _rates.FirstOrDefault(r => r.ClassCode == _cfg.SelectedClassCode);
                if (row != null) DgRates.SelectedItem = row;
            }
        }

        private void BindConfigToUi()
        {
            TxtInsuredValue.Text = _cfg.InsuredValue.ToString("N0", CultureInfo.CurrentCulture);
            TxtInstallValue.Text = _cfg.InstallationValue.ToString("N0", CultureInfo.CurrentCulture);
            // A non-positive override is shown as "0". ParseNumber turns that back into 0, which
            // Recompute treats as no override.
            TxtOverrideRate.Text = _cfg.OverrideRatePerMille > 0
                ? _cfg.OverrideRatePerMille.ToString("N3", CultureInfo.CurrentCulture)
                : "0";
            ChkOverrideShare.IsChecked = _cfg.OverrideShare;
            CboShare.SelectedIndex = _cfg.ManualShare == InstallationShare.From50 ? 1 : 0;
            UpdateSelectedClassLabel();
        }

        private void UpdateSelectedClassLabel()
        {
            // Looks in the unfiltered list, so the label still shows a class that the group filter
            // hides.
            var r = _allRates.FirstOrDefault(x => x.ClassCode == _cfg.SelectedClassCode);
            TxtSelectedClass.Text = (r != null)
                ? r.ClassCode + " - " + r.WorkTypeName
                : "(chọn ở bảng bên phải →)";
        }

        // ----- events -----

        private void OnParamChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;

            // Every parameter is re-read on any change, so one handler can serve all of the
            // inputs.
            _cfg.InsuredValue = ParseNumber(TxtInsuredValue.Text);
            _cfg.InstallationValue = ParseNumber(TxtInstallValue.Text);
            _cfg.OverrideRatePerMille = ParseNumber(TxtOverrideRate.Text);
            _cfg.OverrideShare = ChkOverrideShare.IsChecked == true;
            _cfg.ManualShare = CboShare.SelectedIndex == 1 ? InstallationShare.From50 : InstallationShare.Below50;

            // Đổi bên Mục I/II → nạp lại bảng + tính lại
            RefreshRatesForShare();
            Recompute();
        }

        private void OnGroupFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading) return;
            ApplyGroupFilter();
        }

        private void OnRateSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading) return;
            if (DgRates.SelectedItem is InsuranceConstructionRate row)
            {
                _cfg.SelectedClassCode = row.ClassCode;
                UpdateSelectedClassLabel();
                Recompute();
            }
        }

        private void Recompute()
        {
            // Cập nhật thông tin xung quanh tỷ trọng lắp đặt + bên tương ứng
            var ratio = _cfg.InstallationRatio * 100;
            // EffectiveShare is read after the inputs are written, so the label and the rate table
            // agree.
            var share = _cfg.EffectiveShare == InstallationShare.From50 ? "Mục II (≥50%)" : "Mục I (<50%)";
            var auto = _cfg.OverrideShare ? "tự chọn" : "tự suy";
            TxtRatioInfo.Text = $"Tỷ trọng lắp đặt ≈ {ratio:N1}% → {share} ({auto})"
                              + (_cfg.IsLargeProject ? "  ·  ⚠ ≥1.000 tỷ: áp sàn 75%" : "");

            // Tính khấu-trừ/mức phí
            InsuranceFeeService.FeeResult result;
            // Only a positive manual rate takes precedence. An entry of 0 or less falls through to
            // the table.
            if (_cfg.OverrideRatePerMille > 0)
            {
                result = _service.ComputeFeeFromRate(_cfg, _cfg.OverrideRatePerMille,
                    $"Tỷ lệ nhập tay {_cfg.OverrideRatePerMille:N3}‰");
            }
            else
            {
                // Only a row visible in the current filtered grid is used. With nothing selected,
                // the service picks the rate itself.
                var row = DgRates.SelectedItem as InsuranceConstructionRate;
                if (row != null)
                {
                    // Đổi bên Mục I/II → cột rate cũng đổi theo
                    var shareLabel = _cfg.EffectiveShare == InstallationShare.From50 ? "Mục II (lắp đặt ≥50%)" : "Mục I (lắp đặt <50%)";
                    var rateLabel = $"{shareLabel} · {row.WorkTypeName} · {row.RatePerMille:N3}‰ · KT loại {row.DeductibleType}";
                    result = _service.ComputeFeeFromRate(_cfg, row.RatePerMille, rateLabel);
                }
                else
                {
                    result = _service.ComputeFee(_cfg, authority: "ND67-2023");
                }
            }

            // These are kept for the caller, which reads them after the dialog closes.
            ResultPremium = result.Premium;
            ResultRatePerMille = result.RatePerMille;
            ResultNote = result.Note;

            TxtResultRate.Text = result.RatePerMille > 0
                ? $"Tỷ lệ áp dụng: {result.RatePerMille:N3}‰"
                : "Tỷ lệ: chưa xác định";
            TxtResultPremium.Text = $"Phí (trước VAT): {result.Premium:N0} đ";
            TxtResultNote.Text = result.Note;
        }

        private void BtnSaveRates_Click(object sender, RoutedEventArgs e)
        {
            // Commits a cell still being edited so its value reaches the rate object before the
            // upsert.
            DgRates.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            int count = 0;
            // Lưu toàn bộ _allRates - không chỉ rows đang trên DataGrid (có thể bị filter)
            foreach (var r in _allRates)
            {
                // Only the rates for the current share are written. Rows hidden by the group
                // filter are saved as well.
                _service.UpsertRate(r);
                count++;
            }
            TxtStatus.Text = $"Đã lưu {count} dòng tỷ lệ Mục {(_cfg.EffectiveShare == InstallationShare.From50 ? "II" : "I")} vào master.db.";
            // Runs again because an edited rate on the selected row changes the premium.
            Recompute();
        }

        /// <summary>Mở trang gốc Nghị định 67/2023/ND-CP ở trình duyệt mặc định của Windows.</summary>
        private void BtnOpenSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://docs.example/van-ban/bao-hiem/nghi-dinh-67-2023.html#\u200Bphu-luc-iii-muc-phi-bao-hiem-muc-khau-tru-bao-hiem-bat-buoc-cong-trinh-trong-thoi-gian-xay-dung",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // A failure is shown in the status line instead of escaping the click handler.
                TxtStatus.Text = "Không mở được liên kết: " + ex.Message;
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Runs first so the check below uses the current inputs, not the last computed values.
            Recompute();
            // A zero rate or a zero premium means no usable fee, so the dialog stays open.
            if (ResultRatePerMille <= 0 || ResultPremium <= 0)
            {
                TxtStatus.Text = "Chưa tính được phí - chọn loại công trình hoặc nhập tỷ lệ tay.";
                return;
            }
            Applied = true;
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reports Applied, which is set only by a successful apply.
            DialogResult = Applied;
            Close();
        }

        private static double ParseNumber(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Cho phép dấu chấm hoặc phẩy đồng thời
            s = s.Replace(" ", "");
            // The last separator is the decimal mark, unless it repeats, or is the only one,
            // followed by three digits and equal to the culture's group separator.
            int dec = Math.Max(s.LastIndexOf('.'), s.LastIndexOf(','));
            // With the culture's group separator ".", "1.234.567" has a repeated "." and becomes
            // 1234567, and "12.345" has a lone "." followed by three digits and becomes 12345.
            // "1.234,5" keeps "," as the decimal mark and becomes 1234.5.
            if (dec >= 0 && (s.IndexOf(s[dec]) != dec
                || (s.IndexOfAny(new[] { '.', ',' }) == dec && s.Length - dec == 4
                    && s[dec].ToString() == CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator)))
                dec = -1;
            // Any separators left before the decimal mark are group marks and are removed.
            var intPart = (dec < 0 ? s : s.Substring(0, dec)).Replace(".", "").Replace(",", "");
            s = dec < 0 ? intPart : intPart + "." + s.Substring(dec + 1);
            // Parsing with the invariant culture reads the rebuilt "." as the decimal point.
            // Unparseable text gives 0, the same as empty input.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
