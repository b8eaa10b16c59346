/*
 * Window bound to a new ScheduleFunVM created from the supplied ScheduleVM.
 */
using GalvoFen;
using GalvoFen.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Schedules;

public partial class ScheduleFunWIN : Window
{
    public ScheduleFunWIN(ScheduleVM scheduleVM)
    {
        InitializeComponent();
        this.DataContext = new ScheduleFunVM(scheduleVM);
    }
}
