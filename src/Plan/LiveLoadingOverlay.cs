using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalvoFen.Plan;

/// <summary>
/// Lớp phủ lúc khung xem riêng đang dựng: ảnh chụp gần nhất làm nền và thẻ tiến trình
/// (ViewLoadingCard) đè lên vùng WebHost của tab; ẩn dần khi khung sẵn sàng.
/// </summary>
public sealed class LiveLoadingOverlay
{
    private readonly Grid _layer = new() { Visibility = Visibility.Collapsed, Background = Brushes.White };
    private readonly Image _backdrop = new() { Stretch = Stretch.Uniform };
    private readonly ViewLoadingCard _card = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Func<string> _title;

    public LiveLoadingOverlay(Panel webHost, Func<string> title)
    {
        _title = title;
        _layer.Children.Add(_backdrop);
        _layer.Children.Add(_card);
        Panel.SetZIndex(_layer, 50);
        webHost.Children.Add(_layer);
    }

    /// <summary>Lớp phủ đang hiện.</summary>
    public bool Active { get; private set; }

    public void SetBackdrop(ImageSource? src) => _backdrop.Source = src;

    public void Show(string step, double? frac = null)
    {
        Active = true;
        _layer.BeginAnimation(UIElement.OpacityProperty, null);
        _layer.Opacity = 1;
        _layer.Visibility = Visibility.Visible;
        _card.Set(_title(), step, frac);
    }

    public void Step(string step, double? frac)
    {
        if (Active) _card.Set(_title(), step, frac);
    }

    /// <summary>Ẩn lớp phủ: ngay (<paramref name="hideSnapshotNow"/>) hoặc mờ dần để khung mới hiện ra êm.</summary>
    public async Task HideAsync(bool hideSnapshotNow)
    {
        if (!Active) return;
        Active = false;
        if (!hideSnapshotNow)
        {
            _layer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(250)));
            await Task.Delay(260);
            if (Active) return;
        }
        _layer.BeginAnimation(UIElement.OpacityProperty, null);
        _layer.Visibility = Visibility.Collapsed;
    }
}
