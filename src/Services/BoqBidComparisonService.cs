using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Compares the bid submissions of a bid package: error correction,
/// evaluation breakdown and per-method rankings.
/// </summary>
public class BoqBidComparisonService
{
    private const string KeyUnitPrice = "unitPrice";
    private const string KeyAmount = "amount";
    public const string KeyIssuedQuantity = "_issuedQuantity";

    // ---- Evaluation ----------------------------------------------------

    /// <summary>
    /// Compute the per-bidder component breakdown that drives
    /// <see cref="BoqEvaluationMethod.OfficialEvaluatedPrice"/> for one
    /// submission. Deviations, discount and currency conversion adjust the
    /// corrected subtotal; lifecycle values and preference adjustments are
    /// added on top.
    /// </summary>
    public BoqBidEvaluationBreakdown ComputeBreakdown(BoqInstance instance,
                                                      BoqBidSubmission submission)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        if (submission == null) throw new ArgumentNullException(nameof(submission));

        var existing = submission.EvaluationBreakdown;
        var breakdown = new BoqBidEvaluationBreakdown
        {
            // Preserve the user-entered adjustments; recompute totals.
            DeviationAdjustments = existing != null
                ? new List<BoqBidDeviationAdjustment>(existing.DeviationAdjustments)
                : new List<BoqBidDeviationAdjustment>(),
            LifecycleAdjustments = existing != null
                ? new List<BoqBidLifecycleAdjustment>(existing.LifecycleAdjustments)
                : new List<BoqBidLifecycleAdjustment>(),
            DiscountValue = existing?.DiscountValue ?? 0.0,
            CurrencyConversionRate = existing != null && existing.CurrencyConversionRate > 0
                ? existing.CurrencyConversionRate
                : 1.0,
            PreferenceAdjustmentDUD = existing?.PreferenceAdjustmentDUD ?? 0.0,
            // Only user-recorded corrections survive a recompute; detected
            // corrections are always regenerated.
            ErrorCorrections = existing != null
                ? existing.ErrorCorrections.Where(c => !c.IsAutoDetected).ToList()
                : new List<BoqBidErrorCorrection>()
        };

        var autoCorrections = new List<BoqBidErrorCorrection>();
        var correctedValues = ComputeCorrectedLineValues(instance, submission, autoCorrections);
        breakdown.ErrorCorrections.AddRange(autoCorrections);
        // OriginalTotalPrice sums the as-entered amounts while BasePriceG sums the corrected G
        // cells; the two differ whenever a correction or an issued quantity changed a line.
        breakdown.OriginalTotalPrice = correctedValues.Values.Sum(v => v.TotalPrice);
        double sumGCells = correctedValues.Values.Sum(v => v.GCell);
        double sumDeviations = breakdown.DeviationAdjustments.Sum(d => d.AdjustmentValue);
        // G is summed over the corrected G cells, less the discount, and
        // converted with the currency rate.
        breakdown.BasePriceG = (sumGCells + sumDeviations - breakdown.DiscountValue)
                               * (breakdown.CurrencyConversionRate <= 0
                                  ? 1.0 : breakdown.CurrencyConversionRate);
        double sumLifecycle = breakdown.LifecycleAdjustments.Sum(l => l.Value);
        breakdown.EvaluatedPriceGDG = breakdown.BasePriceG + sumLifecycle
                                      + breakdown.PreferenceAdjustmentDUD;
        // Fresh timestamp on every call, even when none of the inputs changed.
        breakdown.ComputedAtUtc = DateTime.UtcNow;
        return breakdown;
    }

    /// <summary>
    /// Returns per-line-item corrected values for one bidder: the corrected
    /// unit price, the corrected Thành tiền that feeds G (the G cell), and
    /// the Thành tiền as entered (or Đơn giá × Khối lượng when it is missing).
    /// </summary>
    public Dictionary<string, (double UnitPrice, double GCell, double TotalPrice)> GetCorrectedLineValues(
        BoqInstance instance, BoqBidSubmission submission)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        if (submission == null) throw new ArgumentNullException(nameof(submission));
        return ComputeCorrectedLineValues(instance, submission, new List<BoqBidErrorCorrection>());
    }

    /// <summary>
    /// Shared correction engine.
    ///
    /// - Both Đơn giá and Thành tiền parse, and Đơn giá × Khối lượng differs
    ///   from the entered Thành tiền -> if the mismatch is a decimal shift
    ///   (a power of ten), Thành tiền is kept and Đơn giá is derived from it;
    ///   otherwise Đơn giá is kept and Thành tiền := Đơn giá × Khối lượng.
    /// - Đơn giá parses, Thành tiền is missing -> Thành tiền := Đơn giá ×
    ///   Khối lượng.
    /// - Thành tiền parses, Đơn giá is missing -> Đơn giá := Thành tiền ÷
    ///   Khối lượng (when Khối lượng is not zero).
    ///
    /// When the bidder issued a Khối lượng different from the file's, the
    /// checks use the issued volume, but the G cell is priced at the
    /// corrected Đơn giá × the file's Khối lượng.
    /// </summary>
    private Dictionary<string, (double UnitPrice, double GCell, double TotalPrice)> ComputeCorrectedLineValues(
        BoqInstance instance,
        BoqBidSubmission submission,
        List<BoqBidErrorCorrection> autoCorrectionsOut)
    {
        var result = new Dictionary<string, (double UnitPrice, double GCell, double TotalPrice)>();

        foreach (var item in instance.LineItems)
        {
            string rawUnit = submission.GetValue(item.Id, KeyUnitPrice);
            string rawAmount = submission.GetValue(item.Id, KeyAmount);
            bool unitOk = TryParseInvariant(rawUnit, out double unitPrice);
            bool amountOk = TryParseInvariant(rawAmount, out double amount);
            // Negative unit prices/amounts are a bidder error, not genuine
            // prices: treat as missing so the missing-value inference falls
            // back to 0 instead of poisoning G and the Bắt thường ratios with
            // the negative value.
            if (unitOk && unitPrice < 0) unitOk = false;
            if (amountOk && amount < 0) amountOk = false;

            double quantity = item.Quantity;
            bool usedIssuedQuantity = false;
            double issuedQuantity;
            // An issued quantity only takes effect when it parses, is positive, and differs from
            // the file's quantity beyond the AreClose tolerance; otherwise the file's quantity
            // drives every check.
            if (TryParseInvariant(submission.GetValue(item.Id, KeyIssuedQuantity),
                                  out issuedQuantity)
                && issuedQuantity > 0 && !AreClose(issuedQuantity, item.Quantity))
            {
                quantity = issuedQuantity;
                usedIssuedQuantity = true;
            }

            // TotalPrice keeps the amount as entered, even when the checks below replace it, so
            // OriginalTotalPrice reports what the bidder wrote rather than the corrected figure.
            double totalPrice;
            if (amountOk)
                totalPrice = amount;
            else if (unitOk)
                totalPrice = unitPrice * quantity;
            else
                totalPrice = 0.0;

            double correctedUnitPrice = unitOk ? unitPrice : 0.0;
            double correctedAmount = amountOk ? amount : 0.0;

            if (unitOk && amountOk)
            {
                double quantityBased = unitPrice * quantity;
                if (!AreClose(quantityBased, amount))
                {
                    if (TryDetectDecimalShift(amount, quantity, unitPrice,
                                              out double shiftedUnitPrice))
                    {
                        autoCorrectionsOut.Add(new BoqBidErrorCorrection
                        {
                            LineItemId = item.Id,
                            RuleApplied = BoqErrorCorrectionRule.UnitPriceVsAmountMismatch,
                            FieldKey = KeyUnitPrice,
                            ValueBefore = unitPrice.ToString(CultureInfo.InvariantCulture),
                            ValueAfter = shiftedUnitPrice.ToString(CultureInfo.InvariantCulture),
                            Note = $"[{item.Code}] Nghi lỗi dấu thập phân Đơn giá (lệch bội số 10) - " +
                                   $"lấy Thành tiền ({amount:N0}) làm chuẩn, suy ngược Đơn giá.",
                            IsAutoDetected = true
                        });
                        correctedUnitPrice = shiftedUnitPrice;
                        correctedAmount = amount;
                    }
                    else
                    {
                        autoCorrectionsOut.Add(new BoqBidErrorCorrection
                        {
                            LineItemId = item.Id,
                            RuleApplied = BoqErrorCorrectionRule.UnitPriceVsAmountMismatch,
                            FieldKey = KeyAmount,
                            ValueBefore = amount.ToString(CultureInfo.InvariantCulture),
                            ValueAfter = quantityBased.ToString(CultureInfo.InvariantCulture),
                            Note = $"[{item.Code}] Đơn giá × Khối lượng ({quantityBased:N0}) ≠ Thành tiền đã ghi " +
                                   $"({amount:N0}) - lấy Đơn giá làm chuẩn, tính lại Thành tiền.",
                            IsAutoDetected = true
                        });
                        correctedUnitPrice = unitPrice;
                        correctedAmount = quantityBased;
                    }
                }
            }
            else if (unitOk && !amountOk)
            {
                correctedAmount = unitPrice * quantity;
                autoCorrectionsOut.Add(new BoqBidErrorCorrection
                {
                    LineItemId = item.Id,
                    RuleApplied = BoqErrorCorrectionRule.MissingValueInferred,
                    FieldKey = KeyAmount,
                    ValueBefore = "",
                    ValueAfter = correctedAmount.ToString(CultureInfo.InvariantCulture),
                    Note = $"[{item.Code}] Thiếu Thành tiền - suy ra từ Đơn giá × Khối lượng.",
                    IsAutoDetected = true
                });
            }
            else if (!unitOk && amountOk && quantity != 0)
            {
                // A line with only a Thành tiền and a zero quantity gets no inferred unit price,
                // stays at 0, and so counts as unpriced in the ranking, median and missing-line
                // checks.
                correctedUnitPrice = amount / quantity;
                autoCorrectionsOut.Add(new BoqBidErrorCorrection
                {
                    LineItemId = item.Id,
                    RuleApplied = BoqErrorCorrectionRule.MissingValueInferred,
                    FieldKey = KeyUnitPrice,
                    ValueBefore = "",
                    ValueAfter = correctedUnitPrice.ToString(CultureInfo.InvariantCulture),
                    Note = $"[{item.Code}] Thiếu Đơn giá - suy ra từ Thành tiền ÷ Khối lượng.",
                    IsAutoDetected = true
                });
            }

            // When the bidder issued a different Khối lượng, the G cell is
            // the corrected unit price over the file's Khối lượng.
            if (usedIssuedQuantity && correctedUnitPrice != 0)
                correctedAmount = correctedUnitPrice * item.Quantity;
            // Keys are line item ids, so a duplicate id in LineItems overwrites the earlier entry
            // rather than throwing.
            result[item.Id] = (correctedUnitPrice, correctedAmount, totalPrice);
        }

        return result;
    }

    // ---- Ranking -------------------------------------------------------

    /// <summary>
    /// Compute the average rank of each bidder across every priced line
    /// item. Bidders who skipped a priced line item are ranked at last place
    /// (their rank is counted as the number of bidders who priced that line)
    /// so they cannot win on an empty basis. Bidders with no counted line
    /// get NaN. Lower = better.
    /// </summary>
    public Dictionary<string, double> ComputeAverageRanks(
        BoqInstance instance, IEnumerable<BoqBidSubmission> submissions)
    {
        var subs = submissions.Where(s => s != null).ToList();
        // One correction pass per bidder, shared by every line's rank
        // computation below.
        var correctedByBidder = subs.ToDictionary(
            s => s.BidderId,
            s => ComputeCorrectedLineValues(instance, s, new List<BoqBidErrorCorrection>()));
        var rankSums = subs.ToDictionary(s => s.BidderId, _ => 0.0);
        var rankCounts = subs.ToDictionary(s => s.BidderId, _ => 0);

        foreach (var item in instance.LineItems)
        {
            var values = new List<(string BidderId, double UnitPrice)>();
            foreach (var kv in correctedByBidder)
            {
                if (kv.Value.TryGetValue(item.Id, out var cv) && cv.UnitPrice > 0)
                    values.Add((kv.Key, cv.UnitPrice));
            }
            // A line that no bidder priced adds nothing to anyone's sums, so it neither helps nor
            // penalises.
            if (values.Count == 0) continue;

            int N = values.Count;
            var sorted = values.OrderBy(p => p.UnitPrice).ToList();

            // Tie-aware rank: bidders at equal unit price share the average
            // of their rank range instead of ranks diverging by row order.
            int i = 0;
            while (i < sorted.Count)
            {
                int j = i;
                while (j + 1 < sorted.Count && sorted[j + 1].UnitPrice == sorted[i].UnitPrice) j++;
                // For example, three bidders tied for ranks 2 to 4 each receive (2 + 3 + 4) / 3 =
                // 3.
                double averageRank = Enumerable.Range(i + 1, j - i + 1).Average();
                for (int k = i; k <= j; k++)
                {
                    rankSums[sorted[k].BidderId] += averageRank;
                    rankCounts[sorted[k].BidderId]++;
                }
                i = j + 1;
            }

            // Bidders who skipped this line item: last place.
            foreach (var sub in subs)
                if (!values.Any(p => p.BidderId == sub.BidderId))
                {
                    // A skipped line counts as rank N, where N is the number of bidders who priced
                    // it. With three priced bidders, a skip scores 3, the same as the most
                    // expensive bidder, not worse.
                    rankSums[sub.BidderId] += N;
                    rankCounts[sub.BidderId]++;
                }
        }

        return subs.ToDictionary(
            s => s.BidderId,
            s => rankCounts[s.BidderId] > 0
                 ? rankSums[s.BidderId] / rankCounts[s.BidderId]
                 : double.NaN);
    }

    // ---- Bắt thường phát hiện ------------------------------------------

    /// <summary>
    /// Compute per-bidder Trung vị độ lệch (Median Deviation) scores across
    /// all line items, and identify suspected abnormally LOW prices.
    /// Returns (mean absolute deviation from the line median per bidder, NaN
    /// when the bidder priced no line; warnings for bidders whose line price
    /// is at least dumpingThresholdPercent% below the line median).
    /// Lower score = closer to the median = better.
    /// </summary>
    public (Dictionary<string, double> medianScores, List<BoqDumpingWarning> warnings)
        ComputeMedianDeviationScores(
            BoqInstance instance,
            IEnumerable<BoqBidSubmission> submissions,
            double dumpingThresholdPercent = 30.0)
    {
        var subs = submissions.Where(s => s != null).ToList();

        // One correction pass per bidder, shared by every line's median and
        // deviation computation below.
        var correctedByBidder = subs.ToDictionary(
            s => s.BidderId,
            s => ComputeCorrectedLineValues(instance, s, new List<BoqBidErrorCorrection>()));
        var deviationSums = subs.ToDictionary(s => s.BidderId, _ => 0.0);
        var deviationCounts = subs.ToDictionary(s => s.BidderId, _ => 0);
        var warnings = new List<BoqDumpingWarning>();

        foreach (var item in instance.LineItems)
        {
            var values = new List<(string BidderId, double UnitPrice)>();
            foreach (var kv in correctedByBidder)
            {
                if (kv.Value.TryGetValue(item.Id, out var cv) && cv.UnitPrice > 0)
                    values.Add((kv.Key, cv.UnitPrice));
            }
            if (values.Count == 0) continue;

            double medianUnit = ComputeMedian(values.Select(v => v.UnitPrice).ToList());
            // A median is 0 or less only when the list is empty; since every value here is
            // positive, this guard only protects the division below.
            if (medianUnit <= 0) continue;

            foreach (var (bidderId, unitPrice) in values)
            {
                // Signed percentage against the median. For example, 70 against a median of 100
                // gives −30, which is at the default 30% threshold and so raises a warning.
                double deviationPercent = (unitPrice - medianUnit) / medianUnit * 100.0;
                deviationSums[bidderId] += Math.Abs(deviationPercent);
                deviationCounts[bidderId]++;

                // Math.Abs lets a caller pass the threshold as either 30 or −30 with the same
                // effect; only prices below the median can warn.
                if (deviationPercent <= -Math.Abs(dumpingThresholdPercent))
                    warnings.Add(new BoqDumpingWarning
                    {
                        BidderId = bidderId,
                        LineItemId = item.Id,
                        DeviationPercent = deviationPercent
                    });
            }
        }

        var medianScores = subs.ToDictionary(
            s => s.BidderId,
            s => deviationCounts[s.BidderId] > 0
                 ? deviationSums[s.BidderId] / deviationCounts[s.BidderId]
                 : double.NaN);

        return (medianScores, warnings);
    }

    // ---- Aggregate result ----------------------------------------------

    /// <summary>
    /// Build the full Giá dự báo and xếp hạng comparison for a bid package:
    /// per-bidder breakdown status, missing-line adjustments, all ranking
    /// methods, and cross-bidder median stats to compare any cell against.
    /// </summary>
    public BoqBidComparisonResult BuildComparisonResult(
        BoqInstance instance, BoqBidPackage package,
        IEnumerable<BoqBidSubmission> submissions)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        if (package == null) throw new ArgumentNullException(nameof(package));

        var bidderIds = new HashSet<string>(package.Bidders.Select(b => b.Id), StringComparer.Ordinal);
        // Defensive dedupe: should an upsert pair ever slip through, keep
        // only the newest submission per bidder.
        var subs = submissions
            .Where(s => s != null && bidderIds.Contains(s.BidderId))
            .GroupBy(s => s.BidderId, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(s => s.ImportedAtUtc).First())
            .ToList();

        var result = new BoqBidComparisonResult
        {
            BidPackageId = package.Id,
            PrimaryMethod = package.PrimaryEvaluationMethod
        };

        // A stored breakdown is used as is and not recomputed, so its G may lag behind the current
        // line values; ComputeBreakdown runs only when none is stored.
        var breakdownByBidder = subs.ToDictionary(
            s => s.BidderId,
            s => s.EvaluationBreakdown ?? ComputeBreakdown(instance, s));

        // ---- Bắt thường data: average ranks, medians/deviations, and one
        // correction pass per bidder for the missing-line check and the
        // comparison matrix.
        var avgRanks = ComputeAverageRanks(instance, subs);
        var (medianScores, dumpingWarnings) = ComputeMedianDeviationScores(instance, subs);
        result.DumpingWarnings = dumpingWarnings;
        var correctedByBidder = subs.ToDictionary(
            s => s.BidderId,
            s => ComputeCorrectedLineValues(instance, s, new List<BoqBidErrorCorrection>()));

        // Per-bidder count of line-item omissions (Điều 29.3): a bidder's
        // unpriced line items, charged at the highest unit price other
        // bidders offered on that line.
        var missingCount = subs.ToDictionary(s => s.BidderId, _ => 0, StringComparer.Ordinal);
        var missingAdjustment = subs.ToDictionary(s => s.BidderId, _ => 0.0, StringComparer.Ordinal);
        foreach (var item in instance.LineItems)
        {
            // Lines with zero quantity are skipped: charging any price on them would add 0 anyway.
            if (Math.Abs(item.Quantity) < TieEpsilon) continue; // nothing to fill:
                                                                // no value to apply the Điều 29.3 gap adjustment to.
            foreach (var sub in subs)
            {
                // A line counts as missing when its corrected unit price is not positive, so a
                // line priced at 0 is charged like an unpriced one.
                bool missing = !(correctedByBidder[sub.BidderId].TryGetValue(item.Id, out var mine)
                                 && mine.UnitPrice > 0);
                if (!missing) continue;

                // Highest UnitPrice present in the other bidders on this line.
                double highest = 0.0;
                foreach (var other in subs)
                {
                    if (other.BidderId == sub.BidderId) continue;
                    if (correctedByBidder[other.BidderId].TryGetValue(item.Id, out var ov)
                        && ov.UnitPrice > highest)
                        highest = ov.UnitPrice;
                }
                // When no other bidder priced the line, it is neither counted as missing nor
                // charged.
                if (highest <= 0) continue; // nothing to extrapolate from
                missingCount[sub.BidderId]++;
                // The charge uses the file's quantity. For example, a highest rival price of
                // 150,000 on a quantity of 4 adds 600,000.
                missingAdjustment[sub.BidderId] += highest * item.Quantity;
            }
        }

        // ---- Per-method rankings (lowest = 1), over the bidders with a
        // non-empty price. The price-based methods include the missing-line
        // adjustment.
        var ranked = subs.Where(s => breakdownByBidder[s.BidderId].BasePriceG > 0).ToList();
        // The missing-line charge is added only for ranking; the stored breakdown totals stay as
        // they are.
        var rankByBase = RankAscending(ranked, s =>
            breakdownByBidder[s.BidderId].BasePriceG + missingAdjustment[s.BidderId]);
        var rankByGdg = RankAscending(ranked, s =>
            breakdownByBidder[s.BidderId].EvaluatedPriceGDG + missingAdjustment[s.BidderId]);
        // A NaN score is mapped to double.MaxValue, so bidders with nothing to score sort last
        // instead of disturbing the order.
        var rankByAvg = RankAscending(ranked, s =>
            avgRanks.TryGetValue(s.BidderId, out double v) && !double.IsNaN(v) ? v : double.MaxValue);
        var rankByMedian = RankAscending(ranked, s =>
            medianScores.TryGetValue(s.BidderId, out double d) && !double.IsNaN(d) ? d : double.MaxValue);

        // Rows follow the package's bidder order and include bidders without a submission.
        foreach (var bidder in package.Bidders)
        {
            var sub = subs.FirstOrDefault(s => s.BidderId == bidder.Id);
            var row = new BoqBidderComparisonRow
            {
                BidderId = bidder.Id,
                BidderName = bidder.Name,
                HasSubmission = sub != null,
                Breakdown = sub != null ? breakdownByBidder[bidder.Id] : null,
                AverageRank = (sub != null
                               && avgRanks.TryGetValue(bidder.Id, out double ar)
                               && !double.IsNaN(ar))
                    ? ar : null,
                MedianDeviationPercent = (sub != null
                               && medianScores.TryGetValue(bidder.Id, out double md)
                               && !double.IsNaN(md))
                    ? md : null
            };
            if (sub == null)
                row.StatusText = "Chưa báo giá";
            else
            {
                row.MissingLineCount = missingCount[bidder.Id];
                row.MissingAdjustment = missingAdjustment[bidder.Id];
                row.IsRanked = breakdownByBidder[bidder.Id].BasePriceG > 0;
                row.StatusText = row.IsRanked
                    ? (row.MissingLineCount > 0
                        ? $"Thiếu {row.MissingLineCount} hạng mục (+{row.MissingAdjustment.ToString("N0", Vn)} đ khi xếp hạng)"
                        : "Đã báo giá")
                    : "Báo giá trống - không xếp hạng";
            }
            if (sub != null)
            {
                row.RankByMethod[BoqEvaluationMethod.LowestPrice] =
                    rankByBase.GetValueOrDefault(bidder.Id, 0);
                row.RankByMethod[BoqEvaluationMethod.OfficialEvaluatedPrice] =
                    rankByGdg.GetValueOrDefault(bidder.Id, 0);
                row.RankByMethod[BoqEvaluationMethod.AverageRankAcrossLines] =
                    rankByAvg.GetValueOrDefault(bidder.Id, 0);
                row.RankByMethod[BoqEvaluationMethod.ClosestToMedian] =
                    rankByMedian.GetValueOrDefault(bidder.Id, 0);
            }
            result.Bidders.Add(row);
        }

        // ---- Cross-bidder stats per line item (tie-aware rank).
        // Reuses the correction pass computed above.
        foreach (var item in instance.LineItems)
        {
            var values = new List<(string BidderId, double UnitPrice)>();
            foreach (var kv in correctedByBidder)
                if (kv.Value.TryGetValue(item.Id, out var cv) && cv.UnitPrice > 0)
                    values.Add((kv.Key, cv.UnitPrice));

            var stat = new BoqLineComparisonStat { LineItemId = item.Id };
            if (values.Count > 0)
            {
                // The median is over positive prices only, so unpriced bidders do not pull it
                // toward 0.
                stat.MedianUnitPrice = ComputeMedian(values.Select(v => v.UnitPrice).ToList());
                var ordered = values.OrderBy(v => v.UnitPrice).ToList();
                int rank = 1;
                for (int i = 0; i < ordered.Count; i++)
                {
                    // Standard competition ranking: ties share the lowest position and the next
                    // position is skipped (1, 1, 3). This differs from the averaged ranks used by
                    // ComputeAverageRanks.
                    if (i > 0 && ordered[i].UnitPrice != ordered[i - 1].UnitPrice)
                        rank = i + 1;
                    stat.BidderRanks[ordered[i].BidderId] = rank;
                }
            }
            result.LineStats.Add(stat);
        }

        return result;
    }

    /// <summary>
    /// Assign ascending 1-based rank positions by a scalar key. Every
    /// bidder gets a distinct position; equal keys keep their input order.
    /// </summary>
    private static Dictionary<string, int> RankAscending(
        List<BoqBidSubmission> subs, Func<BoqBidSubmission, double> selector)
    {
        var ordered = subs.OrderBy(selector).ToList();
        var ranks = new Dictionary<string, int>();
        for (int i = 0; i < ordered.Count; i++)
            ranks[ordered[i].BidderId] = i + 1;
        return ranks;
    }

    private static bool TryParseInvariant(string raw, out double value) =>
        VndNumberParser.TryParseStoredOrVn(raw, out value);


    /// <summary>
    /// Used only for formatting the N0 amount in the status text.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Quantities smaller in magnitude than this count as zero.
    /// </summary>
    private const double TieEpsilon = 1e-9;

    /// <summary>Two numeric cells are within 0.1% (rel) or 1 đồng (abs).</summary>
    private static bool AreClose(double a, double b)
    {
        double diff = Math.Abs(a - b);
        double scale = Math.Max(Math.Abs(a), Math.Abs(b));
        // The relative test divides by the larger magnitude, so the result is the same whichever
        // argument comes first.
        return scale < 1 ? diff < 1 : diff / scale < 0.001;
    }

    /// <summary>
    /// Checks whether Thành tiền differs from Đơn giá × Khối lượng by a power
    /// of ten (within 2%); if so, the unit price is derived from Thành tiền.
    /// </summary>
    private static bool TryDetectDecimalShift(
        double amount, double quantity, double unitPrice, out double correctedUnitPrice)
    {
        correctedUnitPrice = 0.0;
        // A zero quantity or unit price makes the ratio undefined, so no shift is reported and the
        // caller keeps Đơn giá and recomputes Thành tiền.
        if (quantity == 0 || unitPrice == 0) return false;
        double qty = unitPrice * quantity;
        if (qty == 0) return false;
        double ratio = amount / qty;
        foreach (var expected in new[] { 10.0, 100.0, 1000.0, 0.1, 0.01, 0.001 })
        {
            // Dividing by expected keeps the 2% band proportional: 9.8 to 10.2 for 10, but 0.00098
            // to 0.00102 for 0.001.
            if (Math.Abs(ratio - expected) / expected < 0.02)
            {
                correctedUnitPrice = amount / quantity;
                return true;
            }
        }
        return false;
    }

    private static double ComputeMedian(List<double> values)
    {
        // An empty list returns 0, which callers treat as "no median".
        if (values.Count == 0) return 0.0;
        var sorted = values.OrderBy(v => v).ToList();
        int n = sorted.Count;
        return n % 2 == 1
            ? sorted[n / 2]
            : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }
}
