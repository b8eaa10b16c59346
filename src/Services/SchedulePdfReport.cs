using System.Collections.Generic;
using System;
using System.Drawing;
using GalvoFen.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GalvoFen.Services
{
    /// <summary>
    /// One task as shown in the printed report (already in the caller's display order;
    /// <c>Number</c> is its row number).
    /// </summary>
    public sealed class SchedulePdfRow
    {
        /// <summary>
        /// Rows hold the task itself rather than a copy of its fields.
        /// </summary>
        public GanttTask Task { get; init; }
        public PdfBarState State { get; init; }
        /// <summary>Stored bar colour, or empty for the default.</summary>
        public string Color { get; init; } = "";
        /// <summary>
        /// Number is display text given by the caller, not computed from the row's position.
        /// </summary>
        public string Number { get; init; } = "";
        /// <summary>
        /// OverdueDays is filled in by the caller; nothing here derives it from StatusDate.
        /// </summary>
        public int OverdueDays { get; init; }
    }

    /// <summary>All the data the PDF report needs, captured up front.</summary>
    public sealed class SchedulePdfInput
    {
        public string ScheduleName { get; init; } = "";
        public IReadOnlyList<SchedulePdfRow> Rows { get; init; } = Array.Empty<SchedulePdfRow>();
        public IReadOnlyList<TaskDependency> Dependencies { get; init; } = Array.Empty<TaskDependency>();
        public WorkCalendar Calendar { get; init; } = WorkCalendar.Default;
        /// <summary>The chart's Status Date (not necessarily the wall-clock today).</summary>
        public DateTime StatusDate { get; init; } = DateTime.Today;
        public DateTime Today { get; init; } = DateTime.Today;
    }
}
