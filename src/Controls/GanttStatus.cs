using System;
using System.Windows.Media;
using GalvoFen.Models;

namespace GalvoFen.Controls
{
    /// <summary>State of a Gantt bar at the status date, for colouring by status and the tooltip.</summary>
    public enum GanttBarState { NotStarted, OnTrack, Behind, Overdue, Completed }

    /// <summary>
    /// Schedule status of a task at a status date: planned progress runs linearly over the task's
    /// work time on its calendar; a task is behind when its percent complete trails that, overdue
    /// once its finish has passed unfinished.
    /// </summary>
    public static class GanttStatus
    {
        /// <summary>Slack in percentage points before a task counts as behind.</summary>
        private const double BehindSlack = 0.5;

        public static double PlannedPercentAt(GanttTask t, DateTime at)
        {
            if (at <= t.Start) return 0;
            if (at >= t.Finish) return 100;
            var cal = t.Calendar ?? WorkCalendar.Default;
            double total = cal.WorkSpan(t.Start, t.Finish);
            if (total <= 0) return 100;
            return Math.Clamp(cal.WorkSpan(t.Start, at) / total * 100.0, 0, 100);
        }

        public static GanttBarState Classify(GanttTask t, DateTime at)
        {
            double pct = Math.Clamp(t.PercentComplete, 0, 100);
            if (pct >= 99.95 || t.HasActualFinish) return GanttBarState.Completed;
            if (at > t.Finish) return GanttBarState.Overdue;
            if (pct <= 0 && at <= t.Start && !t.HasActualStart) return GanttBarState.NotStarted;
            return pct + BehindSlack >= PlannedPercentAt(t, at) ? GanttBarState.OnTrack : GanttBarState.Behind;
        }

        /// <summary>Work days from the planned finish to the status date (0 when not overdue).</summary>
        public static int OverdueDays(GanttTask t, DateTime at)
        {
            if (at <= t.Finish) return 0;
            var cal = t.Calendar ?? WorkCalendar.Default;
            return Math.Max(1, (int)Math.Ceiling(cal.WorkSpan(t.Finish, at)));
        }

        public static Color ColorOf(GanttBarState s) => s switch
        {
            GanttBarState.Completed => GanttCanvas.CGreen,
            GanttBarState.Overdue => GanttCanvas.CRed,
            GanttBarState.Behind => GanttCanvas.CAmber,
            GanttBarState.OnTrack => GanttCanvas.CBlue,
            _ => GanttCanvas.CSlate,
        };

        /// <summary>Text colour of the state in the tooltip: the bar colour, darkened where it is too light to read.</summary>
        public static Color TextColorOf(GanttBarState s) => s switch
        {
            GanttBarState.Behind => Color.FromRgb(180, 83, 9),
            GanttBarState.NotStarted => GanttCanvas.CMuted,
            _ => ColorOf(s),
        };

        public static string LabelOf(GanttBarState s) => s switch
        {
            GanttBarState.Completed => "Hoàn thành",
            GanttBarState.Overdue => "Quá hạn",
            GanttBarState.Behind => "Chậm so với kế hoạch",
            GanttBarState.OnTrack => "Đúng tiến độ",
            _ => "Chưa bắt đầu",
        };
    }
}
