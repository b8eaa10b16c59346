/*
 * Edits the three peak rules for a resource histogram (top N bins, a fixed value threshold, and a
 * mean plus k·σ outlier cutoff) and hands them back to the caller. The constructor writes the
 * incoming options into the checkboxes and text boxes with preview suspended, then fills the stats
 * and unit text from the histogram data. After that, every rule change rebuilds options from the
 * controls and recomputes the matching bins for a live preview. Apply puts the rebuilt options in
 * ResultOptions and closes with DialogResult true. Cancel sets it to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Estimate.Charts;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog config 3 cơ chế xác định peak/outlier cho biểu đồ Resource Histogram.
    /// User bật/tắt từng rule + tune ngưỡng → live preview số bin được phát hiện
    /// → bấm "Áp dụng" để re-stamp lên chart hiện tại.
    /// </summary>
    public partial class PeakRulesDialog : Window
    {
        // ── Result tracking ──
        /// <summary>
        /// Opts user-edit. Trả về null nếu user cancel; ngược lại là state mới
        /// để caller apply (clone, không reference UI control).
        /// </summary>
        public PeakDetectionOptions? ResultOptions
        {
            // Set only by the Apply and Cancel handlers, so callers should read it only after the
            // dialog returns true.
            get; private set;
        }

        // ── State ──
        private readonly PeakDetectionOptions _initialOptions;
        /// <summary>
        /// The histogram being previewed may be null. Each method that reads it checks for null or
        /// an empty bin list first.
        /// </summary>
        private readonly ResourceHistogramData _data;
        /// <summary>
        /// Starts true so that change events raised while values are loaded into the controls do
        /// not run a preview on half-filled controls. It is cleared once loading ends.
        /// </summary>
        private bool _suspendPreview = true;

        public PeakRulesDialog(PeakDetectionOptions current, ResourceHistogramData data)
        {
            InitializeComponent();
            // A null current falls back to a new default options object.
            _initialOptions = current?.Clone() ?? new PeakDetectionOptions();
            _data = data;

            // ── Init UI từ options hiện tại ──
            _suspendPreview = true;
            LoadOptionsToUI(_initialOptions);
            UpdateStatsPanel();
            UpdateUnitLabels();
            _suspendPreview = false;

            // Runs once after the flag is cleared, so the dialog opens with a preview for the
            // loaded options.
            UpdatePreview();
        }

        private void LoadOptionsToUI(PeakDetectionOptions opts)
        {
            ChkTopN.IsChecked = opts.UseTopN;
            // Invariant culture matches the parsing in BuildOptionsFromUI and the dot-only input
            // filter. For example, 2.5 is shown as "2.5", never "2,5".
            TxtTopN.Text = opts.TopN.ToString(CultureInfo.InvariantCulture);

            ChkThreshold.IsChecked = opts.UseThreshold;
            TxtThreshold.Text = opts.Threshold.ToString("0.##", CultureInfo.InvariantCulture);

            ChkStatOutlier.IsChecked = opts.UseStatOutlier;
            TxtKSigma.Text = opts.KSigma.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a fresh options object from the controls. Text that does not parse or is out of
        /// range falls back: a TopN of "" or 0 becomes 3, a negative threshold becomes 0, and a k
        /// of 0 or less becomes 2.0.
        /// </summary>
        private PeakDetectionOptions BuildOptionsFromUI()
        {
            var opts = new PeakDetectionOptions
            {
                UseTopN = ChkTopN.IsChecked == true,
                UseThreshold = ChkThreshold.IsChecked == true,
                UseStatOutlier = ChkStatOutlier.IsChecked == true,
            };

            // Parse numeric, default nếu empty/invalid
            if (int.TryParse(TxtTopN.Text, NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out int n) && n > 0)
                opts.TopN = n;
            else
                opts.TopN = 3;

            // A threshold of 0 is kept, but the detector applies this rule only above 0, so 0
            // leaves the rule enabled without matching any bin.
            if (double.TryParse(TxtThreshold.Text, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double thr) && thr >= 0)
                opts.Threshold = thr;
            else
                opts.Threshold = 0;

            if (double.TryParse(TxtKSigma.Text, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double ks) && ks > 0)
                opts.KSigma = ks;
            else
                opts.KSigma = 2.0;

            return opts;
        }

        private void UpdateStatsPanel()
        {
            if (TxtStats == null) return;
            // Stats need both a computed peak result and at least one bin.
            if (_data?.PeakResult == null || _data.Bins.Count == 0)
            {
                TxtStats.Text = "(Chưa có dữ liệu - mở dialog với dataset có data để xem stats)";
                return;
            }

            var unit = _data.YAxisLabel;
            var fmt = _data.ValueFormat;
            var inv = CultureInfo.InvariantCulture;
            var pr = _data.PeakResult;
            TxtStats.Text = $"Min={pr.Min.ToString(fmt, inv)} · " +
                            $"Mean={pr.Mean.ToString(fmt, inv)} · " +
                            $"σ={pr.StdDev.ToString(fmt, inv)} · " +
                            $"Max={pr.Max.ToString(fmt, inv)} {unit} " +
                            $"({_data.Bins.Count} bins)";
        }

        private void UpdateUnitLabels()
        {
            // Hiển thị unit resource ở threshold + báo gợi ý suy ra từ stats hiện tại
            if (TxtThresholdUnit == null) return;
            // Falls back to the label "Người" when there is no data.
            var unit = _data?.YAxisLabel ?? "Người";
            TxtThresholdUnit.Text = unit;

            if (_data?.PeakResult != null && _data.PeakResult.Mean > 0 && TxtThresholdHint != null)
            {
                // Suggested threshold is 1.5 times the mean, e.g. a mean of 40 gives 60.
                var hint = _data.PeakResult.Mean * 1.5;
                TxtThresholdHint.Text =
                    $"Cảnh báo khi value vượt một con số cụ thể. " +
                    $"Gợi ý cho dataset hiện tại: {hint:N0} {unit} (=1.5× mean)";
            }

            // Re-render threshold statistical hint với unit mới
            UpdateKSigmaHint();
        }

        private void UpdateKSigmaHint()
        {
            if (TxtKSigmaHint == null || TxtKSigma == null) return;
            // No hint when σ is not positive, matching the detector, which skips the outlier rule
            // in that case.
            if (_data?.PeakResult == null || _data.PeakResult.StdDev <= 0)
            {
                TxtKSigmaHint.Text = "";
                return;
            }
            if (!double.TryParse(TxtKSigma.Text, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double k) || k <= 0)
            {
                TxtKSigmaHint.Text = "";
                return;
            }
            // Example: mean 10, σ 4, k 2 gives a cutoff of 18.0.
            var thr = _data.PeakResult.Mean + k * _data.PeakResult.StdDev;
            var unit = _data.YAxisLabel;
            TxtKSigmaHint.Text = $"(threshold ≈ {thr:N1} {unit})";
        }

        // ── Events ──
        private void OnRuleChanged(object sender, RoutedEventArgs e) => UpdatePreview();
        /// <summary>
        /// Same handler name for routed events and text box TextChanged events, so every rule
        /// control triggers the preview.
        /// </summary>
        private void OnRuleChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdatePreview();

        /// <summary>Live preview: compute số bin được phát hiện với config hiện tại.</summary>
        private void UpdatePreview()
        {
            if (_suspendPreview) return;
            // Refreshes the k hint first so it tracks the typed k even when the preview returns
            // early below.
            UpdateKSigmaHint();
            if (_data == null || _data.Bins.Count == 0)
            {
                TxtPreview.Text = "Chưa có data để preview - mở dialog từ histogram đã render.";
                return;
            }

            var opts = BuildOptionsFromUI();
            // With no rule enabled there is nothing to detect, so the preview warns instead.
            if (!opts.UseTopN && !opts.UseThreshold && !opts.UseStatOutlier)
            {
                TxtPreview.Text = "⚠ Chưa bật rule nào - sẽ KHÔNG có peak nào được detect.";
                return;
            }

            var peaks = DetectPeaksPreview(_data, opts);
            if (peaks.Count == 0)
            {
                TxtPreview.Text = "Không bin nào thỏa rule hiện tại - thử nới threshold hoặc giảm k.";
                return;
            }

            // Share of bins flagged, e.g. 4 peaks out of 20 bins gives 20.0%.
            var pct = (peaks.Count * 100.0) / _data.Bins.Count;
            var unit = _data.YAxisLabel;
            // Peaks come back sorted by bin index, so these are the first three flagged bins by
            // position, not the three largest.
            var top3 = peaks.Take(3).Select(i => _data.Bins[i])
                                     .Select(b => $"{b.Label} ({b.Value.ToString(_data.ValueFormat, CultureInfo.InvariantCulture)} {unit})")
                                     .ToList();
            var preview = $"⭐ {peaks.Count} peaks ({pct:N1}% bins): {string.Join(", ", top3)}";
            if (peaks.Count > 3)
                preview += $" ... +{peaks.Count - 3} bins khác";
            TxtPreview.Text = preview;
        }

        /// <summary>Heuristic detection cho preview.</summary>
        private static List<int> DetectPeaksPreview(ResourceHistogramData data, PeakDetectionOptions opts)
        {
            // A set, so a bin matched by several rules is counted once. The result is the union of
            // all enabled rules.
            var result = new HashSet<int>();
            var bins = data.Bins;
            if (bins.Count == 0) return new List<int>();

            // A missing peak result is replaced so the outlier step can read Mean and StdDev
            // directly.
            var pr = data.PeakResult ?? new PeakDetectionResult();

            if (opts.UseTopN && opts.TopN > 0)
            {
                // Only positive values can rank. For values [5, 0, 9, 7] and TopN 2, this adds
                // indices 2 and 3. OrderByDescending is stable, so tied values keep index order.
                foreach (var idx in bins
                    .Select((b, i) => new { Value = b.Value, Index = i })
                    .Where(x => x.Value > 0)
                    .OrderByDescending(x => x.Value)
                    .Take(opts.TopN)
                    .Select(x => x.Index))
                {
                    result.Add(idx);
                }
            }

            // The comparison is strict, so a bin exactly at the threshold is not flagged.
            if (opts.UseThreshold && opts.Threshold > 0)
            {
                for (int i = 0; i < bins.Count; i++)
                    if (bins[i].Value > opts.Threshold) result.Add(i);
            }

            // Uses the stored mean and σ rather than recomputing them from the bins.
            if (opts.UseStatOutlier && pr.StdDev > 0 && opts.KSigma > 0)
            {
                var threshold = pr.Mean + opts.KSigma * pr.StdDev;
                for (int i = 0; i < bins.Count; i++)
                    if (bins[i].Value > threshold) result.Add(i);
            }

            // Sorted ascending by bin index for display.
            return result.OrderBy(i => i).ToList();
        }

        // ── Numeric input filter (chỉ chấp nhận số + 1 dấu chấm) ──
        private static readonly Regex _intRegex = new("^[0-9]+$");
        /// <summary>
        /// Accepts digits with at most one dot, and also the empty string or a lone dot. Those fail
        /// parsing and take the defaults in BuildOptionsFromUI.
        /// </summary>
        private static readonly Regex _floatRegex = new("^[0-9]*\\.?[0-9]*$");
        private void OnIntegerInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;
            // Tests the text as it would read with the typed characters inserted at the caret.
            // Marking the event handled blocks the keystroke when that text does not match.
            var newText = tb.Text.Insert(tb.SelectionStart, e.Text);
            e.Handled = !_intRegex.IsMatch(newText);
        }

        private void OnNumericInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;
            var newText = tb.Text.Insert(tb.SelectionStart, e.Text);
            e.Handled = !_floatRegex.IsMatch(newText);
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            _suspendPreview = true;
            // Reset defaults. Threshold is loaded as 50 with its rule off, so turning the rule on
            // starts from that value.
            LoadOptionsToUI(new PeakDetectionOptions
            {
                UseTopN = true,
                TopN = 3,
                UseThreshold = false,
                Threshold = 50,
                UseStatOutlier = false,
                KSigma = 2.0,
            });
            _suspendPreview = false;
            UpdatePreview();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ResultOptions = null;
            DialogResult = false;
            Close();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var opts = BuildOptionsFromUI();
            // Apply refuses with a warning when no rule is enabled, leaving the dialog open and
            // ResultOptions unchanged.
            if (!opts.UseTopN && !opts.UseThreshold && !opts.UseStatOutlier)
            {
                BTMessage.Show(
                    "Vui lòng bật ít nhất 1 rule, hoặc bấm Hủy để giữ cấu hình hiện tại.",
                    "Cần ít nhất 1 rule",
                    MessageButtons.OK,
                    MessageInfo.Warning,
                    MessageResult.None);
                return;
            }
            // Options are rebuilt from the controls at this moment, not taken from the last
            // preview.
            ResultOptions = opts;
            DialogResult = true;
            Close();
        }
    }
}
