/*
 * Shows a short text message in one shared popup near the bottom centre of the main window, then
 * closes it with a shared timer five seconds after the latest call, so each new message replaces
 * the previous one and restarts the countdown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalvoFen.Plan;

/// <summary>Toast nhẹ (popup neo giữa, sát đáy cửa sổ chính). Ẩn tự động sau ~5 s,
/// không nhận điểm click.</summary>
internal static class NoteToast
{
    private static System.Windows.Controls.Primitives.Popup? _pop;
    private static DispatcherTimer? _timer;
    public static void Show(string text)
    {
        try
        {
            var app = System.Windows.Application.Current?.MainWindow;
            if (app == null || string.IsNullOrWhiteSpace(text)) return;
            _pop ??= new System.Windows.Controls.Primitives.Popup
            { AllowsTransparency = true, StaysOpen = true, Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade };
            var tb = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = System.Math.Max(300, app.ActualWidth * 0.6) };
            var bd = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x2A, 0x36)),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8), Child = tb,
                IsHitTestVisible = false,
            };
            // Closing before swapping the child and offsets lets a repeated call reposition an
            // already open popup for the new text.
            _pop.IsOpen = false;
            _pop.Child = bd;
            _pop.PlacementTarget = app;
            // Unbounded measuring gives the border's natural size, while the TextBlock's MaxWidth
            // still caps it, e.g. a 1000-wide window allows 600.
            bd.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // Centres horizontally: window 1000 and toast 400 give offset 300, clamped at 0 when
            // the toast is wider.
            _pop.HorizontalOffset = System.Math.Max(0, (app.ActualWidth - bd.DesiredSize.Width) / 2);
            _pop.VerticalOffset = System.Math.Max(0, app.ActualHeight - bd.DesiredSize.Height - 46);
            _pop.IsOpen = true;
            _timer ??= new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };
            // Stopping before starting restarts the full five seconds for every new message.
            _timer.Stop();
            // Detaching before attaching keeps exactly one Tick handler however often Show runs.
            _timer.Tick -= Tick; _timer.Tick += Tick;
            _timer.Start();
        }
        catch (System.Exception) { }
    }
    private static void Tick(object? s, System.EventArgs e)
    {
        _timer?.Stop();
        if (_pop != null) _pop.IsOpen = false;
    }
}
