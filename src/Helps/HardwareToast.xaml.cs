using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalvoFen.Services.Hardware;

namespace GalvoFen.Helps;

/// <summary>
/// Bong bóng toast hiện GÓC PHẢI DƯỚI màn hình.
///
/// Đây là TOAST, KHÔNG PHẢI dialog —
/// tự tắt sau 15s, MOUSE HOVER vào thì giữ lại (pause timer).
/// </summary>
public partial class HardwareToast : Window
{
    private readonly DispatcherTimer _timer;
    private bool _closing;

    /// <summary>
    /// Hiện toast cho hardware profile <paramref name="p"/>.
    /// </summary>
    public static void ShowFor(HardwareProfile p)
    {
        // Any failure while building or showing the notice is swallowed, so a broken notice never
        // interrupts the machine check that called it.
        try
        {
            var win = new HardwareToast(p);

            // Chỉ gán Owner khi cửa sổ chính ĐÃ hiển thị.
            // Nếu không có owner, Toast vẫn hiện.
            var owner = System.Windows.Application.Current?.MainWindow;
            // Setting Owner to a window that is not yet shown throws in WPF; without an owner the
            // notice still appears, just unparented.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
                win.Owner = owner;

            win.Show();
        }
        catch (Exception) { }
    }

    private HardwareToast(HardwareProfile p)
    {
        InitializeComponent();

        // Định dạng số kiểu Việt Nam.
        var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
        TxtPoints.Text = p.TotalPoints.ToString(cultureInfo);

        // Tier-colored badge
        TxtTitle.Text = $"Máy tính của bạn: {HardwareProfile.TierName(p.Tier).ToLowerInvariant()} ({p.TotalPoints.ToString(cultureInfo)}/100 điểm)";
        Badge.Background = new System.Windows.Media.SolidColorBrush(
            p.Tier switch
            {
                HardwareTier.Medium => System.Windows.Media.Color.FromRgb(199, 138, 0),   // amber
                HardwareTier.Strong => System.Windows.Media.Color.FromRgb(46, 125, 50),   // green
                _                   => System.Windows.Media.Color.FromRgb(198, 80, 43),   // brick (= Weak)
            });

        // Viewer capacity summary
        var cfg = ViewerCapacity.Config;
        // A size of 0 is passed so the count reflects the smallest model class for this tier.
        int viaSmallToOne = ViewerCapacity.MaxViews(0, p.Tier);
        // Passing cfg.SmallMax probes the first size past the small range, giving the medium-model
        // count.
        int viaMediumToOne = ViewerCapacity.MaxViews(cfg.SmallMax, p.Tier);
        TxtDetail.Text = $"Mô hình nhỏ mở được {viaSmallToOne} khung xem cùng lúc, " +
                         $"mô hình vừa {viaMediumToOne} khung. " +
                         $"Mô hình lớn dùng chung 1 khung để máy chạy mượt.";
        // An empty or null TierNote adds nothing, so no stray blank line appears.
        TxtDetail.Text += string.IsNullOrEmpty(p.TierNote) ? "" : "\n" + p.TierNote;

        // Set up auto-close timer
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += (_, _) => CloseWithFade();

        // Placement waits for Loaded because ActualHeight is only known after SizeToContent has
        // measured the card.
        Loaded += (_, _) =>
        {
            // Position bottom-right of primary monitor (work area)
            var rect = SystemParameters.WorkArea;
            // Width is the fixed 380 from the markup; the 20 keeps the card clear of the work-area
            // edge, which excludes the taskbar.
            Left = rect.Right - Width - 20;
            Top = rect.Bottom - ActualHeight - 20;

            // Start entrance animation
            var anim = (Storyboard)FindResource("FadeSlideIn");
            anim.Begin(Card);

            // Start auto-close countdown
            _timer.Start();
        };
    }

    // ─── Mouse hover handlers — PAUSE/resume the 15s timer ────

    private void Card_MouseEnter(object sender, MouseEventArgs e)
    {
        // Toast giữ lại khi hover.
        _timer.Stop();
    }

    private void Card_MouseLeave(object sender, MouseEventArgs e)
    {
        // Start restarts the full 15-second interval rather than resuming the remaining time.
        _timer.Start();
    }

    // ─── Button: Đóng ─────────────────────────────────────

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseWithFade();
    }

    // ─── Button: Xem máy tính của bạn ─────────────────────

    private void BtnOpen_Click(object sender, RoutedEventArgs e)
    {
        // Stopping first keeps a pending tick from running the fade on a window that is closing.
        _timer.Stop();
        // The owner is captured before Close, since the Owner link is gone once this window
        // closes.
        var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
        Close();
        HardwareCheckWindow.ShowFor(owner, false);
    }

    // ─── Helpers ──────────────────────────────────────────

    /// <summary>
    /// Chạy animation fade-out rồi Close(). `_closing` guard
    /// chống Timer/Button bấm 2 lần.
    /// </summary>
    private void CloseWithFade()
    {
        if (_closing) return;
        // The flag is set before the animation so a timer tick and a button click during the fade
        // cannot start a second fade or a second Close.
        _closing = true;
        _timer.Stop();

        var anim = (Storyboard)FindResource("FadeOut");
        // Close runs only after the fade ends, so the card fades out instead of vanishing.
        anim.Completed += (_, _) => Close();
        anim.Begin(Card);
    }
}
