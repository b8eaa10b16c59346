using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>
/// Chỗ giữ khung xem chờ sẵn (pool của LiveViewService): một cửa sổ ẩn ngoài màn hình giữ WebView2
/// sống (cần HWND để khởi tạo và giữ mô hình đã nạp) cho tới khi một tab nhận khung.
/// </summary>
public sealed class LiveSpareTab : ILiveTab
{
    private static int _seq;
    private readonly Grid _host = new();
    private Window? _holder;

    public LiveSpareTab() => LiveKey = "spare:" + Interlocked.Increment(ref _seq);

    public bool IsVisible => false;
    public bool IsClosed { get; private set; }
    public string LiveKey { get; }
    public string LiveTitle => "Khung chờ sẵn";
    public string LiveFirstStep => "Chuẩn bị khung chờ sẵn";

    public void HostLiveViewer(WebView2 v)
    {
        if (v == null || IsClosed) return;
        (v.Parent as Panel)?.Children.Remove(v);
        _host.Children.Add(v);
        v.Width = 800; v.Height = 600;
        _holder ??= new Window
        {
            Content = _host, Width = 820, Height = 620, Left = -20000, Top = -20000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
        };
        if (!_holder.IsVisible) _holder.Show();
    }

    public void ReleaseLiveViewer(WebView2 v)
    {
        if (v == null) return;
        _host.Children.Remove(v);
        v.Width = double.NaN; v.Height = double.NaN;
    }

    public void OnLiveLoading() { }
    public void OnLiveProgress(string step, double? frac) { }
    public void DetachLive() => _host.Children.Clear();
    public void ShowNotice(string text) => PlanViewService.Trace("Khung chờ sẵn: " + text);
    public Task BeginDragSnapshotAsync() => Task.CompletedTask;
    public void EndDragSnapshot() { }

    /// <summary>Rời pool: đóng cửa sổ giữ.</summary>
    public void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        _host.Children.Clear();
        try { _holder?.Close(); } catch { }
        _holder = null;
    }
}
