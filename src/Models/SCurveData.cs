/*
 * Plain data holders for a cost S-curve chart, with no logic except TotalDays. SCurveData holds
 * the date range, the total and peak daily cost, and the cumulative and daily point series. It
 * also holds per-task segments, each listing its linked item ids and names, and the count and cost
 * of unlinked items. SCurveOptions holds the drawing switches, margins, colours and animation
 * settings.
 */
using System.Collections.Generic;
using System;

namespace GalvoFen.Models
{
    public class SCurveData
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// TimeSpan.Days truncates whole days and excludes the end day. For example, the 1st to the
        /// 11th gives 10, and 1 Jan 18:00 to 2 Jan 08:00 gives 0. A reversed range gives a negative
        /// count.
        /// </summary>
        public int TotalDays => (EndDate - StartDate).Days;
        public double TotalCost { get; set; }
        public double MaxDailyCost { get; set; }  // to scale the histogram
        public List<SCurvePoint> CumulativePoints { get; set; } = new();
        public List<SCurvePoint> DailyPoints { get; set; } = new();
        public List<SCurveSegment> Segments { get; set; } = new();
        public int LinkedItemCount { get; set; }
        public int UnlinkedItemCount { get; set; }
        public double UnlinkedCost { get; set; }
    }

    public class SCurvePoint
    {
        public DateTime Date { get; set; }
        public double Value { get; set; }  // cumulative value
        public double PercentOfTotal { get; set; }  // 0.0-1.0
    }

    public class SCurveSegment
    {
        public DateTime SegmentStart { get; set; }
        public DateTime SegmentEnd { get; set; }
        public double TaskTotalCost { get; set; }
        /// <summary>
        /// The task id and name default to empty strings, so they are never null unless set
        /// explicitly.
        /// </summary>
        public string TaskId { get; set; } = "";
        public string TaskName { get; set; } = "";
        public List<string> LinkedItemIds { get; set; } = new();
        public List<string> LinkedItemNames { get; set; } = new();
    }

    public class SCurveOptions
    {
        public bool ShowSCurve { get; set; } = true;
        public bool ShowHistogram { get; set; } = true;
        public bool ShowCurrentDateMarker { get; set; } = true;
        public bool ShowGridLines { get; set; } = true;
        public bool ShowLegend { get; set; } = true;
        public bool ShowAxisLabels { get; set; } = true;
        public bool EnableHoverTooltip { get; set; } = true;
        public bool EnableClickHighlight { get; set; } = true;
        public double LeftMargin { get; set; } = 80;
        public double RightMargin { get; set; } = 20;
        public double TopMargin { get; set; } = 30;
        public double BottomMargin { get; set; } = 50;
        public double HistogramHeightRatio { get; set; } = 0.3;  // bottom 30% for histogram
        /// <summary>
        /// Colours are stored as "#RRGGBB" hex strings, not as colour objects.
        /// </summary>
        public string SCurveColor { get; set; } = "#1976D2";
        public string HistogramColor { get; set; } = "#FF9800";
        public string CurrentDateMarkerColor { get; set; } = "#D32F2F";
        public string GridColor { get; set; } = "#E0E0E0";
        public string AxisColor { get; set; } = "#757575";
        public string TextColor { get; set; } = "#424242";
        public string HighlightColor { get; set; } = "#FFC107";
        public bool AnimateOnDataChange { get; set; } = true;
        public int AnimationDurationMs { get; set; } = 300;
    }
}
