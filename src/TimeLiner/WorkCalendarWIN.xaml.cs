/*
 * Edits a schedule's work calendar in a modal window. The constructor copies the project's weekend
 * flags, shift hours and holidays into the controls and a sorted set. The add, remove and clear
 * buttons change that set and redraw the list, and OK checks the shift times before publishing the
 * results. The result properties other than Holidays are set only when OK succeeds. Holidays
 * exposes the live set, so it reflects edits even when the dialog is cancelled.
 */
using System.Globalization;
using System.Windows;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

/// <summary>Lịch làm việc của tiến độ: ngày nghỉ tuần, giờ ca, ngày lễ.</summary>
public partial class WorkCalendarWIN : Window
{
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// A sorted set keeps each holiday unique and in date order, so adding an overlapping range
    /// never duplicates a day and the list always shows dates chronologically.
    /// </summary>
    private readonly SortedSet<DateTime> _holidays = new();

    /// <summary>
    /// Dựng hộp thoại sửa lịch làm việc cho một tiến độ.
    /// </summary>
    /// <param name="project">Tiến độ cần sửa lịch.</param>
    /// <param name="scheduleName">Tên tiến độ (hiển thị tiêu đề).</param>
    public WorkCalendarWIN(Models.GanttProject project, string scheduleName)
    {
        InitializeComponent();
        TxtTitle.Text = string.IsNullOrWhiteSpace(scheduleName)
            ? "Lịch làm việc"
            : $"Lịch làm việc của tiến độ \"{scheduleName}\"";

        ChkSaturday.IsChecked = project.IncludeSaturday;
        ChkSunday.IsChecked = project.IncludeSunday;
        TxtShiftStart.Text = project.ShiftStart.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        TxtShiftEnd.Text = project.ShiftEnd.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

        // Only the date part is kept, so set lookups and removals match the midnight values added
        // later.
        foreach (var d in project.Holidays) _holidays.Add(d.Date);
        DpFrom.SelectedDate = DateTime.Today;
        RefreshList();
    }

    /// <summary>Kết quả: cho làm Thứ 7.</summary>
    public bool IncludeSaturday { get; private set; }

    /// <summary>Kết quả: cho làm Chủ nhật.</summary>
    public bool IncludeSunday { get; private set; }

    /// <summary>Kết quả: giờ vào ca.</summary>
    public TimeSpan ShiftStart { get; private set; }

    /// <summary>Kết quả: giờ tan ca.</summary>
    public TimeSpan ShiftEnd { get; private set; }

    /// <summary>Kết quả: danh sách ngày nghỉ lễ.</summary>
    public IReadOnlyCollection<DateTime> Holidays => _holidays;

    private void RefreshList()
    {
        // Each row carries its date so that removal can map selected rows back to set entries;
        // assigning a fresh list each time refreshes the displayed items.
        LstHolidays.ItemsSource = _holidays
            .Select(d => new HolidayRow(d,
                d.ToString("dd/MM/yyyy", Vi) + "  " + DayName(d))).ToList();
        LstHolidays.DisplayMemberPath = nameof(HolidayRow.Text);
        TxtHolidayCount.Text = _holidays.Count == 0
            ? "Chưa có ngày nào."
            : $"{_holidays.Count} ngày. Ngày lễ trùng ngày nghỉ trong tuần không ảnh hưởng.";
    }

    private static string DayName(DateTime d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => "(Thứ 2)", DayOfWeek.Tuesday => "(Thứ 3)",
        DayOfWeek.Wednesday => "(Thứ 4)", DayOfWeek.Thursday => "(Thứ 5)",
        DayOfWeek.Friday => "(Thứ 6)", DayOfWeek.Saturday => "(Thứ 7)",
        _ => "(Chủ nhật)",
    };

    private void BtnAddHoliday_Click(object sender, RoutedEventArgs e)
    {
        if (DpFrom.SelectedDate is not DateTime from)
        {
            BTMessage.Show("Chọn ngày nghỉ lễ (Từ ngày) trước khi bấm Thêm.",
                "Lịch làm việc", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        var to = DpTo.SelectedDate ?? from;
        // A reversed pick is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        // Range cap example in a non-leap year: 1 Jan to 2 Mar is 60 days apart and passes, adding
        // 61 days; 1 Jan to 3 Mar is 61 apart and is refused.
        if ((to - from).TotalDays > 60)
        {
            BTMessage.Show("Khoảng ngày nghỉ dài hơn 60 ngày. Kiểm tra lại Từ ngày, Đến ngày.",
                "Lịch làm việc", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // The loop is inclusive at both ends, and days already in the set are ignored.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1)) _holidays.Add(d);
        // Clearing the end date makes the next add default to the single From date.
        DpTo.SelectedDate = null;
        RefreshList();
    }

    private void BtnRemoveHoliday_Click(object sender, RoutedEventArgs e)
    {
        var picked = LstHolidays.SelectedItems.OfType<HolidayRow>().Select(r => r.Date).ToList();
        if (picked.Count == 0) return;
        foreach (var d in picked) _holidays.Remove(d);
        RefreshList();
    }

    private void BtnClearHolidays_Click(object sender, RoutedEventArgs e)
    {
        if (_holidays.Count == 0) return;
        _holidays.Clear();
        RefreshList();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (!ScheduleSettingsStore.TryParseHm(TxtShiftStart.Text, out var start) ||
            !ScheduleSettingsStore.TryParseHm(TxtShiftEnd.Text, out var end))
        {
            BTMessage.Show("Giờ vào ca, giờ tan ca viết dạng HH:mm (vd 08:00 và 17:00).",
                "Lịch làm việc", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // The shift must lie within one day and last at least an hour; an overnight pair such as
        // 22:00 to 06:00 gives a negative span and fails here.
        if (end - start < TimeSpan.FromHours(1))
        {
            BTMessage.Show("Giờ tan ca phải sau giờ vào ca ít nhất 1 giờ (ca trong cùng 1 ngày).",
                "Lịch làm việc", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        IncludeSaturday = ChkSaturday.IsChecked == true;
        IncludeSunday = ChkSunday.IsChecked == true;
        ShiftStart = start;
        ShiftEnd = end;
        // Setting DialogResult closes the window and signals the caller to read the results.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Hàng một ngày nghỉ lễ.</summary>
    public sealed record HolidayRow(DateTime Date, string Text);
}
