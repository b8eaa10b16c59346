/*
 * Window that only loads its XAML and sets no data context here.
 */
using GalvoFen;
using System.Windows;
using System.Windows.Controls;


namespace GalvoFen.Schedules;

public partial class ScheduleComWIN : Window
{
    public ScheduleComWIN()
    {
        InitializeComponent();
    }


}
