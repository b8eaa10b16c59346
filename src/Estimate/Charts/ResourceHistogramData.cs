using System.Collections.Generic;
using System.Linq;
using System;
using GalvoFen.Models;

namespace GalvoFen.Estimate.Charts
{
    /// <summary>
    /// Represents a single vertical bin in the resource histogram.
    /// Each bin covers a disjoint calendar interval and stores total resource value.
    /// </summary>
    public class ResourceBin
    {
        /// <summary>Start of the calendar interval (inclusive).</summary>
        public DateTime BinStart { get; set; }

        /// <summary>End of the calendar interval (exclusive).</summary>
        public DateTime BinEnd { get; set; }

        /// <summary>Total resource value in this bin (man-days or cost).</summary>
        public double Value { get; set; }

        /// <summary>Raw man-day value before unit conversion.</summary>
        public double RawManDay { get; set; }

        /// <summary>Whether this bin was flagged as a peak.</summary>
        public bool IsPeak { get; set; }

        /// <summary>Criterion that flagged this bin as a peak.</summary>
        public string PeakReason { get; set; } = "";

        /// <summary>Contributing items for detail view.</summary>
        public List<ResourceContribution> Contributions { get; set; } = new();

        /// <summary>Pre-formatted label for this bin.</summary>
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// Peak detection result produced after computing all bins.
    /// </summary>
    public class PeakDetectionResult
    {
        /// <summary>Mean of bin values.</summary>
        public double Mean { get; set; }

        /// <summary>Standard deviation of bin values.</summary>
        public double StdDev { get; set; }

        /// <summary>Maximum bin value.</summary>
        public double Max { get; set; }

        /// <summary>Minimum bin value.</summary>
        public double Min { get; set; }

        /// <summary>Number of peaks detected.</summary>
        public int TotalPeaks => PeakBinIndices.Count;

        /// <summary>Indices of bins flagged as peaks.</summary>
        public List<int> PeakBinIndices { get; set; } = new();
    }

    /// <summary>
    /// Context object that feeds data to the resource histogram.
    /// </summary>
    public class ResourceHistogramData
    {
        /// <summary>Chart X-axis start date (real, unbinned).</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Chart X-axis end date (real, unbinned).</summary>
        public DateTime EndDate { get; set; }

        /// <summary>Total days in the chart range.</summary>
        public int TotalDays => Math.Max(1, (EndDate - StartDate).Days);

        /// <summary>Bin list ordered by start date ascending.</summary>
        public List<ResourceBin> Bins { get; set; } = new();

        /// <summary>Maximum bin value for Y-axis scaling.</summary>
        public double MaxBinValue { get; set; }

        /// <summary>Fixed-width bars for the schedule totals.</summary>
        public List<ResourceBin>? ScheduleBins { get; set; }
        /// <summary>
        /// MaxScheduleBinValue and TotalScheduleValue go with ScheduleBins, which may be null when
        /// no schedule bars are built.
        /// </summary>
        public double MaxScheduleBinValue { get; set; }
        public double TotalScheduleValue { get; set; }

        /// <summary>Resource filter used.</summary>
        public ResourceType ResourceFilter { get; set; }

        /// <summary>Unit mode used for Y-axis.</summary>
        public HistogramDisplayUnit DisplayUnit { get; set; }

        /// <summary>Bin size mode used.</summary>
        public HistogramBinSize BinSize { get; set; }

        /// <summary>Which schedule date source was used.</summary>
        public HistogramDataSource DataSource { get; set; }

        /// <summary>Requested data source before fallback checks (may differ from DataSource).</summary>
        public HistogramDataSource RequestedDataSource { get; set; }

        /// <summary>Human-readable fallback message, or null if no fallback.</summary>
        public string? FallbackReason { get; set; }

        /// <summary>Y-axis label (e.g., "Công" or "VNĐ").</summary>
        public string YAxisLabel { get; set; } = "Công";

        /// <summary>Value format string for tooltips.</summary>
        public string ValueFormat { get; set; } = "N1";

        /// <summary>Total value across all bins.</summary>
        public double TotalValue { get; set; }

        /// <summary>Number of items contributing to the histogram.</summary>
        public int ContributingItemCount { get; set; }

        /// <summary>Number of items with unlinked resources.</summary>
        public int UnlinkedItemCount { get; set; }

        /// <summary>Peak detection results.</summary>
        public PeakDetectionResult? PeakResult { get; set; }
    }

    /// <summary>
    /// Extension helpers for computing positions against ResourceHistogramData.
    /// </summary>
    public static class ResourceHistogramDataExtensions
    {
        /// <summary>Finds the bin that contains the given date.</summary>
        public static ResourceBin? FindBinAt(this ResourceHistogramData data, DateTime date)
        {
            // This is a linear scan that returns the first match, so it does not depend on Bins
            // being sorted.
            foreach (var bin in data.Bins)
            {
                // The half-open test relies on bins being disjoint, so a date on a shared boundary
                // belongs to the later bin; a date equal to the last BinEnd has no bin.
                if (date >= bin.BinStart && date < bin.BinEnd)
                    return bin;
            }
            // Null covers an empty bin list, dates outside every bin and gaps between bins.
            return null;
        }

        /// <summary>Computes the date at a given pixel X position along the chart.</summary>
        public static DateTime PixelToDate(this ResourceHistogramData data, double pixelX, double chartWidth)
        {
            // TotalDays is never below 1 because of its Math.Max, so only a non-positive width
            // reaches this early return; it also avoids dividing by zero width.
            if (chartWidth <= 0 || data.TotalDays <= 0) return data.StartDate;
            // Clamping keeps clicks outside the plot area on StartDate or StartDate plus
            // TotalDays.
            var fraction = Math.Clamp(pixelX / chartWidth, 0.0, 1.0);
            // AddDays keeps the fraction, so PixelToDate returns times within a day, unlike
            // DateToPixel, which snaps to whole days; a round trip through both may not land on
            // the same pixel. For example, a 10-day range on a 500-pixel chart maps pixel 125 to
            // StartDate plus 2.5 days.
            return data.StartDate.AddDays(data.TotalDays * fraction);
        }

        /// <summary>Computes the pixel X position for a given date.</summary>
        public static double DateToPixel(this ResourceHistogramData data, DateTime date, double chartWidth)
        {
            // This check cannot hold because TotalDays is at least 1; with EndDate on or before
            // StartDate, the range is treated as one day.
            if (data.TotalDays <= 0) return 0;
            var daysOffset = (date - data.StartDate).Days;
            // TimeSpan.Days truncates toward zero, so a date part-way through a day maps to that
            // day's left edge; dates outside the range give positions below 0 or beyond
            // chartWidth, as nothing clamps them here.
            return (double)chartWidth * daysOffset / data.TotalDays;
        }
    }
}
