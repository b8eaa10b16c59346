using System.Text.Json.Serialization;

namespace GalvoFen.Models;

/// <summary>
/// Working-time calendar: which days are work days (weekend rules, holidays) and the daily shift.
/// Immutable — build a new instance when a rule changes.
/// </summary>
public sealed class WorkCalendar
{
    public static readonly TimeSpan DefaultShiftStart = new TimeSpan(8, 0, 0);
    public static readonly TimeSpan DefaultShiftEnd = new TimeSpan(17, 0, 0);

    /// <summary>Saturday working, Sunday off, 08:00–17:00, no holidays.</summary>
    public static WorkCalendar Default { get; } =
        new WorkCalendar(true, false, DefaultShiftStart, DefaultShiftEnd, null);

    // Upper bound when searching for the next/previous work day.
    private const int MaxScanDays = 3700;
    // Upper bound of day steps in AddWorkDays / AddWorkSpan.
    private const int MaxStepDays = 400000;
    // Upper bound of days listed by WorkDayList.
    private const int MaxListDays = 11100;
    /// <summary>
    /// Tolerance for treating a leftover shift fraction as zero in AddWorkSpan and Fraction.
    /// </summary>
    private const double Epsilon = 1e-9;

    private readonly HashSet<DateTime> _holidays;
    private readonly List<DateTime> _holidayList;
    private readonly int _workDaysPerWeek;

    public bool WorkSaturday { get; }
    public bool WorkSunday { get; }
    public TimeSpan ShiftStart { get; }
    public TimeSpan ShiftEnd { get; }

    /// <summary>Holidays at date level, sorted.</summary>
    public IReadOnlyList<DateTime> Holidays => _holidayList;

    public WorkCalendar(bool workSaturday, bool workSunday,
                        TimeSpan shiftStart, TimeSpan shiftEnd,
                        IEnumerable<DateTime>? holidays)
    {
        // A shift outside the day or shorter than one hour falls back to the default shift.
        if (shiftStart < TimeSpan.Zero || shiftEnd >= TimeSpan.FromDays(1)
            || shiftEnd - shiftStart < TimeSpan.FromHours(1))
        {
            shiftStart = DefaultShiftStart;
            shiftEnd = DefaultShiftEnd;
        }

        WorkSaturday = workSaturday;
        WorkSunday = workSunday;
        ShiftStart = shiftStart;
        ShiftEnd = shiftEnd;

        _holidays = new HashSet<DateTime>();
        if (holidays != null)
        {
            foreach (var day in holidays)
                if (IsValid(day)) _holidays.Add(day.Date);
        }
        _holidayList = _holidays.OrderBy(d => d).ToList();
        // Every weekday Monday to Friday is always a work day; only the weekend is configurable.
        _workDaysPerWeek = 5 + (workSaturday ? 1 : 0) + (workSunday ? 1 : 0);
    }

    /// <summary>True when both calendars have the same rules and holidays.</summary>
    public bool SameAs(WorkCalendar? other)
        => other != null
           && other.WorkSaturday == WorkSaturday
           && other.WorkSunday == WorkSunday
           && other.ShiftStart == ShiftStart
           && other.ShiftEnd == ShiftEnd
           && other._holidayList.SequenceEqual(_holidayList);

    private static bool IsValid(DateTime t) => t.Year > 1 && t.Year < 9998;

    private bool IsWeekWorkDay(DateTime day)
    {
        var dow = day.DayOfWeek;
        if (dow == DayOfWeek.Saturday) return WorkSaturday;
        if (dow == DayOfWeek.Sunday) return WorkSunday;
        return true;
    }

    public bool IsWorkDay(DateTime date)
    {
        var day = date.Date;
        if (!IsWeekWorkDay(day)) return false;
        // The Count check skips the hash lookup on calendars without holidays.
        return _holidays.Count == 0 || !_holidays.Contains(day);
    }

    /// <summary>The date itself if it is a work day, otherwise the next work day.</summary>
    public DateTime NextWorkDay(DateTime date)
    {
        if (!IsValid(date)) return date.Date;
        var day = date.Date;
        // The scan is capped; if no work day is found, the input date comes back unchanged rather
        // than looping forever.
        for (int i = 0; i < MaxScanDays; i++)
        {
            if (IsWorkDay(day)) return day;
            day = day.AddDays(1);
        }
        return date.Date;
    }

    /// <summary>The date itself if it is a work day, otherwise the previous work day.</summary>
    public DateTime PrevWorkDay(DateTime date)
    {
        if (!IsValid(date)) return date.Date;
        var day = date.Date;
        for (int i = 0; i < MaxScanDays; i++)
        {
            if (IsWorkDay(day)) return day;
            day = day.AddDays(-1);
        }
        return date.Date;
    }

    public DateTime StartOfDay(DateTime date) => date.Date + ShiftStart;

    public DateTime EndOfDay(DateTime date) => date.Date + ShiftEnd;

    /// <summary>
    /// Moves <paramref name="n"/> work days from <paramref name="workDate"/> (backwards when negative),
    /// after first snapping it onto a work day.
    /// </summary>
    public DateTime AddWorkDays(DateTime workDate, int n)
    {
        if (!IsValid(workDate)) return workDate.Date;

        // Moving forward snaps to the next work day and moving back to the previous one, so n = 0
        // returns the snapped day itself.
        var day = n >= 0 ? NextWorkDay(workDate) : PrevWorkDay(workDate);
        int step = n >= 0 ? 1 : -1;
        int remaining = Math.Abs(n);

        // Without holidays, whole weeks can be skipped at once.
        if (_holidays.Count == 0 && remaining > _workDaysPerWeek * 2)
        {
            // One week is kept back for the step loop. Example: 6-day week, n = 20 skips 2 weeks
            // (12 days), and the loop walks the last 8.
            int weeks = remaining / _workDaysPerWeek - 1;
            if (weeks > 0)
            {
                day = day.AddDays(7 * weeks * step);
                remaining -= weeks * _workDaysPerWeek;
            }
        }

        int guard = 0;
        while (remaining > 0 && guard++ < MaxStepDays)
        {
            day = day.AddDays(step);
            // Stops at the edge of the valid year range and returns the last valid day instead of
            // throwing.
            if (!IsValid(day)) break;
            if (IsWorkDay(day)) remaining--;
        }
        return day;
    }

    /// <summary>Number of work days in [fromDate, toDate], both inclusive.</summary>
    public int CountWorkDays(DateTime fromDate, DateTime toDate)
    {
        if (!IsValid(fromDate) || !IsValid(toDate)) return 0;
        var from = fromDate.Date;
        var to = toDate.Date;
        if (to < from) return 0;

        // Every run of 7 whole days holds exactly one of each weekday, so only the leftover days
        // need to be checked one by one.
        int fullWeeks = ((to - from).Days + 1) / 7;
        int count = fullWeeks * _workDaysPerWeek;
        for (var day = from.AddDays(fullWeeks * 7); day <= to; day = day.AddDays(1))
            if (IsWeekWorkDay(day)) count++;

        foreach (var holiday in _holidayList)
        {
            if (holiday < from) continue;
            if (holiday > to) break;
            // Holidays that fall on a weekend day off were never counted, so they are not
            // subtracted.
            if (IsWeekWorkDay(holiday)) count--;
        }
        return Math.Max(0, count);
    }

    /// <summary>All work days in [start, finish], capped at a fixed span.</summary>
    public List<DateTime> WorkDayList(DateTime start, DateTime finish)
    {
        var result = new List<DateTime>();
        if (!IsValid(start) || !IsValid(finish)) return result;
        var first = start.Date;
        var last = finish.Date;
        if (last < first) return result;
        // Long spans are cut at MaxListDays after the start, so the list can end before finish.
        if ((last - first).Days > MaxListDays) last = first.AddDays(MaxListDays);

        for (var day = first; day <= last; day = day.AddDays(1))
            if (IsWorkDay(day)) result.Add(day);
        return result;
    }

    /// <summary>Snaps a start instant to the shift start of the first work day not yet over.</summary>
    public DateTime SnapStart(DateTime t)
    {
        if (!IsValid(t)) return t;
        // An instant at or after the shift end belongs to the next day.
        var day = t.TimeOfDay >= ShiftEnd ? t.Date.AddDays(1) : t.Date;
        return StartOfDay(NextWorkDay(day));
    }

    /// <summary>Snaps a finish instant to the shift end of the last work day already begun.</summary>
    public DateTime SnapFinish(DateTime t)
    {
        if (!IsValid(t)) return t;
        // An instant at or before the shift start has not begun that day, so the previous day is
        // taken.
        var day = t.TimeOfDay > ShiftStart ? t.Date : t.Date.AddDays(-1);
        return EndOfDay(PrevWorkDay(day));
    }

    /// <summary>Snaps a milestone instant to the nearest shift start or shift end.</summary>
    public DateTime SnapPoint(DateTime t)
    {
        if (!IsValid(t)) return t;
        var day = t.Date;
        var time = t.TimeOfDay;

        if (!IsWorkDay(day)) return StartOfDay(NextWorkDay(day));
        if (time <= ShiftStart) return StartOfDay(day);
        // An instant exactly at the shift end is kept as is; later times are pulled back to the
        // shift end.
        if (time >= ShiftEnd) return time == ShiftEnd ? t : EndOfDay(day);

        // Example: for 08:00–17:00 the midpoint is 12:30; 12:29 snaps to the shift start and 12:30
        // to the shift end.
        var middle = ShiftStart + TimeSpan.FromTicks((ShiftEnd - ShiftStart).Ticks / 2);
        return time < middle ? StartOfDay(day) : EndOfDay(day);
    }

    /// <summary>Finish of a task starting at <paramref name="start"/> and lasting <paramref name="workDays"/>.</summary>
    public DateTime FinishFrom(DateTime start, int workDays)
    {
        var snapped = SnapStart(start);
        if (!IsValid(snapped) || workDays <= 0) return snapped;
        // A duration of 1 ends on the start day itself, hence workDays − 1.
        return EndOfDay(AddWorkDays(snapped.Date, workDays - 1));
    }

    /// <summary>Start of a task finishing at <paramref name="finish"/> and lasting <paramref name="workDays"/>.</summary>
    public DateTime StartFrom(DateTime finish, int workDays)
    {
        var snapped = SnapFinish(finish);
        if (!IsValid(snapped) || workDays <= 0) return snapped;
        return StartOfDay(AddWorkDays(snapped.Date, -(workDays - 1)));
    }

    /// <summary>Duration in whole work days of a task from <paramref name="start"/> to <paramref name="finish"/>.</summary>
    public int WorkDays(DateTime start, DateTime finish)
    {
        var s = SnapStart(start);
        var f = SnapFinish(finish);
        if (!IsValid(s) || !IsValid(f) || f < s) return 0;
        return CountWorkDays(s.Date, f.Date);
    }

    /// <summary>
    /// Applies a lag: calendar days when <paramref name="elapsed"/>, otherwise work days keeping the
    /// time of day.
    /// </summary>
    public DateTime Shift(DateTime t, int lagDays, bool elapsed = false)
    {
        // A lag of zero returns t unsnapped, even when it falls on a day off.
        if (lagDays == 0 || !IsValid(t)) return t;
        if (elapsed) return t.AddDays(lagDays);

        var day = t.Date;
        var time = t.TimeOfDay;
        // A day off is first moved to the edge of the shift on the side the lag moves away from.
        if (!IsWorkDay(day))
        {
            if (lagDays > 0)
            {
                day = NextWorkDay(day);
                time = ShiftStart;
            }
            else
            {
                day = PrevWorkDay(day);
                time = ShiftEnd;
            }
        }
        return AddWorkDays(day, lagDays).Date + time;
    }

    // Share of the shift elapsed at the given time of day, 0–1.
    private double DayFraction(TimeSpan timeOfDay)
    {
        if (timeOfDay <= ShiftStart) return 0;
        if (timeOfDay >= ShiftEnd) return 1;
        return (timeOfDay - ShiftStart).TotalHours / (ShiftEnd - ShiftStart).TotalHours;
    }

    // Work day of an instant plus the fraction of its shift already elapsed.
    private (DateTime Day, double Fraction) Split(DateTime t)
    {
        var day = t.Date;
        // An instant on a day off counts as the start of the next work day.
        if (!IsWorkDay(day)) return (NextWorkDay(day), 0);
        return (day, DayFraction(t.TimeOfDay));
    }

    /// <summary>Work time between two instants in (fractional) work days; negative when reversed.</summary>
    public double WorkSpan(DateTime from, DateTime to)
    {
        if (!IsValid(from) || !IsValid(to)) return 0;
        if (to < from) return -WorkSpan(to, from);

        var (fromDay, fromFraction) = Split(from);
        var (toDay, toFraction) = Split(to);
        if (toDay < fromDay) return 0;
        if (fromDay == toDay) return Math.Max(0, toFraction - fromFraction);

        // Example: from 0.5 into day A to 0.25 into day C, with work day B between them, gives 0.5
        // + 1 + 0.25 = 1.75.
        return 1 - fromFraction
               + CountWorkDays(fromDay.AddDays(1), toDay.AddDays(-1))
               + toFraction;
    }

    public int WorkDaysBetween(DateTime from, DateTime to) => (int)Math.Round(WorkSpan(from, to));

    /// <summary>Moves an instant by a (fractional) number of work days.</summary>
    public DateTime AddWorkSpan(DateTime anchor, double workDays)
    {
        if (!IsValid(anchor) || double.IsNaN(workDays) || double.IsInfinity(workDays)) return anchor;

        var (day, fraction) = Split(anchor);
        // Adding the starting fraction first lets Floor handle both directions. Example: 0.5 +
        // 1.75 = 2.25, two days ahead plus a quarter shift.
        double total = fraction + workDays;
        double whole = Math.Floor(total);
        double rest = total - whole;
        whole = Math.Clamp(whole, -MaxStepDays, MaxStepDays);

        var target = AddWorkDays(day, (int)whole);
        if (rest <= Epsilon) return StartOfDay(target);
        return target.Date + ShiftStart
               + TimeSpan.FromTicks((long)((ShiftEnd - ShiftStart).Ticks * rest));
    }

    /// <summary>Share of the work between start and finish done at <paramref name="t"/>, 0–1.</summary>
    public double Fraction(DateTime start, DateTime finish, DateTime t)
    {
        // A task with no length counts as done once t reaches its start.
        if (t <= start) return t == start && finish <= start ? 1 : 0;
        if (t >= finish) return 1;
        double total = WorkSpan(start, finish);
        if (total <= Epsilon) return 1;
        return Math.Clamp(WorkSpan(start, t) / total, 0, 1);
    }

    /// <summary>Position of an instant inside its day cell, 0–1 of the shift.</summary>
    public double DayCellFraction(DateTime t) => DayFraction(t.TimeOfDay);

    /// <summary>A bare date means the end of that day's shift; an instant with a time stays as is.</summary>
    public DateTime AsOf(DateTime date)
    {
        if (!IsValid(date)) return date;
        return date.TimeOfDay == TimeSpan.Zero ? EndOfDay(date) : date;
    }
}
