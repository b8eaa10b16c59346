using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Anim4D
{
    /// <summary>Cửa sổ tiến trình không chặn: bước, chi tiết, thanh %, nút Dừng (CancelRequested).</summary>
    public partial class ProgressWIN : Window
    {
        private bool _closing;

        public ProgressWIN(string title, string header)
        {
            InitializeComponent();
            Title = title;
            TxtHeader.Text = header;
        }

        /// <summary>Bấm Dừng hoặc đóng cửa sổ khi chưa xong.</summary>
        public event EventHandler? CancelRequested;

        public void SetFile(string? file) => TxtFile.Text = file ?? "";
        public void SetStatus(string? text) => TxtStatus.Text = text ?? "";
        public void SetProgress(double percent) => Bar.Value = Math.Clamp(double.IsFinite(percent) ? percent : 0, 0, 100);

        public void SetDetail(string? text, bool error = false)
        {
            TxtDetail.Text = text ?? "";
            TxtDetail.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            TxtDetail.Foreground = error ? Brushes.Firebrick : SystemColors.ControlTextBrush;
        }

        public void MarkCancelling(string text)
        {
            BtnCancel.IsEnabled = false;
            SetStatus(text);
        }

        /// <summary>Hiện không chặn, giữa cửa sổ chủ.</summary>
        public void ShowOver(Window? owner)
        {
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Show();
        }

        public void CloseProgress()
        {
            _closing = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_closing) return;
            // Đóng bằng nút X khi đang chạy = yêu cầu dừng; cửa sổ đóng khi việc dừng xong.
            e.Cancel = true;
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
