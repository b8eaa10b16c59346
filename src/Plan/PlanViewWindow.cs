using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace GalvoFen.Plan;
/// <summary>
/// Một cửa sổ 2D riêng cho MỖI tab mặt bằng (title = tên tab).
/// </summary>
public sealed class PlanViewWindow : Window {
	readonly WebView2 _web = new();
	public PlanViewDef Def { get; }
	static Rect? _lastBounds;
	static bool _lastMax;
	readonly Window? _main;
	public PlanViewWindow(PlanViewDef def) {
		Def = def;
		Title = def.Name + " - Mặt bằng 2D - GalvoFen";
		var wa = SystemParameters.WorkArea;
		// On a 1920-wide work area this gives min(1360, 1880) = 1360. On a 700-wide one the 720
		// floor wins, so the window can be wider than the screen.
		Width = Math.Max(720, Math.Min(1360, wa.Width - 40));
		Height = Math.Max(460, Math.Min(860, wa.Height - 40));
		MinWidth = 720;
		MinHeight = 460;
		ShowInTaskbar = true;
		Background = System.Windows.Media.Brushes.White;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		try { Icon = Application.Current?.MainWindow?.Icon; } catch { /* chủ không có Icon */ }
		Content = _web;
		// Nhớ vị trí & kích thước cửa sổ giữa các lần mở (in-memory, giữ tới khi đóng app)
		if (_lastBounds is Rect b && b.Width > 200 && b.Height > 200) {
			WindowStartupLocation = WindowStartupLocation.Manual;
			Left = b.Left; Top = b.Top; Width = b.Width; Height = b.Height;
		}
		if (_lastMax) WindowState = WindowState.Maximized;
		// RestoreBounds holds the normal-state rectangle even while maximised, so reopening
		// un-maximised never takes the full-screen size. Both statics are shared by every plan
		// window, so the last one closed wins.
		Closing += (_, _) => { _lastMax = WindowState == WindowState.Maximized; _lastBounds = RestoreBounds; };
		// Đóng app → đóng cả cửa sổ con này.
		Closed += (_, _) => {
			try { if (_main != null) _main.Closed -= OnMainClosed; } catch { }
			try { ((System.Windows.Interop.HwndHost)_web).Dispose(); } catch { }
		};
		// The Closed handler above unhooks this, so the main window stops referencing a closed
		// plan window. The check against this skips hooking when the plan window is itself the
		// main window.
		try { _main = Application.Current?.MainWindow; if (_main != null && _main != this) _main.Closed += OnMainClosed; } catch { _main = null; }
	}
	void OnMainClosed(object? sender, EventArgs e) {
	 try { Close(); } catch { }
	}
	public async Task<CoreWebView2> InitAsync(CoreWebView2Environment env, string viewerDir) {
		await _web.EnsureCoreWebView2Async(env);
		var c = _web.CoreWebView2;
		c.SetVirtualHostNameToFolderMapping("myapp.local", viewerDir, CoreWebView2HostResourceAccessKind.Allow);
		try { c.Settings.IsZoomControlEnabled = false; c.Settings.AreBrowserAcceleratorKeysEnabled = false; c.Settings.IsStatusBarEnabled = false; } catch { }
		// window.close() trong trang → đóng cửa sổ 2D.
		c.WindowCloseRequested += (_, _) => Dispatcher.BeginInvoke(() => { try { Close(); } catch { } });
		// Tiêu đề cửa sổ theo tiêu đề trang (bỏ qua khi trang chưa đặt tiêu đề).
		c.DocumentTitleChanged += (_, _) => {
			var tl = c.DocumentTitle;
			// Skips titles beginning with "http", such as a URL shown before the page sets a
			// title.
			if (!string.IsNullOrWhiteSpace(tl) && !tl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Title = tl + " - GalvoFen";
		};
		return c;
	}
	/// <summary>Đưa cửa sổ lên trên: khôi phục nếu đang thu nhỏ, hiện nếu đang ẩn.</summary>
	public void BringUp() {
		// This uses the shared _lastMax from the last closed window, not this window's own earlier
		// state.
		if (WindowState == WindowState.Minimized) WindowState = _lastMax ? WindowState.Maximized : WindowState.Normal;
		if (!IsVisible) Show();
		Activate();
		try { ((UIElement)_web).Focus(); } catch { }
	}
}
