using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalvoFen.Services
{
    /// <summary>
    /// Start-up splash on its own UI thread, so it keeps drawing while the main thread builds the
    /// main window. App shows it first; start-up steps report progress; Complete closes it (after a
    /// short hold when the last report asked for one) and hands the foreground to the main window.
    /// </summary>
    public static class BootSplashService
    {
        private static Dispatcher? _ui;
        private static Window? _win;
        private static ProgressBar? _bar;
        private static TextBlock? _text;
        private static IntPtr _handoff;
        private static DateTime _holdUntil;
        private static TaskCompletionSource<bool> _dismissed = NewTcs();

        private static TaskCompletionSource<bool> NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Shows the splash (once). Called by App before the main window is built.</summary>
        public static void Show(string text = "Đang khởi động…")
        {
            if (_ui != null) return;
            _dismissed = NewTcs();
            using var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                _bar = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 14, 0, 0) };
                _text = new TextBlock { Text = text, Foreground = Brushes.White };
                var panel = new StackPanel { Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Bottom };
                panel.Children.Add(new TextBlock { Text = "GalvoFen", FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
                panel.Children.Add(_text);
                panel.Children.Add(_bar);
                _win = new Window
                {
                    Width = 520, Height = 300, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true, Topmost = true,
                    Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x48, 0x7E)), Content = panel, Title = "GalvoFen",
                };
                _win.Closed += (_, _) =>
                {
                    _ui = null;   // a later Show starts a new splash
                    _dismissed.TrySetResult(true);
                    Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                };
                _ui = Dispatcher.CurrentDispatcher;
                _win.Show();
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "BootSplash" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait(TimeSpan.FromSeconds(5));
        }

        /// <summary>Progress 0..100 with a step text; holdSeconds keeps the splash up that long before Complete closes it.</summary>
        public static void Report(int percent, string text, int holdSeconds = 0)
        {
            if (holdSeconds > 0) _holdUntil = DateTime.UtcNow.AddSeconds(holdSeconds);
            _ui?.BeginInvoke(() =>
            {
                if (_bar != null) _bar.Value = Math.Clamp(percent, 0, 100);
                if (_text != null) _text.Text = text;
            });
        }

        /// <summary>The window that gets the foreground when the splash goes.</summary>
        public static void SetHandoffTarget(IntPtr hwnd) => _handoff = hwnd;

        /// <summary>Closes the splash (after any hold); safe to call more than once or without a splash.</summary>
        public static void Complete()
        {
            var ui = _ui;
            if (ui == null) { _dismissed.TrySetResult(true); return; }
            var wait = _holdUntil - DateTime.UtcNow;
            _ = Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero).ContinueWith(_ =>
            {
                try
                {
                    ui.BeginInvoke(() =>
                    {
                        _win?.Close();
                        _win = null;
                        if (_handoff != IntPtr.Zero) SetForegroundWindow(_handoff);
                    });
                }
                catch (Exception) { _dismissed.TrySetResult(true); }
            }, TaskScheduler.Default);
        }

        /// <summary>Waits until the splash is gone, at most the given time.</summary>
        public static Task WaitForDismissAsync(TimeSpan timeout) => Task.WhenAny(_dismissed.Task, Task.Delay(timeout));
    }
}
