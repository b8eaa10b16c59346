/*
 * Window whose DataContext is a new ScheduleAddVM wrapping the passed ScheduleVM.
 */
using GalvoFen;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Schedules;

public partial class ScheduleAddWIN : Window
{
    public ScheduleAddWIN(ScheduleVM scheduleVM)
    {
        InitializeComponent();
        this.DataContext = new ScheduleAddVM(scheduleVM);
    }
}
