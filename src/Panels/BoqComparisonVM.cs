/*
 * Loads the bid submissions of one bid package, keeps the newest one for each bidder still in the
 * package, and asks a comparison service for a ranked result. Load then fills a per-bidder cache
 * of corrected line values and runs RebuildRanking, which calls RebuildVisibility, which calls
 * BuildDetailRows; the later steps read the cache and the ranking rows built by the earlier ones.
 * Changing PrimaryMethod, TopN or a pin re-runs only these later steps on cached data. Recalculate
 * recomputes and saves evaluation breakdowns, then reloads. Storage goes through a repository that
 * exists only while the shared estimate context is initialized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalvoFen.ViewModels;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Panels
{
    public class BoqComparisonVM : BaseViewModel
    {
        private readonly BoqBidPackage _package;
        private readonly BoqInstance _instance;
        private BoqEvaluationMethod _primaryMethod;
        private int _topN = 6;
        private string _statusMessage = "";
        private bool _hasDumpingWarnings;
        private string _dumpingWarningSummary = "";

        /// <summary>
        /// After Load this holds at most one submission per bidder, the most recently imported, so
        /// lookups by bidder id with FirstOrDefault find that one.
        /// </summary>
        private List<BoqBidSubmission> _submissions = new List<BoqBidSubmission>();
        private BoqBidComparisonResult? _result;
        /// <summary>
        /// Keyed by bidder id, then by line item id; a bidder whose correction failed is absent
        /// here and gets empty cells in the detail grid.
        /// </summary>
        private Dictionary<string, Dictionary<string, (double unitPrice, double amount, double adjustment)>> _correctedByBidder
            = new Dictionary<string, Dictionary<string, (double, double, double)>>();

        public BoqComparisonVM(BoqInstance instance, BoqBidPackage package)
        {
            _instance = instance ?? throw new ArgumentNullException(nameof(instance));
            _package = package ?? throw new ArgumentNullException(nameof(package));
            // The setter below writes the method back to the package, so SavePrimaryMethod
            // persists whatever the user last chose.
            _primaryMethod = package.PrimaryEvaluationMethod;
        }

        public BoqInstance Instance => _instance;
        public BoqBidPackage Package => _package;

        public ObservableCollection<BoqComparisonBidderRowVM> RankingRows { get; } = new ObservableCollection<BoqComparisonBidderRowVM>();
        public ObservableCollection<BoqComparisonLineRowVM> DetailRows { get; } = new ObservableCollection<BoqComparisonLineRowVM>();

        /// <summary>
        /// Reassigned, not raised through SetProperty, on every detail rebuild and kept in the same
        /// order as the detail columns; DetailColumnsChanged is the signal to re-read it.
        /// </summary>
        public IReadOnlyList<BoqBidderComparisonRow> VisibleBidderMeta { get; private set; } = new List<BoqBidderComparisonRow>();

        /// <summary>
        /// Raised at the end of every RebuildVisibility, after DetailRows and VisibleBidderMeta
        /// have both been rebuilt.
        /// </summary>
        public event Action? DetailColumnsChanged;

        // Method is user-switchable; changing it only re-sorts/re-labels the ranking, no re-evaluation needed.
        public BoqEvaluationMethod PrimaryMethod
        {
            get => _primaryMethod;
            set
            {
                if (SetProperty(ref _primaryMethod, value))
                {
                    // This only changes the package in memory; it reaches the database only
                    // through SavePrimaryMethod.
                    _package.PrimaryEvaluationMethod = value;
                    RebuildRanking();
                }
            }
        }

        public int TopN
        {
            get => _topN;
            set
            {
                // Clamped to at least 1, so setting 0 stores 1; if the clamped value equals the
                // current one, SetProperty returns false and nothing is rebuilt.
                if (SetProperty(ref _topN, Math.Max(1, value)))
                    RebuildVisibility();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool HasDumpingWarnings
        {
            get => _hasDumpingWarnings;
            private set => SetProperty(ref _hasDumpingWarnings, value);
        }

        public string DumpingWarningSummary
        {
            get => _dumpingWarningSummary;
            private set => SetProperty(ref _dumpingWarningSummary, value);
        }

        public List<BoqEvaluationMethodOption> MethodOptions { get; } = new List<BoqEvaluationMethodOption>
        {
            new BoqEvaluationMethodOption(BoqEvaluationMethod.LowestPrice, "Giá thấp nhất"),
            new BoqEvaluationMethodOption(BoqEvaluationMethod.OfficialEvaluatedPrice, "Giá đánh giá (GĐG)"),
            new BoqEvaluationMethodOption(BoqEvaluationMethod.AverageRankAcrossLines, "Xếp hạng rank trung bình (Borda)"),
            new BoqEvaluationMethodOption(BoqEvaluationMethod.ClosestToMedian, "Gần giá trung vị nhất"),
        };

        /// <summary>
        /// These are the values offered in the picker; the TopN setter itself accepts any value of
        /// 1 or more.
        /// </summary>
        public List<int> TopNOptions { get; } = new List<int> { 3, 6, 9, 12 };

        private static bool IsDatabaseReady
        {
            get
            {
                // Any exception while reading the shared context counts as "not ready" instead of
                // propagating.
                try
                {
                    return EstimateContext.Instance.IsInitialized && EstimateContext.Instance.Db != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A new repository on each call, or null when not ready; every public action checks for
        /// null and reports through StatusMessage.
        /// </summary>
        private static BoqRepository? GetRepository() => IsDatabaseReady ? new BoqRepository(EstimateContext.Instance.Db!) : null;

        public void Load()
        {
            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án - không thể tải dữ liệu so sánh.";
                return;
            }

            try
            {
                // Ordinal set of the package's current bidder ids; submissions of bidders no
                // longer in the package are dropped.
                var currentBidderIds = new HashSet<string>(_package.Bidders.Select(b => b.Id), StringComparer.Ordinal);
                // Grouping by bidder and taking the latest ImportedAtUtc means that if a bidder
                // was imported twice, only the later import is compared.
                _submissions = repo.LoadSubmissionsForPackage(_package.Id)
                    .Where(s => currentBidderIds.Contains(s.BidderId))
                    .GroupBy(s => s.BidderId, StringComparer.Ordinal)
                    .Select(g => g.OrderByDescending(s => s.ImportedAtUtc).First())
                    .ToList();
                _result = new BoqBidComparisonService().BuildComparisonResult(_instance, _package, _submissions);
            }
            catch (Exception ex)
            {
                StatusMessage = "Tải dữ liệu so sánh thất bại: " + ex.Message;
                // Returning here leaves the cache, ranking and detail rows as they were before
                // this call.
                return;
            }

            // The cache must be refilled before RebuildRanking, since the detail rows built
            // further down the chain read it.
            RecomputeCorrectedCache();
            RebuildRanking();

            // For example, 3 submissions among 5 bidders gives a message starting "3/5".
            int submitted = _result.Bidders.Count(b => b.HasSubmission);
            StatusMessage = $"{submitted}/{_result.Bidders.Count} nhà thầu đã báo giá - {_instance.LineItems.Count} dòng khối lượng.";

            // A bidder that submitted but is unranked is listed as an empty quote; a ranked one
            // with missing lines is listed with its missing-line count.
            var incomplete = _result.Bidders
                .Where(b => b.HasSubmission && (!b.IsRanked || b.MissingLineCount > 0))
                .Select(b => !b.IsRanked
                    ? b.BidderName + " (báo giá trống)"
                    : $"{b.BidderName} (thiếu {b.MissingLineCount} hạng mục)")
                .ToList();
            if (incomplete.Count > 0)
                StatusMessage += " Cần lưu ý: " + string.Join(", ", incomplete) + ". Hạng mục thiếu được cộng theo đơn giá cao nhất của nhà thầu khác khi xếp hạng.";

            HasDumpingWarnings = _result.DumpingWarnings.Count > 0;
            if (HasDumpingWarnings)
            {
                var summaries = _result.DumpingWarnings.Select(w =>
                {
                    // Falls back to the raw bidder id or line item id when no matching name or
                    // code is found.
                    var bidderName = _result.Bidders.FirstOrDefault(b => b.BidderId == w.BidderId)?.BidderName ?? w.BidderId;
                    var lineCode = _instance.LineItems.FirstOrDefault(li => li.Id == w.LineItemId)?.Code ?? w.LineItemId;
                    return $"{bidderName} [{lineCode}]: {w.DeviationPercent.ToString("N1", BoqComparisonFormat.Vn)}%";
                });
                DumpingWarningSummary = $"⚠ {_result.DumpingWarnings.Count} cảnh báo nghi ngờ bỏ giá thấp bất thường (≤ -30% so với trung vị): "
                    + string.Join("  |  ", summaries);
            }
            else
            {
                DumpingWarningSummary = "";
            }
        }

        public void Recalculate()
        {
            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án - không thể tính lại.";
                return;
            }

            List<BoqBidSubmission> submissions;
            try
            {
                // Unlike Load, this keeps every stored submission, not only the newest per bidder,
                // so all of a current bidder's submissions are recomputed and saved.
                submissions = repo.LoadSubmissionsForPackage(_package.Id);
            }
            catch (Exception ex)
            {
                StatusMessage = "Tính lại thất bại: " + ex.Message;
                return;
            }
            var currentBidderIds = new HashSet<string>(_package.Bidders.Select(b => b.Id), StringComparer.Ordinal);
            submissions = submissions.Where(s => currentBidderIds.Contains(s.BidderId)).ToList();

            var service = new BoqBidComparisonService();
            int ok = 0, failed = 0;
            // Each submission is handled on its own; one that fails is counted and the loop
            // continues.
            foreach (var s in submissions)
            {
                try
                {
                    s.EvaluationBreakdown = service.ComputeBreakdown(_instance, s);
                    repo.SaveSubmission(s);
                    ok++;
                }
                catch (Exception)
                {
                    failed++;
                }
            }

            // Load overwrites StatusMessage, so the recalculation summary is prepended to its
            // message afterwards.
            Load();
            StatusMessage = $"Đã tính lại {ok} báo giá" + (failed > 0 ? $", {failed} lỗi (xem Output)." : ".") + " " + StatusMessage;
        }

        public void SavePrimaryMethod()
        {
            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án - không thể lưu.";
                return;
            }

            try
            {
                // Saves the whole package, which includes the PrimaryEvaluationMethod written by
                // the property setter.
                repo.SaveBidPackage(_package);
                StatusMessage = "Đã lưu phương pháp so sánh chính cho gói thầu.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Lưu phương pháp thất bại: " + ex.Message;
            }
        }

        private void RecomputeCorrectedCache()
        {
            // Cleared first, so a bidder that fails below leaves no stale values from an earlier
            // load.
            _correctedByBidder.Clear();
            if (_result == null) return;
            var service = new BoqBidComparisonService();
            foreach (var s in _submissions)
            {
                try { _correctedByBidder[s.BidderId] = service.GetCorrectedLineValues(_instance, s); }
                catch (Exception) { /* skip a bidder whose data is corrupted; the rest still render */ }
            }
        }

        // Rebuilds the ranking rows while preserving any pin flags set before a method change.
        private void RebuildRanking()
        {
            // Pin flags live on the row objects, so they are captured by bidder id before Clear
            // and handed to the new rows.
            var pinned = new HashSet<string>(RankingRows.Where(r => r.IsPinned).Select(r => r.BidderId), StringComparer.Ordinal);
            RankingRows.Clear();
            if (_result == null) return;

            // Bidders with a submission come first; within each group, the rank for the chosen
            // method orders them, and a missing or non-positive rank sorts last as int.MaxValue.
            // With ranks A=2, B=1 and C missing, the order is B, A, C; OrderBy is stable, so ties
            // keep the service's order.
            var sorted = _result.Bidders
                .OrderBy(b => !b.HasSubmission)
                .ThenBy(b => b.RankByMethod.TryGetValue(PrimaryMethod, out var r) && r > 0 ? r : int.MaxValue);

            foreach (var b in sorted)
            {
                // Number of dumping warnings for this bidder, shown on its ranking row.
                int warnings = _result.DumpingWarnings.Count(w => w.BidderId == b.BidderId);
                RankingRows.Add(new BoqComparisonBidderRowVM(b, PrimaryMethod, warnings, pinned.Contains(b.BidderId), OnPinToggled));
            }

            RebuildVisibility();
        }

        /// <summary>
        /// A pin toggle changes only which bidders are shown; the ranking order stays as it is.
        /// </summary>
        private void OnPinToggled(BoqComparisonBidderRowVM row) => RebuildVisibility();

        // Pinned bidders are always visible even past TopN; TopN fills the remaining slots, ordered by rank.
        private void RebuildVisibility()
        {
            if (_result == null) return;

            // RankingRows is already in rank order, so Take below picks the best-ranked unpinned
            // bidders.
            var pinnedRows = RankingRows.Where(r => r.IsPinned).ToList();
            var unpinnedRows = RankingRows.Where(r => !r.IsPinned).ToList();

            // With TopN 6 and 2 pins, 4 unpinned rows are added; with 7 pins, no rows are added,
            // yet all 7 pinned bidders stay visible.
            int remainingSlots = Math.Max(0, TopN - pinnedRows.Count);
            var fillRows = unpinnedRows.Take(remainingSlots).ToList();

            var visibleIds = new HashSet<string>(pinnedRows.Select(r => r.BidderId), StringComparer.Ordinal);
            foreach (var r in fillRows)
                visibleIds.Add(r.BidderId);

            foreach (var r in RankingRows)
                r.IsVisibleInDetail = visibleIds.Contains(r.BidderId);

            // Detail columns follow ranking order, not pinned-first order.
            var visibleOrder = RankingRows.Where(r => visibleIds.Contains(r.BidderId)).Select(r => r.BidderId).ToList();
            BuildDetailRows(visibleOrder);
            DetailColumnsChanged?.Invoke();
        }

        private void BuildDetailRows(List<string> visibleBidderIds)
        {
            DetailRows.Clear();
            if (_result == null)
            {
                VisibleBidderMeta = new List<BoqBidderComparisonRow>();
                return;
            }

            // The visible ids come from rows built from _result.Bidders, so each lookup finds its
            // bidder.
            VisibleBidderMeta = visibleBidderIds
                .Select(id => _result.Bidders.First(b => b.BidderId == id))
                .ToList();

            // Every visible bidder starts at 0, so a bidder with no corrected values shows 0 in
            // the total row.
            var totals = visibleBidderIds.ToDictionary(id => id, id => 0.0);

            foreach (var li in _instance.LineItems)
            {
                var row = new BoqComparisonLineRowVM
                {
                    LineItemId = li.Id,
                    Code = li.Code,
                    Description = li.Description,
                    Unit = li.Unit,
                    Quantity = li.Quantity
                };

                // Pass 1: find the cheapest/most-expensive corrected unit price across the visible group.
                double? minPrice = null, maxPrice = null;
                // Only bidders with a corrected value for this line take part, so a bidder with no
                // value does not affect the highlight.
                foreach (var bidderId in visibleBidderIds)
                {
                    if (!_correctedByBidder.TryGetValue(bidderId, out var bidderValues)) continue;
                    if (!bidderValues.TryGetValue(li.Id, out var v)) continue;
                    if (minPrice == null || v.unitPrice < minPrice) minPrice = v.unitPrice;
                    if (maxPrice == null || v.unitPrice > maxPrice) maxPrice = v.unitPrice;
                }

                // Pass 2: fill per-bidder cells and accumulate the totals.
                foreach (var bidderId in visibleBidderIds)
                {
                    var cell = new BoqComparisonCellVM();
                    // A cell is filled only when the bidder has both a loaded submission and
                    // cached corrected values for this line; otherwise it is stored as created.
                    var submission = _submissions.FirstOrDefault(s => s.BidderId == bidderId);
                    if (submission != null
                        && _correctedByBidder.TryGetValue(bidderId, out var bidderValues)
                        && bidderValues.TryGetValue(li.Id, out var v))
                    {
                        cell.HasValue = true;
                        cell.UnitPrice = v.unitPrice;
                        cell.Amount = v.amount;
                        // The note is read from the submission's own values under the "bidderNote"
                        // key, not from the corrected cache.
                        cell.Note = submission.GetValue(li.Id, "bidderNote") ?? "";
                        // The tolerance in AreClose lets several near-equal prices all be flagged
                        // as cheapest.
                        cell.IsCheapest = minPrice != null && AreClose(v.unitPrice, minPrice.Value);
                        // No bidder is flagged most expensive when min and max are close; if every
                        // bidder quotes 100, all are cheapest and none most expensive.
                        cell.IsMostExpensive = maxPrice != null && !AreClose(minPrice ?? 0, maxPrice.Value) && AreClose(v.unitPrice, maxPrice.Value);
                        totals[bidderId] += v.amount;
                    }
                    row.Cells[bidderId] = cell;
                }

                DetailRows.Add(row);
            }

            // The total row has no line item and marks every visible bidder's cell as having a
            // value.
            var totalRow = new BoqComparisonLineRowVM { Description = "TỔNG CỘNG", IsTotalRow = true };
            foreach (var bidderId in visibleBidderIds)
                totalRow.Cells[bidderId] = new BoqComparisonCellVM { HasValue = true, Amount = totals[bidderId] };
            DetailRows.Add(totalRow);
        }

        /// <summary>
        /// Close means within 0.01 absolutely, or within 0.01% of b. For 1,000,000 against
        /// 1,000,050, the gap of 50 is at most 100.005, so they count as close.
        /// </summary>
        private static bool AreClose(double a, double b) => Math.Abs(a - b) < 0.01 || Math.Abs(a - b) <= Math.Abs(b) * 0.0001;

        public BoqComparisonExportResult ExportReport(string filePath)
        {
            // Export is refused until a Load has produced a comparison result.
            if (_result == null)
                return new BoqComparisonExportResult { Success = false, Error = "Chưa có dữ liệu so sánh để xuất." };

            try
            {
                var exporter = new BoqComparisonExcelExportService();
                // The exporter gets the same filtered submissions and result that the screen
                // shows.
                var res = exporter.Export(_instance, _package, _submissions, _result, filePath);
                StatusMessage = res.Success ? "Đã xuất báo cáo so sánh: " + res.FilePath : "Xuất báo cáo thất bại: " + res.Error;
                return res;
            }
            catch (Exception ex)
            {
                // An exception is turned into a failed result whose message also goes to
                // StatusMessage, so callers handle a single return shape.
                StatusMessage = "Xuất báo cáo thất bại: " + ex.Message;
                return new BoqComparisonExportResult { Success = false, Error = ex.Message };
            }
        }
    }
}
