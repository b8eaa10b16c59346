using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalvoFen.Models
{
    /// <summary>
    /// Gantt project: tasks, dependencies and the working-time calendar that all tasks share.
    /// </summary>
    public class GanttProject : INotifyPropertyChanged
    {
        public string Name
        {
            get; set;
        } = "New Project";
        public string Description
        {
            get; set;
        } = "";
        public DateTime ProjectStart
        {
            get; set;
        } = DateTime.Today;
        public DateTime ProjectEnd
        {
            get; set;
        } = DateTime.Today.AddMonths(6);
        public ObservableCollection<GanttTask> Tasks { get; } = new ObservableCollection<GanttTask>();
        public ObservableCollection<TaskDependency> Dependencies { get; } = new ObservableCollection<TaskDependency>();

        /// <summary>Work week: Monday (Vietnam default). Kept for reference.</summary>
        public DayOfWeek WorkWeekStart
        {
            get; set;
        } = DayOfWeek.Monday;

        // ── Working-time calendar (one per project; every task shares it) ─────────
        // Saturday is a working day by default. Sunday remains off unless enabled.
        private bool _includeSaturday = true;

        private bool _includeSunday;

        // Daily shift window. Default 08:00–17:00.
        private TimeSpan _shiftStart = WorkCalendar.DefaultShiftStart;
        private TimeSpan _shiftEnd = WorkCalendar.DefaultShiftEnd;

        // Holiday date list (normalized at the DATE level and sorted). IReadOnlyList so callers
        // cannot mutate the live list without going through SetHolidays.
        private List<DateTime> _holidays = new List<DateTime>();
        private WorkCalendar? _calendar;

        public GanttProject()
        {
            // Tasks added to the project take this project's calendar.
            Tasks.CollectionChanged += OnTasksCollectionChanged;
        }

        /// <summary>
        /// Only added items need the calendar; removed tasks keep whatever calendar they last held,
        /// and a Reset raises no NewItems so it is ignored.
        /// </summary>
        private void OnTasksCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is null) return;
            // Read once so every added task gets the same instance, and reading it builds the
            // cache if it was still null.
            var cal = Calendar;
            foreach (var item in e.NewItems)
                if (item is GanttTask t) t.Calendar = cal;
        }

        /// <summary>Whether Saturday is a working day (default true — Vietnamese construction industry).</summary>
        public bool IncludeSaturday
        {
            get => _includeSaturday;
            set
            {
                if (_includeSaturday == value) return;
                _includeSaturday = value;
                InvalidateCalendar();
            }
        }

        /// <summary>Whether Sunday is a working day (default off).</summary>
        public bool IncludeSunday
        {
            get => _includeSunday;
            set
            {
                if (_includeSunday == value) return;
                _includeSunday = value;
                InvalidateCalendar();
            }
        }

        /// <summary>Daily shift start (local time, e.g. 08:00).</summary>
        public TimeSpan ShiftStart
        {
            get => _shiftStart;
            set
            {
                if (_shiftStart == value) return;
                _shiftStart = value;
                InvalidateCalendar();
            }
        }

        /// <summary>Daily shift end (local time, e.g. 17:00).</summary>
        public TimeSpan ShiftEnd
        {
            get => _shiftEnd;
            set
            {
                if (_shiftEnd == value) return;
                _shiftEnd = value;
                InvalidateCalendar();
            }
        }

        /// <summary>Public/project holidays — normalized to date level, sorted. Use SetHolidays to change.</summary>
        public IReadOnlyList<DateTime> Holidays => _holidays;

        /// <summary>
        /// Replaces the holiday list: normalizes to date level, removes duplicates, sorts, and hands the
        /// new calendar to all tasks.
        /// </summary>
        public void SetHolidays(IEnumerable<DateTime> holidays)
        {
            // Years 1 and 9998 and beyond are dropped so later AddDays steps cannot run past
            // DateTime's range.
            var normalized = (holidays ?? Enumerable.Empty<DateTime>())
                .Where(d => d.Year > 1 && d.Year < 9998)
                .Select(d => d.Date)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            // The list is already sorted and distinct, so an element-by-element compare detects a
            // no-op and skips rebuilding the calendar.
            if (normalized.SequenceEqual(_holidays)) return;
            _holidays = normalized;
            InvalidateCalendar();
        }

        // ── Calendar ──────────────────────────────────────────────────────────

        /// <summary>The project working-time calendar (cached; rebuilt when a rule changes).</summary>
        [JsonIgnore]
        public WorkCalendar Calendar => _calendar ??= new WorkCalendar(
            _includeSaturday, _includeSunday, _shiftStart, _shiftEnd, _holidays);

        private void InvalidateCalendar()
        {
            // Built from the fields, not from Calendar, so the cached instance is compared against
            // the new rules rather than replaced first.
            var newCal = new WorkCalendar(_includeSaturday, _includeSunday, _shiftStart, _shiftEnd, _holidays);
            // A project opening may assign properties (each change invalidating the cache) before
            // any Calendar read; comparing first avoids recalculating the whole plan for a no-op.
            if (_calendar is not null && _calendar.SameAs(newCal)) return;
            // Tasks hold the same shared instance, so this loop is what moves them onto the new
            // rules; the old instance is left untouched.
            _calendar = newCal;
            // Hand the new calendar to every task.
            foreach (var t in Tasks) t.Calendar = newCal;
        }

        /// <summary>
        /// Applies a batch of calendar changes at once. If <paramref name="keepDurations"/>, each task that
        /// is neither a summary nor a milestone RECALCULATES its Finish to preserve its Duration under the
        /// new calendar.
        /// </summary>
        public void ApplyCalendar(bool includeSaturday, bool includeSunday,
                                  TimeSpan shiftStart, TimeSpan shiftEnd,
                                  IEnumerable<DateTime>? holidays,
                                  bool keepDurations)
        {
            // Durations are captured before the rules change, because Duration is measured on the
            // calendar the task currently holds.
            var durations = new Dictionary<GanttTask, int>();
            if (keepDurations)
            {
                foreach (var t in Tasks)
                    if (!t.IsSummary && !t.IsMilestone) durations[t] = t.Duration;
            }

            // Fields are written directly so the calendar is rebuilt once, not once per setter.
            _includeSaturday = includeSaturday;
            _includeSunday = includeSunday;
            _shiftStart = shiftStart;
            _shiftEnd = shiftEnd;
            _holidays = (holidays ?? Enumerable.Empty<DateTime>())
                .Where(d => d.Year > 1 && d.Year < 9998)
                .Select(d => d.Date)
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            InvalidateCalendar();

            // Start stays fixed and Finish moves. Example: 3 days from a Friday with Saturday
            // working ends Monday; with Saturday off it ends Tuesday.
            foreach (var kv in durations)
            {
                var t = kv.Key;
                var cal = t.Calendar;
                t.SetDates(t.Start, cal.FinishFrom(t.Start, kv.Value));
            }
        }

        // ── IFC Sync helpers ──────────────────────────────────────────────
        /// <summary>
        /// True if any task has had its IfcGuid regenerated since the last save.
        /// </summary>
        [JsonIgnore]
        public bool IfcGuidsDirty { get; set; } = false;

        /// <summary>
        /// True when a task's baseline changed since the last save.
        /// </summary>
        [JsonIgnore]
        public bool BaselineDirty { get; set; }

        /// <summary>
        /// Nothing in this class raises this event, including the calendar setters.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }

}
