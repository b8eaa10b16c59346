using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Velopack;

namespace GalvoFen.Services
{
    /// <summary>
    /// Thông báo nổi 20 giây ở góc phải-dưới khi đã tải xong bản cập nhật.
    /// • Auto-close sau 20s nếu người dùng không tương tác.
    /// • Rê chuột vào → tắt auto-close; rời chuột → bắt đầu đếm lại.
    /// • "Khởi động lại để cập nhật" chỉ apply khi user bấm, không tự ép.
    /// </summary>
    public partial class UpdateReadyToast : Window
    {
        private readonly UpdateManager _mgr;
        private readonly UpdateInfo _info;
        private readonly DispatcherTimer _autoCloseTimer;
        private const int AutoCloseSeconds = 20;
        private bool _closing;

        /// <summary>
        /// Private constructor: ShowFor is the entry point.
        /// </summary>
        private UpdateReadyToast(UpdateManager mgr, UpdateInfo info)
        {
            InitializeComponent();
            _mgr = mgr;
            _info = info;

            TxtDetail.Text =
                $"Phiên bản {info.TargetFullRelease.Version} đã sẵn sàng. Khởi động lại để dùng ngay - " +
                $"hoặc bỏ qua, GalvoFen sẽ tự cập nhật ở lần mở kế tiếp.";

            _autoCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(AutoCloseSeconds)
            };
            _autoCloseTimer.Tick += (_, _) => CloseWithFade();

            Loaded += (_, _) =>
            {
                // Hiện góc phải-dưới + animate trượt vào
                PositionBottomRight();
                ((Storyboard)FindResource("FadeSlideIn")).Begin(Card);
                _autoCloseTimer.Start();
            };
        }

        /// <summary>
        /// Tạo và hiện thông báo trên luồng UI của ứng dụng.
        /// </summary>
        public static void ShowFor(UpdateManager mgr, UpdateInfo info)
        {
            try
            {
                var app = Application.Current;
                if (app == null) return;
                // The window must be created on the UI thread. Invoke blocks the calling thread
                // until the window is shown.
                if (app.Dispatcher.CheckAccess())
                    new UpdateReadyToast(mgr, info).Show();
                else
                    app.Dispatcher.Invoke(() => new UpdateReadyToast(mgr, info).Show());
            }
            catch (Exception)
            {
                // Âm thầm: toast chỉ là phần phụ trợ
            }
        }

        private void PositionBottomRight()
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - Width - 20;
            // ActualHeight is valid only after layout, which is why this runs in Loaded. The
            // horizontal position uses the declared Width.
            Top = wa.Bottom - ActualHeight - 20;
        }

        private void Card_MouseEnter(object sender, MouseEventArgs e)
        {
            _autoCloseTimer.Stop();
        }

        private void Card_MouseLeave(object sender, MouseEventArgs e)
        {
            // Start restarts the full 20-second countdown rather than resuming the remaining time.
            _autoCloseTimer.Start();
        }

        private void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            _autoCloseTimer.Stop();
            UpdateService.RestartToApplyUpdate(_mgr, _info);
            // This closes immediately, without the fade. The timer was stopped first so a Tick
            // cannot begin a fade during the restart.
            Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            CloseWithFade();
        }

        private void CloseWithFade()
        {
            // The guard stops the timer Tick and the Later button from both starting the fade,
            // which would attach two Completed handlers to the shared storyboard.
            if (_closing) return;
            _closing = true;
            _autoCloseTimer.Stop();

            var anim = (Storyboard)FindResource("FadeOut");
            anim.Completed += (_, _) => Close();
            anim.Begin(Card);
        }
    }
}
