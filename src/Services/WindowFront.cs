using System.Windows;

namespace GalvoFen.Services
{
    /// <summary>Brings a window to the front after start-up (restored, activated, briefly topmost).</summary>
    public static class WindowFront
    {
        public static void Ensure(Window w)
        {
            if (w == null || !w.IsVisible) return;
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            bool top = w.Topmost;
            w.Topmost = true;
            w.Activate();
            w.Topmost = top;
            w.Focus();
        }
    }
}
