/*
 * Drives a WPF material-editing window whose whole layout is rebuilt from a JSON model returned by
 * a page script in a shared CoreWebView2, and sends every user action back to that page through
 * window.bim4d.mat.wpf.act. Data moves in one loop: ActAsync or LoadAsync gets a model, Render
 * stores it in _m and redraws the top bar, the project list, the library grid, the tabs and the
 * right pane, and the page's reply to each action becomes the next model. A 900 ms timer compares
 * the page's signature string to catch changes made elsewhere, and fills in missing thumbnails in
 * between. The _sync flag is set during every redraw so that controls set from the model do not
 * echo their values back as new actions. Dragging a list row or library tile out of the window and
 * onto the WebView becomes a "drop" action carrying coordinates scaled by the WebView zoom.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using GalvoFen.Plan;
using System.IO;
using GalvoFen;
using System.Globalization;
using System.Collections.Generic;

namespace GalvoFen.Views;

/// <summary>
/// Bảng Vật liệu (WPF). Giao diện vẽ bằng WPF từ biểu diễn của trang trong WebView:
/// window.bim4d.mat.wpf.model() lấy biểu diễn, act(op, args) gọi chức năng trên trang.
/// </summary>
public partial class MatWIN : System.Windows.Window
{
    /// <summary>
    /// The one open instance. Open reuses it, and the Closed handler clears it only while it still
    /// points at this window.
    /// </summary>
    static MatWIN? _cur;
    /// <summary>
    /// The WebView core that every script call targets. Open compares it by reference to decide
    /// whether the current window can be reused.
    /// </summary>
    readonly CoreWebView2 _core;
    /// <summary>
    /// Cloned copy of the last model that was rendered. Render sets _hasModel the first time, so
    /// FetchThumbsAsync does not redraw the lists before any model exists.
    /// </summary>
    JsonElement _m;
    bool _hasModel;
    /// <summary>
    /// True while Render or a thumbnail redraw is updating controls. Control handlers check it and
    /// skip sending actions.
    /// </summary>
    bool _sync;
    /// <summary>
    /// _busy covers a full ActAsync round trip and pauses the timer tick. _liveBusy limits slider
    /// drags to one call in flight. _thumbBusy stops overlapping thumbnail requests.
    /// </summary>
    bool _busy, _liveBusy, _thumbBusy;
    /// <summary>
    /// Last page signature seen by TickAsync. Starts empty, so the first non-empty signature always
    /// triggers a reload.
    /// </summary>
    string _sig = "";
    /// <summary>
    /// Bumped on each RenderPane call. A preview request only shows its image if the value has not
    /// changed by the time the reply arrives.
    /// </summary>
    int _pvRev;
    readonly System.Windows.Threading.DispatcherTimer _tick, _find;
    /// <summary>
    /// Thumbnail images keyed by the token ("tk") the page sends with each material, not by id. A
    /// new token means the tile asks for an image again.
    /// </summary>
    readonly Dictionary<string, System.Windows.Media.ImageSource> _thumbs = new();
    /// <summary>
    /// Ids whose thumbnails were missing during the last redraw. ThumbBox adds to it and
    /// FetchThumbsAsync sends the whole set to the page.
    /// </summary>
    readonly HashSet<string> _want = new();
    /// <summary>
    /// Press state for a drag from a list row or tile. _downKind is "p" (project) or "l" (library),
    /// or null when no press is pending. _dragging turns true once the pointer has moved far
    /// enough.
    /// </summary>
    System.Windows.Point _downPt;
    string? _downKind, _downId;
    bool _dragging;
    /// <summary>
    /// Shared palette. MakeBrush freezes each brush, so it is immutable and can be used by any
    /// number of elements built on each redraw.
    /// </summary>
    static readonly System.Windows.Media.Brush SelBrush = MakeBrush(255, 221, 236, 248);
    static readonly System.Windows.Media.Brush HoverBrush = MakeBrush(255, 241, 246, 251);
    static readonly System.Windows.Media.Brush LineBrush = MakeBrush(255, 230, 236, 242);
    static readonly System.Windows.Media.Brush AccentBrush = MakeBrush(255, 15, 72, 126);
    static readonly System.Windows.Media.Brush Accent2Brush = MakeBrush(255, 78, 165, 219);
    static readonly System.Windows.Media.Brush TextBrush = MakeBrush(255, 30, 42, 54);
    static readonly System.Windows.Media.Brush Text2Brush = MakeBrush(255, 91, 107, 124);
    static readonly System.Windows.Media.Brush MutedBrush = MakeBrush(255, 138, 151, 168);
    static readonly System.Windows.Media.Brush WarnBrush = MakeBrush(255, 198, 40, 40);
    static readonly System.Windows.Media.Brush ActiveBrush = MakeBrush(56, 78, 165, 219);

    /// <summary>
    /// Arguments are alpha, red, green, blue. ActiveBrush uses alpha 56 for a light translucent
    /// highlight.
    /// </summary>
    static System.Windows.Media.Brush MakeBrush(byte a, byte r, byte g, byte b)
    {
        var c = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        c.Freeze(); return c;
    }

    MatWIN(CoreWebView2 core)
    {
        InitializeComponent();
        _core = core;
        // Polls the page every 900 ms while the window is loaded. The Closed handler stops it.
        _tick = new() { Interval = TimeSpan.FromMilliseconds(900) };
        _tick.Tick += async (_, _) => await TickAsync();
        // Debounce for the search box. TbFind_TextChanged restarts this timer, so the "q" action
        // goes out 220 ms after the last keystroke, sending only the final text.
        _find = new() { Interval = TimeSpan.FromMilliseconds(220) };
        _find.Tick += async (_, _) => { _find.Stop(); await ActAsync("q", new { v = TbFind.Text }); };
        Loaded += (_, _) => _tick.Start();
        // Stops both timers. Clears the static slot only if it still refers to this window,
        // because Open may already have replaced it.
        Closed += (_, _) => { _tick.Stop(); _find.Stop(); if (ReferenceEquals(_cur, this)) _cur = null; };
        // Borrows the main window's icon. Any failure is ignored and leaves the default icon.
        try { Icon = System.Windows.Application.Current?.MainWindow?.Icon; } catch { }
    }

    /// <summary>
    /// Async void entry point: exceptions are caught and written to the error log, since nothing
    /// awaits this method.
    /// </summary>
    public static async void Open(CoreWebView2? core, bool toggle)
    {
        if (core == null) return;
        try
        {
            // A window tied to a different WebView core is closed and forgotten, and a new one is
            // created below for the given core.
            if (_cur != null && !ReferenceEquals(_cur._core, core)) { var old = _cur; _cur = null; old.Close(); }
            // With toggle set, a second call while the window is showing closes it instead of
            // reloading.
            if (toggle && _cur != null && _cur.IsVisible) { _cur.Close(); return; }
            var w = _cur;
            // Ownership by the main window keeps this window above it. If setting Owner fails, the
            // window still opens, just without an owner.
            if (w == null) { w = new MatWIN(core); try { w.Owner = System.Windows.Application.Current?.MainWindow; } catch { } _cur = w; }
            if (!w.IsVisible) w.Show();
            w.Activate();
            // begin() is started without being awaited so the model request can start at once. Its
            // result is never read.
            _ = PageCall.CallAsync(core, "window.bim4d.mat.wpf.begin()", 180000);
            await w.LoadAsync();
        }
        catch (Exception ex) { try { App.WriteErrorLog("MatWIN.Open", ex); } catch { } }
    }

    /// <summary>
    /// Turns a C# value into a JSON literal for splicing into script text. For example, J("tab")
    /// gives "tab" in quotes, and new { v = "g" } gives {"v":"g"}, so the script becomes act("tab",
    /// {"v":"g"}).
    /// </summary>
    static string J(object? v) => JsonSerializer.Serialize(v);

    async System.Threading.Tasks.Task LoadAsync()
    {
        // Only an object reply is rendered. Null, a string or a non-JSON result leaves the current
        // view as it was.
        var m = await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.model()", 60000);
        if (m is JsonElement e && e.ValueKind == JsonValueKind.Object) Render(e);
    }

    /// <summary>Nhịp 0.9 s: hỏi dấu của trang, đổi là vẽ lại (đang kéo thì chờ); không đổi thì xin thumbnail còn thiếu.</summary>
    async System.Threading.Tasks.Task TickAsync()
    {
        // Skipped while a full action is in flight, because its reply will redraw anyway, and
        // while the window is hidden.
        if (_busy || !IsVisible) return;
        try
        {
            var s = await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.sig()", 8000);
            // Any reply that is not a string counts as an empty signature. An empty signature
            // never triggers a reload.
            var sig = s is JsonElement e && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";
            // While dragging, _sig is left unchanged, so the same new signature still differs on
            // the next tick and the reload happens after the drop.
            if (sig.Length > 0 && sig != _sig && !_dragging) { _sig = sig; await LoadAsync(); }
            else if (_want.Count > 0) await FetchThumbsAsync();
        }
        catch { }
    }

    /// <summary>
    /// Sends one action to the page. With live set, the call is fire-and-forget for slider drags: a
    /// new live call is dropped while one is pending, and its reply is not rendered, so
    /// intermediate values can be skipped. A full call always follows when the drag ends.
    /// </summary>
    async System.Threading.Tasks.Task ActAsync(string op, object? args = null, bool live = false)
    {
        if (live)
        {
            if (_liveBusy) return;
            _liveBusy = true;
            try { await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.act(" + J(op) + ", " + J(args ?? new object()) + ")", 15000); }
            catch { }
            finally { _liveBusy = false; }
            return;
        }
        // Marks the window busy so the polling tick does not reload in the middle of an action.
        _busy = true;
        try
        {
            var r = await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.act(" + J(op) + ", " + J(args ?? new object()) + ")", 180000);
            // Only a reply object with a "pane" property is treated as a model and rendered.
            // Anything else shows a retry message but keeps the old view.
            if (r is JsonElement o && o.ValueKind == JsonValueKind.Object && o.TryGetProperty("pane", out _))
                Render(o);
            else TxtMsg.Text = "Trang không trả lời, thử lại.";
        }
        catch { }
        finally { _busy = false; }
    }

    // ---------------- helpers ----------------

    static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    /// <summary>
    /// B is true only for a JSON true. A missing key, false, a number or a string gives false.
    /// </summary>
    static bool B(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns d when the key is missing or not a number. N then rounds half-to-even, so 2.5 gives
    /// 2 and 3.5 gives 4.
    /// </summary>
    static double D(JsonElement e, string k, double d = 0) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
    static int N(JsonElement e, string k) => (int)Math.Round(D(e, k));

    /// <summary>
    /// Returns an empty sequence for a missing key or non-array, so callers can loop without
    /// checks.
    /// </summary>
    static IEnumerable<JsonElement> A(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Returns a default JsonElement (ValueKind Undefined) when the key is absent. S, B, D and A
    /// treat that as "no value", so chains such as S(O(m, "pane"), "kind") return "".
    /// </summary>
    static JsonElement O(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) ? v : default;

    /// <summary>
    /// Rounds to d decimals, drops trailing zeros, and uses a comma as the decimal mark. F(1.25, 3)
    /// gives "1,25", F(2, 3) gives "2", and F(37.6, 0) rounds to 38 and gives "38".
    /// </summary>
    static string F(double v, int d) => Math.Round(v, d).ToString("0." + new string('#', Math.Max(1, d)), CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Reverse of F: accepts a comma or a point as the decimal mark. "1,25" gives 1.25, while text
    /// that is empty or not a number gives null.
    /// </summary>
    static double? ParseNum(string? s) => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// An empty or null hex uses the grey fallback. Text that ColorConverter cannot parse gives the
    /// stock gray brush.
    /// </summary>
    static System.Windows.Media.Brush ColorBrush(string? hex, string fallback = "#9e9e9e")
    {
        try { var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(string.IsNullOrEmpty(hex) ? fallback : hex)); b.Freeze(); return b; }
        catch { return System.Windows.Media.Brushes.Gray; }
    }

    static System.Windows.Media.ImageSource? FromDataUrl(string? u)
    {
        // Anything not starting with "data:" is rejected before decoding.
        if (string.IsNullOrEmpty(u) || !u.StartsWith("data:", StringComparison.Ordinal)) return null;
        var c = u.IndexOf(',');
        if (c < 0) return null;
        try
        {
            // Everything after the first comma is decoded as base64, whatever the header says.
            // Invalid base64 throws and is caught below as null.
            var bytes = Convert.FromBase64String(u.Substring(c + 1));
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, so the memory stream can be
                // disposed right after. Freeze makes the image immutable.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
            }
            return bi;
        }
        catch { return null; }
    }

    // ---------------- render ----------------

    void Render(JsonElement m)
    {
        // Clone makes _m independent of the JsonDocument behind the reply, so it stays valid after
        // that document is gone.
        _m = m.Clone();
        _hasModel = true;
        // Set before any control changes. Clearing and refilling CbGrp and setting SelectedIndex
        // raise selection events that must not be sent back as actions.
        _sync = true;
        try
        {
            // The search text is only overwritten while the box does not have keyboard focus, so a
            // reply cannot replace what the user is typing.
            if (!TbFind.IsKeyboardFocused && TbFind.Text != S(m, "q")) TbFind.Text = S(m, "q");
            // Index 1 means "all". Any other filter value selects index 0, which
            // CbFilter_SelectionChanged sends as "used".
            CbFilter.SelectedIndex = S(m, "filter") == "all" ? 1 : 0;
            var grp = S(m, "grp");
            CbGrp.Items.Clear();
            CbGrp.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Tất cả nhóm", Tag = "all" });
            foreach (var g in A(m, "groups")) CbGrp.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = S(g, "n"), Tag = S(g, "k") });
            // Reselects the group whose Tag equals the model's "grp". An unknown or empty key
            // falls back to the first "all groups" entry.
            foreach (System.Windows.Controls.ComboBoxItem it in CbGrp.Items)
                if ((string?)it.Tag == grp) { CbGrp.SelectedItem = it; break; }
            if (CbGrp.SelectedItem == null) CbGrp.SelectedIndex = 0;
            var pn = N(m, "pn"); var pt = N(m, "pt");
            // Shows one count when both values match, otherwise "pn/pt". For example, 12 and 40
            // show "12/40".
            TxtPn.Text = pn == pt ? pn.ToString(CultureInfo.InvariantCulture) : pn + "/" + pt;
            TxtLn.Text = N(m, "ln").ToString(CultureInfo.InvariantCulture);
            RenderProj();
            RenderLib();
            RenderTabs();
            RenderPane();
            TxtMsg.Text = S(m, "msg"); TxtMsg.ToolTip = string.IsNullOrEmpty(TxtMsg.Text) ? null : TxtMsg.Text;
            TxtMsg.Foreground = B(m, "warn") ? WarnBrush : Text2Brush;
            BtUndo.Visibility = B(m, "undo") ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var style = S(m, "style");
            BdShaded.Background = style == "shaded" ? ActiveBrush : System.Windows.Media.Brushes.Transparent;
            BdRealistic.Background = style == "realistic" ? ActiveBrush : System.Windows.Media.Brushes.Transparent;
        }
        finally { _sync = false; }
        // Started after the redraw because RenderProj and RenderLib have just filled _want with
        // ids that have no cached image.
        _ = FetchThumbsAsync();
    }

    // ---------------- bảng trái ----------------

    /// <summary>Ô thumbnail: ảnh đã có theo token, chưa có thì ghi id để xin; góc dưới phải là màu Shaded.</summary>
    System.Windows.FrameworkElement ThumbBox(string id, string tk, string color, string shade, double size, bool corner)
    {
        // The grid holds the main tile and, when corner is set, a smaller square at 36% of the
        // size in the bottom-right corner. At size 28 that square is about 10 units wide.
        var g = new System.Windows.Controls.Grid { Width = size, Height = size };
        var b = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(5), ClipToBounds = true,
            Background = ColorBrush(color), BorderBrush = LineBrush, BorderThickness = new System.Windows.Thickness(1)
        };
        // A cache hit shows the image over the colour background. A miss leaves just the colour
        // and queues the id for FetchThumbsAsync. An empty id is never queued.
        if (_thumbs.TryGetValue(tk, out var im)) b.Child = new System.Windows.Controls.Image { Source = im, Stretch = System.Windows.Media.Stretch.UniformToFill };
        else if (!string.IsNullOrEmpty(id)) _want.Add(id);
        g.Children.Add(b);
        if (corner)
            g.Children.Add(new System.Windows.Controls.Border
            {
                Width = size * 0.36, Height = size * 0.36, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Background = ColorBrush(shade), BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(1.5),
                CornerRadius = new System.Windows.CornerRadius(3), ToolTip = "Màu Shaded"
            });
        return g;
    }

    void RenderProj()
    {
        // Rebuilds the project list from scratch on every call, so every row and handler is new
        // each time.
        PnProj.Children.Clear();
        var sel = S(_m, "sel"); var mode = S(_m, "mode");
        var groups = A(_m, "proj").ToList();
        if (groups.Count == 0)
        {
            // With no groups, the message depends on the "names" flag: one text when nothing
            // matches the filter, another while names are still being read.
            PnProj.Children.Add(Note(B(_m, "names") ? "Không có vật liệu nào khớp." : "Đang đọc vật liệu của mô hình...", 8));
            return;
        }
        foreach (var gr in groups)
        {
            var cls = S(gr, "cls"); var shut = B(gr, "shut");
            var head = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(6, 5, 6, 3), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
            var hp = new System.Windows.Controls.DockPanel();
            var cnt = new System.Windows.Controls.TextBlock { Text = N(gr, "c").ToString(CultureInfo.InvariantCulture), Foreground = MutedBrush, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.DockPanel.SetDock(cnt, System.Windows.Controls.Dock.Right);
            hp.Children.Add(cnt);
            hp.Children.Add(new System.Windows.Controls.TextBlock { Text = (shut ? "▸  " : "▾  ") + S(gr, "n"), FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 11.5, Foreground = AccentBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            head.Child = hp;
            // Clicking a group header sends "fold" with the group's class key. The page replies
            // with a model in which that group's "shut" flag has changed.
            head.MouseLeftButtonUp += async (_, _) => await ActAsync("fold", new { v = cls });
            PnProj.Children.Add(head);
            foreach (var mat in A(gr, "items"))
            {
                var id = S(mat, "id");
                // A row is highlighted only when the page is in project mode ("p") and its id is
                // the selected one. In library mode no project row is highlighted.
                var sel2 = mode == "p" && id == sel;
                var row = new System.Windows.Controls.Border
                {
                    Padding = new System.Windows.Thickness(8, 3, 8, 3), Margin = new System.Windows.Thickness(2, 0, 2, 1),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Background = sel2 ? SelBrush : System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand, Tag = "p|" + id
                };
                var g = new System.Windows.Controls.Grid();
                g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                var th = ThumbBox(id, S(mat, "tk"), S(mat, "color"), S(mat, "shade"), 28, true);
                th.Margin = new System.Windows.Thickness(0, 0, 8, 0);
                g.Children.Add(th);
                var name = new System.Windows.Controls.TextBlock { Text = S(mat, "n"), Foreground = TextBrush, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, FontWeight = sel2 ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
                System.Windows.Controls.Grid.SetColumn(name, 1);
                g.Children.Add(name);
                var use = new System.Windows.Controls.TextBlock { Text = S(mat, "c"), Foreground = MutedBrush, FontSize = 10.5, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(6, 0, 0, 0) };
                System.Windows.Controls.Grid.SetColumn(use, 2);
                g.Children.Add(use);
                row.Child = g;
                row.ToolTip = S(mat, "n") + ": kéo thả vào cấu kiện, đường, cổng ở vùng 3D để gán";
                // The selected row gets no hover handlers. Otherwise MouseLeave would reset its
                // background to transparent and lose the selection highlight.
                if (!sel2)
                {
                    row.MouseEnter += (_, _) => row.Background = HoverBrush;
                    row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
                }
                // Preview (tunnelling) press lets the row catch the press before its child
                // elements handle it.
                row.PreviewMouseLeftButtonDown += Item_Down;
                PnProj.Children.Add(row);
            }
        }
    }

    void RenderLib()
    {
        PnLib.Children.Clear();
        // In library mode, the tile whose id equals "lib" gets the selected background and border.
        var cur = S(_m, "lib");
        var mode = S(_m, "mode");
        var groups = A(_m, "libs").ToList();
        if (groups.Count == 0) { PnLib.Children.Add(Note("Không có mục nào khớp.", 6)); return; }
        foreach (var g in groups)
        {
            var gName = S(g, "n");
            // A group with an empty name gets no heading, so its tiles follow the previous group
            // directly.
            if (!string.IsNullOrEmpty(gName))
                PnLib.Children.Add(new System.Windows.Controls.TextBlock { Text = gName, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 11.5, Foreground = AccentBrush, Margin = new System.Windows.Thickness(4, 8, 0, 4) });
            var wrap = new System.Windows.Controls.WrapPanel();
            foreach (var it in A(g, "items"))
            {
                var id = S(it, "id");
                var on = mode == "l" && id == cur;
                var tile = new System.Windows.Controls.Border
                {
                    Width = 76, Padding = new System.Windows.Thickness(4), Margin = new System.Windows.Thickness(2), CornerRadius = new System.Windows.CornerRadius(6),
                    Cursor = System.Windows.Input.Cursors.Hand, Tag = "l|" + id,
                    Background = on ? SelBrush : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = on ? Accent2Brush : System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(1),
                    ToolTip = S(it, "n") + ": bấm đúp để thêm vào dự án, kéo thả vào vùng 3D để gán"
                };
                var sp = new System.Windows.Controls.StackPanel();
                // The tile passes the "shade" colour as its background. With corner off, the
                // second colour argument is not drawn.
                var th = ThumbBox(id, S(it, "tk"), S(it, "shade"), S(it, "shade"), 56, false);
                th.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                sp.Children.Add(th);
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = S(it, "n"), FontSize = 10.5, Foreground = TextBrush, TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center, MaxHeight = 28, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 3, 0, 0) });
                tile.Child = sp;
                if (!on)
                {
                    tile.MouseEnter += (_, _) => tile.Background = HoverBrush;
                    tile.MouseLeave += (_, _) => tile.Background = System.Windows.Media.Brushes.Transparent;
                }
                tile.PreviewMouseLeftButtonDown += Item_Down;
                wrap.Children.Add(tile);
            }
            PnLib.Children.Add(wrap);
        }
    }

    /// <summary>Xin trang ảnh thumbnail cho các id còn thiếu (cả danh sách dự án và thư viện), vẽ lại khi về.</summary>
    async System.Threading.Tasks.Task FetchThumbsAsync()
    {
        // Nothing to do while a request is already running or no id is waiting. Ids added during a
        // running request stay in _want for the next call.
        if (_thumbBusy || _want.Count == 0) return;
        _thumbBusy = true;
        try
        {
            // Copies the set before the await so redraws during the wait can change _want safely.
            var ids = _want.ToList();
            var r = await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.thumbs(" + J(ids) + ")", 20000);
            if (r is not JsonElement o || o.ValueKind != JsonValueKind.Object) return;
            var changed = false;
            // The reply maps each requested id to an object with a data URL "u" and a token "tk".
            // Entries whose image fails to decode stay in _want and are asked for again later.
            foreach (var p in o.EnumerateObject())
            {
                var img = FromDataUrl(S(p.Value, "u"));
                if (img == null) continue;
                // A crude size cap: after 1500 entries the whole cache is dropped and thumbnails
                // are fetched again as tiles are drawn.
                if (_thumbs.Count > 1500) _thumbs.Clear();
                _thumbs[S(p.Value, "tk")] = img;
                _want.Remove(p.Name);
                changed = true;
            }
            // Clearing _want before redrawing is needed because RenderProj and RenderLib re-add
            // every id still lacking an image. A redraw is skipped during a drag so the pressed
            // row is not replaced under the pointer.
            if (changed && _hasModel && !_dragging) { _want.Clear(); _sync = true; try { RenderProj(); RenderLib(); } finally { _sync = false; } }
        }
        catch { }
        finally { _thumbBusy = false; }
    }

    // ---------------- bảng giữa ----------------

    void RenderTabs()
    {
        // In library mode the tab strip shows only a title. Otherwise it shows four tabs whose
        // keys i, g, a and s match the pane kinds that RenderPane switches on.
        PnTabs.Children.Clear();
        if (S(_m, "mode") == "l")
        {
            PnTabs.Children.Add(new System.Windows.Controls.TextBlock { Text = "Thư viện vật liệu", FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12.5, Foreground = TextBrush, Margin = new System.Windows.Thickness(4, 6, 0, 8) });
            return;
        }
        var tab = S(_m, "tab");
        foreach (var (k, label) in new[] { ("i", "Nhận dạng"), ("g", "Đồ hoạ"), ("a", "Hình ảnh (Appearance)"), ("s", "Gán cho đối tượng") })
        {
            var on = k == tab;
            var b = new System.Windows.Controls.Border
            {
                Padding = new System.Windows.Thickness(12, 6, 12, 7), Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = on ? Accent2Brush : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 2.5),
                Child = new System.Windows.Controls.TextBlock { Text = label, FontSize = 12, FontWeight = on ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, Foreground = on ? AccentBrush : Text2Brush }
            };
            // A transparent background, not a null one, makes the whole padded area respond to
            // clicks, not just the text.
            b.Background = System.Windows.Media.Brushes.Transparent;
            var kk = k;
            // Tab clicks go through the page. The new tab only appears when the reply is rendered.
            b.MouseLeftButtonUp += async (_, _) => await ActAsync("tab", new { v = kk });
            PnTabs.Children.Add(b);
        }
    }

    // ---------------- nội dung bảng phải ----------------

    static System.Windows.Controls.TextBlock Sec(string t) => new() { Text = t, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12.5, Foreground = AccentBrush, Margin = new System.Windows.Thickness(0, 14, 0, 6) };
    /// <summary>
    /// The left value indents the note. RenderProj uses 8 and RenderLib uses 6 to line up with
    /// their lists.
    /// </summary>
    static System.Windows.Controls.TextBlock Note(string t, double left = 0) => new() { Text = t, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Foreground = MutedBrush, Margin = new System.Windows.Thickness(left, 4, 0, 4) };

    /// <summary>
    /// A two-column form row with a fixed label column (170 by default) and the control stretched
    /// in the rest. An empty label leaves the first column blank, so continuation rows line up.
    /// </summary>
    static System.Windows.Controls.Grid Row(string label, System.Windows.UIElement el, double lw = 170)
    {
        var g = new System.Windows.Controls.Grid { MinHeight = 32, Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(lw) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        g.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Foreground = Text2Brush, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        System.Windows.Controls.Grid.SetColumn(el, 1);
        g.Children.Add(el);
        return g;
    }

    static System.Windows.Controls.StackPanel H(params System.Windows.UIElement[] els)
    {
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var e in els) sp.Children.Add(e);
        return sp;
    }

    System.Windows.Controls.Button Btn(string t, Func<System.Threading.Tasks.Task> a, string? tip = null, bool enabled = true)
    {
        // Each button has a right margin of 6, so buttons placed side by side by H are spaced out
        // without extra code.
        var b = new System.Windows.Controls.Button { Content = t, Height = 26, Padding = new System.Windows.Thickness(10, 0, 10, 0), Margin = new System.Windows.Thickness(0, 0, 6, 0), ToolTip = tip, IsEnabled = enabled, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // FindResource throws when the key is missing. The catch keeps the default button look.
        try { b.Style = (System.Windows.Style)FindResource("BeltarixButton"); } catch { }
        // Exceptions from the action are swallowed so one failing click does not crash the async
        // void handler.
        b.Click += async (_, _) => { try { await a(); } catch { } };
        return b;
    }

    /// <summary>Combo chọn vật liệu: [{g,items:[{k,n}]}] hoặc phẳng; cur là giá trị đang chọn (token hoặc id).</summary>
    System.Windows.Controls.ComboBox Combo(IEnumerable<JsonElement> groups, string cur, Func<string, System.Threading.Tasks.Task> pick, double width, string? first = null)
    {
        // Each item's Tag holds its value. Group headers are added disabled and without a Tag, so
        // they cannot be picked and the change handler ignores them.
        var cb = new System.Windows.Controls.ComboBox { Width = width, Height = 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxDropDownHeight = 420 };
        try { cb.Style = (System.Windows.Style)FindResource("BeltarixComboBoxPick"); } catch { }
        // The optional first entry is a placeholder with an empty Tag. Choosing it sends an empty
        // value through pick.
        if (first != null) cb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = first, Tag = "" });
        foreach (var gr in groups)
        {
            var g = S(gr, "g");
            if (!string.IsNullOrEmpty(g)) cb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = g, IsEnabled = false, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = AccentBrush });
            foreach (var it in A(gr, "items")) cb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = S(it, "n"), Tag = S(it, "k"), Padding = new System.Windows.Thickness(string.IsNullOrEmpty(g) ? 6 : 16, 3, 6, 3) });
        }
        // Selects the first item whose Tag equals cur. When cur is empty and there is a
        // placeholder, only the placeholder can match, so an item whose own key is empty is not
        // selected.
        foreach (System.Windows.Controls.ComboBoxItem it in cb.Items)
            if ((it.Tag as string) is string tk && tk == cur)
            {
                if (first == null || cur.Length > 0 || (it.Content as string) == first) { cb.SelectedItem = it; break; }
            }
        // The handler is attached after the initial selection, so building the combo never calls
        // pick. Later changes during a redraw are blocked by _sync.
        cb.SelectionChanged += async (_, _) =>
        {
            if (_sync || cb.SelectedItem is not System.Windows.Controls.ComboBoxItem si || si.Tag is not string t) return;
            await pick(t);
        };
        return cb;
    }

    /// <summary>
    /// Wraps (key, name) pairs as a single unnamed group, in the same JSON shape that Combo reads
    /// from the model.
    /// </summary>
    static IEnumerable<JsonElement> Flat(IEnumerable<(string k, string n)> items)
    {
        var obj = new { g = "", @items = items.Select(x => new { @k = x.k, @n = x.n }).ToArray() };
        // tạo JsonElement từ dựng động: serialize rồi parse lại
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new[] { obj }));
        // Clone copies the elements out of the document before the using block disposes it.
        // Without it, the returned elements would point at released memory.
        return doc.RootElement.Clone().EnumerateArray().ToList();
    }

    System.Windows.Controls.Button ColorBtn(string hex, Func<string, System.Threading.Tasks.Task> pick, string tip)
    {
        // The tooltip shows the hex value that was passed in. Clicking opens a colour dialog
        // starting at that colour, with unparsable text starting at gray.
        var b = new System.Windows.Controls.Button { Width = 46, Height = 24, Margin = new System.Windows.Thickness(0, 0, 8, 0), ToolTip = tip + " (" + hex + ")", Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        b.Template = MakeSwatchTemplate();
        b.Background = ColorBrush(hex);
        b.Click += async (_, _) =>
        {
            System.Windows.Media.Color startColor;
            try { startColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch { startColor = System.Windows.Media.Colors.Gray; }
            var dlg = new AdvancedColorDialog(startColor) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Sends lowercase "#rrggbb" and drops the alpha channel. Red 15, green 72, blue 126
            // becomes "#0f487e".
            var c = dlg.SelectedColor; await pick("#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"));
        };
        return b;
    }

    /// <summary>
    /// One template built on first use and shared by every swatch button. It binds the border's
    /// background to the button's own Background, so each button shows its own colour.
    /// </summary>
    static System.Windows.Controls.ControlTemplate? _swT;
    static System.Windows.Controls.ControlTemplate MakeSwatchTemplate()
    {
        if (_swT != null) return _swT;
        var bd = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(4));
        bd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
        bd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, MakeBrush(255, 184, 196, 208));
        bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        _swT = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = bd };
        return _swT;
    }

    System.Windows.Controls.CheckBox Check(string t, bool v, Func<bool, System.Threading.Tasks.Task> set, string? tip = null, bool enabled = true)
    {
        // Follows the Click event, so setting IsChecked in code never sends a value. The _sync
        // check covers any click during a redraw.
        var c = new System.Windows.Controls.CheckBox { Content = t, IsChecked = v, ToolTip = tip, IsEnabled = enabled, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        try { c.Style = (System.Windows.Style)FindResource("BeltarixCheckBox"); } catch { }
        c.Click += async (_, _) => { if (!_sync) await set(c.IsChecked == true); };
        return c;
    }

    /// <summary>Ô số: Enter hoặc mất tiêu điểm là đẩy.</summary>
    System.Windows.Controls.TextBox NumBox(string text, double width, Func<string, System.Threading.Tasks.Task> commit)
    {
        var t = new System.Windows.Controls.TextBox { Text = text, Width = width, Height = 24, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        try { t.Style = (System.Windows.Style)FindResource("BeltarixTextBoxBase"); t.Height = 24; t.Width = width; } catch { }
        // last holds the last committed text. Pressing Enter commits and updates it, so the
        // LostKeyboardFocus that often follows sends nothing a second time.
        var last = text;
        async System.Threading.Tasks.Task done() { if (t.Text == last) return; last = t.Text; await commit(t.Text); }
        t.LostKeyboardFocus += async (_, _) => await done();
        t.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await done(); } };
        return t;
    }

    /// <summary>Thanh trượt + số: kéo là đẩy nhẹ (live), nhả hoặc đổi không kéo là đẩy thật.</summary>
    System.Windows.FrameworkElement SliderRow(double v, double min, double max, double step, int digits, Func<double, bool, System.Threading.Tasks.Task> push, string? tip = null, string suffix = "")
    {
        var grid = new System.Windows.Controls.Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = tip, MaxWidth = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 360 };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(58) });
        // Snapping to ticks of size step makes every value pushed a multiple of step from min. For
        // example, transparency moves in whole percent steps from 0 to 100.
        var sl = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 10, TickFrequency = step, IsSnapToTickEnabled = true, Value = v, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        try { sl.Style = (System.Windows.Style)FindResource("SliderStyle"); } catch { }
        var tv = new System.Windows.Controls.TextBlock { Text = F(v, digits) + suffix, Foreground = TextBrush, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        System.Windows.Controls.Grid.SetColumn(tv, 1);
        grid.Children.Add(sl);
        grid.Children.Add(tv);
        // Local per-slider flag set by the thumb's drag events. ValueChanged uses it to mark
        // pushes during a drag as live.
        var dragging = false;
        sl.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => dragging = true));
        // When the drag ends, the final value is always pushed as a full (non-live) action, even
        // if it equals the last live value.
        sl.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(async (_, _) => { dragging = false; await push(sl.Value, false); }));
        sl.ValueChanged += async (_, e) =>
        {
            // The value text updates on every change, including ones made during a redraw, before
            // the _sync check.
            tv.Text = F(e.NewValue, digits) + suffix;
            if (_sync) return;
            // A click on the track or a key press changes the value with dragging false, so it is
            // sent at once as a full action.
            await push(e.NewValue, dragging);
        };
        return grid;
    }

    System.Windows.FrameworkElement Swatch(JsonElement sw)
    {
        // The swatch shows the data-URL image "u" when it decodes. Otherwise it shows the text
        // "t".
        var img = FromDataUrl(S(sw, "u"));
        if (img != null)
        {
            var b = new System.Windows.Controls.Border { Width = 56, Height = 24, BorderBrush = LineBrush, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(3), Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            b.Child = new System.Windows.Controls.Image { Source = img, Stretch = System.Windows.Media.Stretch.Fill };
            b.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            return b;
        }
        return new System.Windows.Controls.TextBlock { Text = S(sw, "t"), Foreground = MutedBrush, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
    }

    static System.Windows.FrameworkElement ImgBox(string dataUrl, double size)
    {
        // A fixed-size framed box. When the data URL is empty or cannot be decoded, it stays an
        // empty light-grey square.
        var b = new System.Windows.Controls.Border { Width = size, Height = size, CornerRadius = new System.Windows.CornerRadius(4), BorderBrush = LineBrush, BorderThickness = new System.Windows.Thickness(1), Background = MakeBrush(255, 243, 246, 250), Margin = new System.Windows.Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, ClipToBounds = true };
        var img = FromDataUrl(dataUrl);
        if (img != null) b.Child = new System.Windows.Controls.Image { Source = img, Stretch = System.Windows.Media.Stretch.UniformToFill };
        return b;
    }

    void RenderPane()
    {
        PnPane.Children.Clear();
        // A missing pane gives an undefined element, so kind is "" and the default branch shows an
        // empty note.
        var pane = O(_m, "pane");
        var kind = S(pane, "kind");
        // Incremented before the new pane starts its own preview request, so replies to any
        // earlier request are thrown away.
        _pvRev++;
        switch (kind)
        {
            case "i": PaneIdentity(pane); break;
            case "g": PaneGraphics(pane); break;
            case "a": PaneAppearance(pane); break;
            case "s": PaneAssign(pane); break;
            case "lib": PaneLib(pane); break;
            default: PnPane.Children.Add(Note(S(pane, "note"))); break;
        }
    }

    void PaneIdentity(JsonElement p)
    {
        var name = new System.Windows.Controls.TextBox { Text = S(p, "name"), Height = 26, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        try { name.Style = (System.Windows.Style)FindResource("BeltarixTextBoxBase"); name.Height = 26; } catch { }
        var n0 = name.Text;
        // Blank or whitespace-only names are never sent, and neither is unchanged text. n0 keeps
        // the last sent name so focus loss after Enter does not send it twice.
        async System.Threading.Tasks.Task doneN() { if (name.Text.Trim().Length == 0 || name.Text == n0) return; n0 = name.Text; await ActAsync("name", new { v = name.Text }); }
        name.LostKeyboardFocus += async (_, _) => await doneN();
        name.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await doneN(); } };
        PnPane.Children.Add(Row("Tên", name));
        var classes = A(p, "classes").Select(x => (S(x, "k"), S(x, "n"))).ToList();
        // The class list is turned into a flat combo. Picking a class sends "cls" with its key.
        PnPane.Children.Add(Row("Nhóm", Combo(Flat(classes), S(p, "cls"), async v => await ActAsync("cls", new { v = v }), 260)));
        var desc = new System.Windows.Controls.TextBox { Text = S(p, "desc"), Height = 52, TextWrapping = System.Windows.TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        try { desc.Style = (System.Windows.Style)FindResource("BeltarixTextBoxBase"); desc.Height = 52; desc.TextWrapping = System.Windows.TextWrapping.Wrap; desc.AcceptsReturn = true; } catch { }
        var d0 = desc.Text;
        // Only sent on focus loss, since AcceptsReturn makes Enter insert a new line instead of
        // committing.
        async System.Threading.Tasks.Task doneD() { if (desc.Text == d0) return; d0 = desc.Text; await ActAsync("desc", new { v = desc.Text }); }
        desc.LostKeyboardFocus += async (_, _) => await doneD();
        PnPane.Children.Add(Row("Mô tả", desc));
        if (S(p, "src").Length > 0) PnPane.Children.Add(Row("Nguồn", new System.Windows.Controls.TextBlock { Text = S(p, "src"), Foreground = Text2Brush, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap }));

        PnPane.Children.Add(Sec("Vật liệu IFC dùng vật liệu này"));
        var ifc = A(p, "ifc").ToList();
        // The empty note and the empty list are both added when there are no IFC materials. The
        // list panel is simply left empty.
        if (ifc.Count == 0) PnPane.Children.Add(Note("Chưa có vật liệu IFC nào."));
        var ifcList = new System.Windows.Controls.StackPanel();
        foreach (var it in ifc)
        {
            var r = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1), MaxWidth = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 520 };
            var cnt = new System.Windows.Controls.TextBlock { Text = N(it, "c") + " cấu kiện", Foreground = MutedBrush, FontSize = 11 };
            System.Windows.Controls.DockPanel.SetDock(cnt, System.Windows.Controls.Dock.Right);
            r.Children.Add(cnt);
            r.Children.Add(new System.Windows.Controls.TextBlock { Text = S(it, "n"), Foreground = TextBrush, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            ifcList.Children.Add(r);
        }
        PnPane.Children.Add(ifcList);
        var others = A(p, "others").Select(x => (S(x, "k"), S(x, "n"))).ToList();
        if (others.Count > 0)
        {
            // Offered only when there are other IFC materials. The placeholder's empty value is
            // sent as "addIfc" with an empty k if the user picks it.
            var add = Combo(Flat(others), "", async v => await ActAsync("addIfc", new { k = v }), 420, "Gán thêm vật liệu IFC vào vật liệu này...");
            add.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            PnPane.Children.Add(add);
        }
        PnPane.Children.Add(Note("Mỗi vật liệu IFC dùng 1 vật liệu của dự án. Cấu kiện nhiều lớp: 3D lấy lớp ngoài cùng (lớp hoàn thiện), mặt cắt 2D theo từng vật liệu như cũ (lớp dày nhất). Cấu kiện không có vật liệu IFC thì lấy theo thuộc tính (Structural Material, Material)."));

        PnPane.Children.Add(Sec("Gán riêng cho cấu kiện"));
        var elN = N(p, "el"); var siteN = N(p, "site");
        // Builds one sentence from two counts. For example, 3 elements and 0 site parts give only
        // the element sentence, and the site sentence is added only when its count is above zero.
        var info = (elN > 0 ? elN + " cấu kiện đang gán riêng vật liệu này." : "Chưa cấu kiện nào gán riêng vật liệu này.")
            + (siteN > 0 ? " " + siteN + " phần đối tượng hiện trường (đường, cổng...) đang dùng vật liệu này." : "");
        PnPane.Children.Add(new System.Windows.Controls.TextBlock { Text = info, Foreground = Text2Brush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6) });
        var bs = H(Btn("Gán cho cấu kiện đang chọn", async () => await ActAsync("asg"), "Gán vật liệu này cho các cấu kiện đang chọn ở vùng 3D"),
                   Btn("Bỏ gán riêng của cấu kiện đang chọn", async () => await ActAsync("unsel"), "Cấu kiện đang chọn về vật liệu theo IFC"));
        // The remove-all button is only added when some elements have their own assignment, and
        // its label shows their count.
        if (elN > 0) bs.Children.Add(Btn("Bỏ gán riêng (" + elN + ")", async () => await ActAsync("unAll"), "Các cấu kiện này về vật liệu theo IFC"));
        PnPane.Children.Add(bs);
        PnPane.Children.Add(Note("Hoặc kéo vật liệu thả vào cấu kiện trong vùng 3D. Đường, cổng, thiết bị, hàng rào: kéo thả, hoặc tab Gán cho đối tượng."));

        PnPane.Children.Add(Sec("Thư viện của máy"));
        PnPane.Children.Add(H(Btn("Lưu vào thư viện của máy", async () => await ActAsync("toUser"), "Lưu vật liệu này (cả ảnh) vào thư viện của máy để dùng cho dự án khác")));
    }

    void PaneGraphics(JsonElement p)
    {
        PnPane.Children.Add(Sec("Tô màu (Shading)"));
        var shade = ColorBtn(S(p, "shade"), async v => await ActAsync("shade", new { v = v }), "Màu Shaded");
        var auto = Check("Dùng màu của Hình ảnh", B(p, "useApp"), async v => await ActAsync("useApp", new { v = v }));
        var bb = H(shade, auto);
        // The IFC colour button is only offered when the pane carries a non-empty "ifc" colour.
        // The same value appears in its tooltip.
        if (S(p, "ifc").Length > 0) bb.Children.Add(Btn("Về màu IFC", () => ActAsync("ifcColor"), "Về màu IFC của mô hình (" + S(p, "ifc") + ")"));
        PnPane.Children.Add(Row("Màu Shaded", bb));
        // Transparency runs 0 to 100 in steps of 1 with no decimals and a "%" suffix. Drag values
        // go out as live actions and the release as a full one.
        PnPane.Children.Add(Row("Độ trong suốt", SliderRow(D(p, "tr"), 0, 100, 1, 0, async (v, live) => await ActAsync("tr", new { v = v, live = live }, live), null, "%")));

        PnPane.Children.Add(Sec("Mẫu bề mặt (Surface Pattern)"));
        var sfg = O(p, "sfg");
        // Surface and cut patterns share the "pat" and "patC" actions and differ only in grp,
        // "sfg" or "cfg".
        var npat = Combo(A(p, "patsS"), S(sfg, "pat"), async v => await ActAsync("pat", new { grp = "sfg", v = v }), 230);
        var nclr = ColorBtn(S(sfg, "c"), async v => await ActAsync("patC", new { grp = "sfg", v = v }), "Màu nét mẫu");
        PnPane.Children.Add(Row("Nền trước", H(npat, nclr, Swatch(O(sfg, "sw")))));
        PnPane.Children.Add(Note("Mẫu bề mặt dạng Model (gạch lát 600 x 600, ốp gạch, xây gạch...) hiện trên mặt cấu kiện ở 3D, cả Shaded và Realistic, đúng kích thước thật."));

        PnPane.Children.Add(Sec("Mẫu mặt cắt (Cut Pattern)"));
        var cfg = O(p, "cfg");
        var cpat = Combo(A(p, "patsC"), S(cfg, "pat"), async v => await ActAsync("pat", new { grp = "cfg", v = v }), 230);
        var cclr = ColorBtn(S(cfg, "c"), async v => await ActAsync("patC", new { grp = "cfg", v = v }), "Màu nét mẫu");
        PnPane.Children.Add(Row("Nền trước", H(cpat, cclr, Swatch(O(cfg, "sw")))));
        PnPane.Children.Add(Note("Mặt bằng, mặt cắt, callout, tờ bản vẽ và PDF tô phần bị cắt của cấu kiện theo mẫu này. Theo nhận dạng tên: theo ký hiệu vật liệu TCVN 7:1993 như trước."));
        PnPane.Children.Add(H(Btn("Thư viện mẫu hatch...", () => ActAsync("pats"), "Mở thư viện mẫu hatch (trong vùng 3D)")));
    }

    void PaneAppearance(JsonElement p)
    {
        // xem trước + tải từ thư viện, cạnh phải thông số
        var top = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // The preview image is filled in later by LoadPreviewAsync, and only if the pane has not
        // been redrawn by then.
        var pvImg = new System.Windows.Controls.Image { Width = 170, Height = 170, Stretch = System.Windows.Media.Stretch.Uniform };
        top.Children.Add(new System.Windows.Controls.Border { Width = 176, Height = 176, CornerRadius = new System.Windows.CornerRadius(8), Background = MakeBrush(255, 238, 242, 246), Margin = new System.Windows.Thickness(0, 0, 14, 0), Child = pvImg });
        var col = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Top };
        col.Children.Add(Note("Xem trước (quả cầu, hộp) theo Hình ảnh. Vùng 3D dùng Hình ảnh khi chọn chế độ Realistic."));
        var libs = Combo(A(p, "libOpts"), "", async id => await ActAsync("fromLib", new { id = id }), 330, "Lấy hình ảnh từ thư viện...");
        libs.Margin = new System.Windows.Thickness(0, 4, 0, 6);
        col.Children.Add(libs);
        col.Children.Add(H(Btn("Lấy mặc định theo nhóm \"" + S(p, "clsName") + "\"", () => ActAsync("preset"), "Đặt lại Hình ảnh theo nhóm vật liệu (ảnh dựng sẵn, độ nhám, kim loại)")));
        System.Windows.Controls.Grid.SetColumn(col, 1);
        top.Children.Add(col);
        PnPane.Children.Add(top);
        // Passes the current revision. If another redraw bumps _pvRev before the reply arrives,
        // this image is never set.
        _ = LoadPreviewAsync(pvImg, _pvRev);

        PnPane.Children.Add(Sec("Màu, ảnh màu (Base Color)"));
        PnPane.Children.Add(Row("Màu", H(
            ColorBtn(S(p, "color"), async v => await ActAsync("ac", new { v = v }), "Màu"),
            new System.Windows.Controls.TextBlock { Text = "Có ảnh thì màu nhân với ảnh (trắng: giữ nguyên ảnh).", Foreground = MutedBrush, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center })));
        // Shows the loaded colour map when "hasMap" is set, otherwise the image of the chosen
        // built-in texture ("procU").
        var imgBlock = H(ImgBox(B(p, "hasMap") ? S(p, "map") : S(p, "procU"), 40),
            Btn("Chọn ảnh...", () => PickImageAsync("map")));
        if (B(p, "hasMap")) imgBlock.Children.Add(Btn("Bỏ ảnh", () => ActAsync("clr", new { k = "map" })));
        imgBlock.Children.Add(Combo(A(p, "procGroups"), S(p, "proc"), async v => await ActAsync("proc", new { v = v }), 200, "Không có ảnh dựng sẵn"));
        PnPane.Children.Add(Row("Ảnh màu", imgBlock));
        // Non-numeric entries in "size" count as 1, and a missing or short array defaults each
        // side to 1, so the boxes show 1 x 1.
        var uv = A(p, "size").Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 1.0).ToArray();
        var uw = uv.Length > 0 ? uv[0] : 1; var uh = uv.Length > 1 ? uv[1] : 1;
        // A value that is empty, not a number, or not above 0.005 is not sent. Instead, the model
        // is reloaded so the box shows the stored size again.
        async System.Threading.Tasks.Task setSz(int i, double? v) { if (v == null || !(v > 0.005)) { await LoadAsync(); return; } await ActAsync("size", new { i = i, v = v }); }
        PnPane.Children.Add(Row("Cỡ ảnh trên mô hình", H(
            NumBox(F(uw, 3), 64, async v => await setSz(0, ParseNum(v))),
            new System.Windows.Controls.TextBlock { Text = "x", Margin = new System.Windows.Thickness(2, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center },
            NumBox(F(uh, 3), 64, async v => await setSz(1, ParseNum(v))),
            new System.Windows.Controls.TextBlock { Text = "m    Xoay", Margin = new System.Windows.Thickness(2, 0, 6, 0), Foreground = Text2Brush, VerticalAlignment = System.Windows.VerticalAlignment.Center },
            NumBox(F(D(p, "rot"), 1), 52, async v => { var nn = ParseNum(v); if (nn == null) await LoadAsync(); else await ActAsync("rot", new { v = nn }); }),
            new System.Windows.Controls.TextBlock { Text = "độ", Margin = new System.Windows.Thickness(2, 0, 0, 0), Foreground = Text2Brush, VerticalAlignment = System.Windows.VerticalAlignment.Center })));
        // Slider properties share the "sl" action and are told apart by path. Colour variation
        // runs 0 to 0.4 in steps of 0.01.
        PnPane.Children.Add(Row("Biến thiên màu", SliderRow(D(p, "vari"), 0, 0.4, 0.01, 2, async (v, live) => await ActAsync("sl", new { path = "vari", v = v, live = live }, live),
            "Màu đổi nhẹ theo vùng rộng vài mét để mảng lớn (sàn, tường, mặt đường) không lộ ảnh lặp lại")));

        PnPane.Children.Add(Sec("Normal (Bump)"));
        var nBlock = H(ImgBox(S(p, "normal"), 40), Btn("Chọn ảnh...", () => PickImageAsync("normal")));
        if (B(p, "hasNormal")) nBlock.Children.Add(Btn("Bỏ ảnh", () => ActAsync("clr", new { k = "normal" })));
        // "Generate from colour map" is enabled only when a colour map exists.
        nBlock.Children.Add(Check("Tạo từ ảnh màu", B(p, "nAuto"), async v => await ActAsync("nAuto", new { v = v }), "Không có ảnh normal: tạo độ gồ ghề từ độ sáng của ảnh màu", B(p, "hasMap")));
        nBlock.Children.Add(Check("Đảo trục Y (DirectX)", B(p, "nFlip"), async v => await ActAsync("nFlip", new { v = v }), "Ảnh normal kiểu DirectX (Unreal Engine, 3ds Max): đảo kênh xanh lá"));
        PnPane.Children.Add(Row("Ảnh normal", nBlock));
        PnPane.Children.Add(Row("Độ gồ ghề", SliderRow(D(p, "nStr"), 0, 3, 0.05, 2, async (v, live) => await ActAsync("sl", new { path = "nStr", v = v, live = live }, live), "Độ mạnh của normal")));

        PnPane.Children.Add(Sec("Bề mặt (PBR)"));
        PnPane.Children.Add(Row("Độ nhám (Roughness)", SliderRow(D(p, "rough"), 0, 1, 0.01, 2, async (v, live) => await ActAsync("sl", new { path = "rough", v = v, live = live }, live), "0: bóng như gương, 1: nhám hoàn toàn")));
        PnPane.Children.Add(Row("", MapRow(p, "roughMap", "hasRough", "Ảnh độ nhám...")));
        PnPane.Children.Add(Row("Kim loại (Metallic)", SliderRow(D(p, "metal"), 0, 1, 0.01, 2, async (v, live) => await ActAsync("sl", new { path = "metal", v = v, live = live }, live), "0: phi kim, 1: kim loại")));
        PnPane.Children.Add(Row("", MapRow(p, "metalMap", "hasMetal", "Ảnh kim loại...")));
        PnPane.Children.Add(Row("Che sáng (AO)", MapRow(p, "ao", "hasAo", "Ảnh AO...")));
        PnPane.Children.Add(Row("", SliderRow(D(p, "aoStr"), 0, 1, 0.05, 2, async (v, live) => await ActAsync("sl", new { path = "aoStr", v = v, live = live }, live), "Độ mạnh của ảnh AO")));
        PnPane.Children.Add(Row("Ảnh gộp ARM, ORM", MapRow(p, "arm", "hasArm", "Chọn ảnh...")));
        PnPane.Children.Add(Row("Độ đục (Opacity)", SliderRow(D(p, "opacity"), 0, 1, 0.01, 2, async (v, live) => await ActAsync("sl", new { path = "opacity", v = v, live = live }, live), "1: đục, nhỏ hơn: trong (kính)")));
        // Emission strength uses one decimal and runs 0 to 10 in steps of 0.1. Emission colour is
        // a separate "emisC" action.
        PnPane.Children.Add(Row("Phát sáng (Emission)", H(ColorBtn(S(p, "emis"), async v => await ActAsync("emisC", new { v = v }), "Màu phát sáng"),
            SliderRow(D(p, "emisStr"), 0, 10, 0.1, 1, async (v, live) => await ActAsync("sl", new { path = "emisStr", v = v, live = live }, live), "Cường độ phát sáng"))));
        PnPane.Children.Add(Note("Mô hình IFC không có toạ độ ảnh (UV): ảnh được chiếu theo 3 phương, lặp theo cỡ ảnh trên mô hình (như Box mapping của Revit, Triplanar của Unreal, Blender). Ảnh chọn từ máy thu về tối đa 1024 điểm ảnh, lưu trong file dự án. Ảnh dựng sẵn có sẵn độ nhám (ron, mạch nhám hơn mặt viên) và che sáng theo độ sâu."));
    }

    System.Windows.Controls.StackPanel MapRow(JsonElement p, string k, string has, string pickText)
    {
        // Shared layout for texture slots: a small preview, a pick button that sends the slot key
        // k to PickImageAsync, and a remove button only when the has flag is true.
        var sp = H(ImgBox(S(p, k), 34), Btn(pickText, () => PickImageAsync(k)));
        if (B(p, has)) sp.Children.Add(Btn("Bỏ", () => ActAsync("clr", new { k = k })));
        return sp;
    }

    /// <summary>Xem trước (quả cầu, hộp): lấy ảnh data: từ trang về; bảng phải đã vẽ lại thì bỏ.</summary>
    async System.Threading.Tasks.Task LoadPreviewAsync(System.Windows.Controls.Image target, int rev)
    {
        // Any failure, or a reply that is not a string or not a decodable data URL, leaves the
        // preview box empty.
        try
        {
            var r = await PageCall.CallAsync(_core, "window.bim4d.mat.wpf.preview()", 30000);
            // Checked right after the await, before touching target, because the Image may already
            // have been dropped from the pane.
            if (rev != _pvRev) return;
            var u = r is JsonElement o && o.ValueKind == JsonValueKind.String ? (o.GetString() ?? "") : "";
            var img = FromDataUrl(u);
            if (img != null) target.Source = img;
        }
        catch { }
    }

    void PaneAssign(JsonElement p)
    {
        var mname = S(p, "mname");
        var selN = N(p, "selN");
        PnPane.Children.Add(Sec("Cấu kiện IFC đang chọn"));
        PnPane.Children.Add(new System.Windows.Controls.TextBlock { Text = selN > 0 ? selN + " cấu kiện đang chọn ở vùng 3D." : "Chưa chọn cấu kiện IFC nào.", Foreground = Text2Brush, Margin = new System.Windows.Thickness(0, 0, 0, 6) });
        // Both buttons are disabled when no IFC element is selected, so "asg" and "unsel" are only
        // sent with a selection.
        PnPane.Children.Add(H(Btn("Gán \"" + mname + "\"", () => ActAsync("asg"), null, selN > 0), Btn("Bỏ gán riêng", () => ActAsync("unsel"), null, selN > 0)));

        PnPane.Children.Add(Sec("Đối tượng hiện trường đang chọn (đường, cổng, thiết bị, hàng rào)"));
        var site = O(p, "site");
        var projOpts = A(p, "projOpts").ToList();
        // The site section appears only when "site" is a JSON object. Any other value shows the
        // hint instead.
        if (site.ValueKind == JsonValueKind.Object)
        {
            var bar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            var sb = H(Btn("Gán \"" + mname + "\" cho cả đối tượng", () => ActAsync("sall")), Btn("Bỏ gán cả đối tượng", () => ActAsync("sclr")));
            System.Windows.Controls.DockPanel.SetDock(sb, System.Windows.Controls.Dock.Right);
            bar.Children.Add(sb);
            bar.Children.Add(new System.Windows.Controls.TextBlock { Text = S(site, "name"), FontWeight = System.Windows.FontWeights.SemiBold, Foreground = TextBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            PnPane.Children.Add(bar);
            // One row per part. The combo sends "part" with the chosen project material id, and
            // the button sends "pone" to assign the currently selected material.
            foreach (var pt in A(site, "parts"))
            {
                var part = S(pt, "part");
                PnPane.Children.Add(Row(S(pt, "n"), H(
                    Combo(projOpts, S(pt, "cur"), async id => await ActAsync("part", new { part = part, id = id }), 260, "Theo đối tượng (không gán)"),
                    Btn("Gán", () => ActAsync("pone", new { part = part }), "Gán \"" + mname + "\" (vật liệu đang chọn ở danh sách) cho phần này")), 190));
            }
            var mul = N(site, "multi");
            // The multi-count sentence is shown only when more than one item is selected.
            PnPane.Children.Add(Note((mul > 1 ? "Gán cho cả " + mul + " thiết bị đang chọn. " : "")
                + "Gán theo phần: mỗi phần (mặt đường, vỉa hè, trụ cổng, tôn cánh...) 1 vật liệu; gán cả đối tượng thì mọi phần cùng 1 vật liệu. Lưu theo dự án, Shaded theo màu Shaded, Realistic theo Hình ảnh."));
        }
        else PnPane.Children.Add(Note("Chưa chọn đối tượng hiện trường nào. Thiết bị, cổng, đường, hàng rào: bấm chọn ở vùng 3D. Hoặc kéo vật liệu thả thẳng vào đúng phần cần gán (mặt đường, vỉa hè, trụ cổng...)."));

        // địa hình
        var terr = A(p, "terr").ToList();
        // The terrain section is omitted entirely when "terr" is empty or missing. Its rows mirror
        // the site parts but use the "tpart" and "tone" actions.
        if (terr.Count > 0)
        {
            PnPane.Children.Add(Sec("Địa hình"));
            foreach (var tp in terr)
            {
                var part = S(tp, "part");
                PnPane.Children.Add(Row(S(tp, "n"), H(
                    Combo(projOpts, S(tp, "cur"), async id => await ActAsync("tpart", new { part = part, id = id }), 260, "Theo địa hình (không gán)"),
                    Btn("Gán", () => ActAsync("tone", new { part = part }), "Gán \"" + mname + "\" cho phần này")), 190));
            }
            PnPane.Children.Add(Note("Mặt đào, vách lớp đất giữ màu từng lớp đất (đổi ở cửa sổ Địa hình): vật liệu gán chỉ cho hoa văn, độ nhám khi Realistic. Realistic chưa gán thì dùng thư viện (mặt đất Cỏ, đất đắp, cừ Larsen Thép gỉ, tường vây Bê tông...); Shaded giữ màu cũ."));
        }

        PnPane.Children.Add(Sec("Vật liệu mặc định của đường khi Realistic"));
        PnPane.Children.Add(Note("Đường chưa gán vật liệu thì khi Realistic tự dùng vật liệu thư viện: bê tông nhựa (mặt đường hiện hữu), gạch vỉ hè terrazzo xám (vỉa hè), bó vỉa bê tông, bê tông mặt đường (đường bê tông), đá dăm (đường đá), đất (đường đất), cỏ (bồn cây dải phân cách). Shaded giữ màu cũ của đường."));
    }

    void PaneLib(JsonElement p)
    {
        var top = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var pvImg = new System.Windows.Controls.Image { Width = 170, Height = 170, Stretch = System.Windows.Media.Stretch.Uniform };
        top.Children.Add(new System.Windows.Controls.Border { Width = 176, Height = 176, CornerRadius = new System.Windows.CornerRadius(8), Background = MakeBrush(255, 238, 242, 246), Margin = new System.Windows.Thickness(0, 0, 14, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = pvImg });
        var col = new System.Windows.Controls.StackPanel();
        col.Children.Add(new System.Windows.Controls.TextBlock { Text = S(p, "name"), FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = TextBrush, TextWrapping = System.Windows.TextWrapping.Wrap });
        col.Children.Add(new System.Windows.Controls.TextBlock { Text = S(p, "src"), FontSize = 11, Foreground = MutedBrush, Margin = new System.Windows.Thickness(0, 2, 0, 6) });
        foreach (var row in A(p, "kv"))
        {
            // Each "kv" entry must be an array of strings. Entries with fewer than two items are
            // skipped, and items after the second are ignored.
            var kv = row.EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
            if (kv.Length >= 2) col.Children.Add(Row(kv[0], new System.Windows.Controls.TextBlock { Text = kv[1], Foreground = TextBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap }, 130));
        }
        col.Children.Add(Row("Mẫu mặt cắt", Swatch(O(p, "cut")), 130));
        col.Children.Add(Row("Mẫu bề mặt", Swatch(O(p, "surf")), 130));
        // "addLib" carries the library id from the pane. "libAddSel" carries no id, so the page
        // works from its own selection state.
        var bb = H(Btn("Thêm vào dự án", () => ActAsync("addLib", new { id = S(p, "id") }), null, true), Btn("Thêm và gán cho đối tượng đang chọn", () => ActAsync("libAddSel"), "Thêm vào dự án rồi gán cho cấu kiện IFC hoặc đối tượng hiện trường đang chọn", true));
        bb.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        col.Children.Add(bb);
        System.Windows.Controls.Grid.SetColumn(col, 1);
        top.Children.Add(col);
        PnPane.Children.Add(top);
        _ = LoadPreviewAsync(pvImg, _pvRev);

        PnPane.Children.Add(Sec("Dùng hình ảnh này cho vật liệu đã có trong dự án"));
        // Local holder for the combo choice. Picking only updates it, and nothing reaches the page
        // until the replace button sends "rep" with the current value.
        var pick = S(p, "cur");
        var combo = Combo(A(p, "projOpts"), pick, async v => { pick = v; await System.Threading.Tasks.Task.CompletedTask; }, 320, "Chọn vật liệu dự án...");
        PnPane.Children.Add(H(combo, Btn("Thay hình ảnh", () => ActAsync("rep", new { id = pick }), null, true)));
        PnPane.Children.Add(Note("Giữ tên, màu Shaded, mẫu mặt cắt và các vật liệu IFC đang dùng; chỉ thay Hình ảnh (ảnh màu, normal, độ nhám, kim loại...) để chế độ Realistic đẹp hơn. Có nút Hoàn tác."));
        // The delete section is shown only for entries marked "isUser".
        if (B(p, "isUser"))
        {
            PnPane.Children.Add(Sec("Thư viện của máy"));
            PnPane.Children.Add(H(Btn("Xoá khỏi thư viện của máy", () => ActAsync("udel"))));
        }
        PnPane.Children.Add(Note("Bấm đúp mục thư viện để thêm vào dự án; kéo thả vào cấu kiện, đường, cổng ở vùng 3D để gán (tự thêm vào dự án). Nhập bộ ảnh tải từ ambientCG, Poly Haven (miễn phí, CC0): nút Nhập ảnh..."));
    }

    // ---------------- file ảnh ----------------

    static string Mime(string path)
    {
        // Maps the file extension, in any case, to the MIME type written into the data URL.
        // Unknown extensions use application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".bmp" => "image/bmp", ".zip" => "application/zip", _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Reads the whole file into a base64 data URL. Returns null with the reason in why when the
    /// file is over 80 MB or cannot be read. Base64 makes the text about a third larger than the
    /// file.
    /// </summary>
    static string? ReadDataUrl(string path, out string why)
    {
        why = "";
        try
        {
            var fi = new FileInfo(path);
            // The limit is 80 × 1024 × 1024 = 83,886,080 bytes. A file of exactly that size still
            // passes.
            if (fi.Length > 80 * 1024 * 1024) { why = "File " + fi.Name + " lớn quá (trên 80 MB)."; return null; }
            return "data:" + Mime(path) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (Exception e) { why = e.Message; return null; }
    }

    async System.Threading.Tasks.Task PickImageAsync(string k)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Mọi file|*.*", Title = "Chọn ảnh" };
        if (dlg.ShowDialog(this) != true) return;
        var u = ReadDataUrl(dlg.FileName, out var why);
        // A read failure is shown in the warning colour and no action is sent.
        if (u == null) { TxtMsg.Text = why; TxtMsg.Foreground = WarnBrush; return; }
        TxtMsg.Text = "Đang đọc ảnh " + Path.GetFileName(dlg.FileName) + "...";
        // k names the texture slot ("map", "normal", "ao" and so on), so one action serves every
        // slot.
        await ActAsync("img", new { k = k, u = u, name = Path.GetFileName(dlg.FileName) });
    }

    async void BtImport_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Ảnh vật liệu, file .zip|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.zip|Mọi file|*.*", Multiselect = true, Title = "Nhập bộ ảnh vật liệu (ambientCG, Poly Haven, Unreal: ảnh màu, normal, độ nhám...)" };
        if (dlg.ShowDialog(this) != true || dlg.FileNames.Length == 0) return;
        var files = new List<object>();
        foreach (var path in dlg.FileNames)
        {
            // Files that cannot be read are skipped without a message. Only the readable ones are
            // sent, and nothing is sent if none are left.
            var u = ReadDataUrl(path, out _);
            if (u != null) files.Add(new { name = Path.GetFileName(path), u = u });
        }
        if (files.Count == 0) return;
        TxtMsg.Text = "Đang nhập " + files.Count + " file...";
        await ActAsync("import", new { files = files });
    }

    // ---------------- kéo thả thư viện sang vùng 3D ----------------

    void Item_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reads the Tag "kind|id" set by RenderProj or RenderLib. A tag without a bar is ignored.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not string tag) return;
        var bar = tag.IndexOf('|');
        if (bar < 0) return;
        var kind = tag.Substring(0, bar); var id = tag.Substring(bar + 1);
        // Double-clicking a library tile adds it to the project and clears the pending press so no
        // drag starts. The first click of the pair has already sent a select action.
        if (e.ClickCount >= 2 && kind == "l") { _downKind = null; e.Handled = true; _ = ActAsync("addLib", new { id = id }); return; }
        // Records the press point in window coordinates for the drag threshold in
        // Window_PreviewMouseMove, then selects the item on the page at once.
        _downKind = kind; _downId = id; _downPt = e.GetPosition(this); _dragging = false;
        _ = ActAsync(kind == "p" ? "selP" : "selL", new { id = id });
    }

    void Window_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_downKind == null || _dragging) return;
        // A button released outside this handler's view cancels the pending press, so a later move
        // cannot start a stale drag.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { _downKind = null; return; }
        var p = e.GetPosition(this);
        // The drag starts only after the pointer moves 6 units or more on either axis. Smaller
        // movements still count as a click.
        if (Math.Abs(p.X - _downPt.X) < 6 && Math.Abs(p.Y - _downPt.Y) < 6) return;
        _dragging = true;
        // Mouse capture keeps move and release events coming to this window after the pointer
        // leaves it over the WebView. The hand cursor override stays until the drop or Escape.
        CaptureMouse();
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
        TxtMsg.Text = _downKind == "l" ? "Thả vào vùng 3D để gán (tự thêm vào dự án), hoặc thả vào khu Vật liệu dự án để thêm." : "Thả vào cấu kiện, đường, cổng, thiết bị trong vùng 3D để gán vật liệu.";
        TxtMsg.Foreground = Text2Brush;
    }

    async void Window_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A release without a drag only clears the press. The click has already selected the item
        // in Item_Down.
        if (!_dragging) { _downKind = null; return; }
        var kind = _downKind ?? ""; var id = _downId ?? "";
        // Drag state is cleared before any await so a new press can start cleanly even while the
        // drop action is still running.
        _dragging = false; _downKind = null;
        System.Windows.Input.Mouse.OverrideCursor = null;
        try { ReleaseMouseCapture(); } catch { }
        e.Handled = true;
        System.Windows.Point sp;
        try { sp = PointToScreen(e.GetPosition(this)); } catch { return; }
        // thả lại khu danh sách bên trái thì thêm vào dự án
        if (kind == "l" && Inside(SvProj, sp)) { await ActAsync("addLib", new { id = id }); return; }
        // Any other drop inside this window is ignored.
        if (Inside(this, sp)) return;
        var wv = FindWebView(_core);
        if (wv == null || !Inside(wv, sp)) { TxtMsg.Text = "Thả vào vùng 3D (cấu kiện, đường, cổng, thiết bị, mặt đất) để gán vật liệu."; TxtMsg.Foreground = WarnBrush; return; }
        // Converts the screen point to WebView coordinates and divides by its zoom. For example,
        // at ZoomFactor 1.25 a point at x 500 is sent as 400.
        var pt = wv.PointFromScreen(sp);
        double zf = 1;
        try { zf = wv.ZoomFactor > 0 ? wv.ZoomFactor : 1; } catch { }
        // A project item is sent as pid and a library item as tid. The other field is empty.
        await ActAsync("drop", kind == "p"
            ? (object)new { x = pt.X / zf, y = pt.Y / zf, pid = id, tid = "" }
            : new { x = pt.X / zf, y = pt.Y / zf, pid = "", tid = id });
    }

    /// <summary>
    /// True only for a visible element when the point falls in its rendered bounds, edges included.
    /// Any conversion error counts as outside.
    /// </summary>
    static bool Inside(System.Windows.FrameworkElement fe, System.Windows.Point screen)
    {
        try
        {
            if (!fe.IsVisible) return false;
            var p = fe.PointFromScreen(screen);
            return p.X >= 0 && p.Y >= 0 && p.X <= fe.ActualWidth && p.Y <= fe.ActualHeight;
        }
        catch { return false; }
    }

    /// <summary>
    /// Finds the WPF WebView2 control that hosts this window's core by searching each open
    /// application window.
    /// </summary>
    static Microsoft.Web.WebView2.Wpf.WebView2? FindWebView(CoreWebView2 core)
    {
        foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
        {
            var v = FindIn(w, core);
            if (v != null) return v;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search of the visual tree. It does not look inside a WebView2 whose core is a
    /// different instance, and it returns the first match.
    /// </summary>
    static Microsoft.Web.WebView2.Wpf.WebView2? FindIn(System.Windows.DependencyObject d, CoreWebView2 core)
    {
        if (d is Microsoft.Web.WebView2.Wpf.WebView2 wv) { try { return wv.CoreWebView2 == core ? wv : null; } catch { return null; } }
        int n;
        try { n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); } catch { return null; }
        for (int i = 0; i < n; i++)
        {
            var v = FindIn(System.Windows.Media.VisualTreeHelper.GetChild(d, i), core);
            if (v != null) return v;
        }
        return null;
    }

    // ---------------- thanh trên ----------------

    void TbFind_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Changes made by Render are not sent. User typing restarts the debounce timer, so only
        // the text present 220 ms after the last change is sent.
        if (_sync) return;
        _find.Stop(); _find.Start();
    }

    async void CbFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // IsLoaded blocks selection events raised while the XAML is first built, before any model
        // exists.
        if (_sync || !IsLoaded) return;
        await ActAsync("filter", new { v = CbFilter.SelectedIndex == 1 ? "all" : "used" });
    }

    async void CbGrp_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_sync || !IsLoaded || CbGrp.SelectedItem is not System.Windows.Controls.ComboBoxItem it) return;
        // The combo Tag holds the group key. A missing Tag falls back to "all".
        await ActAsync("grp", new { v = it.Tag as string ?? "all" });
    }

    async void BtNew_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("new");
    async void BtDup_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("dup");
    async void BtDel_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("del");
    async void BtUndo_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("undo");
    async void BtShaded_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("style", new { v = "shaded" });
    async void BtRealistic_Click(object sender, System.Windows.RoutedEventArgs e) => await ActAsync("style", new { v = "realistic" });
    void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        // Escape cancels a drag in progress without closing the window and without sending a drop.
        // Otherwise Escape closes the window.
        if (_dragging) { _dragging = false; _downKind = null; System.Windows.Input.Mouse.OverrideCursor = null; try { ReleaseMouseCapture(); } catch { } e.Handled = true; return; }
        e.Handled = true; Close();
    }
}
