/*
 * Mirrors a Visibility/Graphics state that a web page inside a WebView2 core holds, and sends each
 * edit back to that page. Open keeps a single shared window, begins a session on the page, then
 * LoadAsync fetches the model and Render rebuilds the tab labels, template controls, override
 * columns and row grid from that JSON. Grid clicks, tabs, the find box, check boxes, template
 * buttons and the override popup all go through ActAsync, which calls the page's act function and
 * either re-renders from the state it returns or closes the window when the page reports closed.
 * While Render or OpenPopAsync write to controls, the _sync and _popSync flags make the control
 * event handlers return early.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Helps;

namespace GalvoFen.Plan;

/// <summary>
/// Cửa sổ Visibility/Graphics của vùng 3D.
///
/// Giao thức với page của vùng:
///   window.bim4d.vg.wpf.begin(view, null, back)   mở phiên, chờ 20 giây.
///   window.bim4d.vg.wpf.model()                   lấy trạng thái, chờ 20 giây.
///   window.bim4d.vg.wpf.act(op, args)             chờ 60 giây. Trả về
///     { closed } hoặc trạng thái mới.
/// Mọi sửa đổi đi qua act.
/// </summary>
public partial class VgWIN : Window
{
    /// <summary>
    /// Vietnamese culture for numbers shown to the user, so 0.25 is labelled "0,25" and counts get
    /// Vietnamese digit grouping.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Titles of the four override kinds, keyed by the cell Uid that OnGridClick passes on;
    /// OpenPopAsync indexes this directly, so it only receives these keys.
    /// </summary>
    private static readonly Dictionary<string, string> OvName = new()
    {
        ["sf"] = "Bề mặt thấy", ["see"] = "Nét thấy", ["cut"] = "Nét cắt", ["pat"] = "Mẫu cắt",
    };
    /// <summary>
    /// Fallback colour for each override kind, used when neither the row's override nor the row's
    /// own default gives one.
    /// </summary>
    private static readonly Dictionary<string, string> OvDef = new()
    {
        ["sf"] = "#ffe082", ["see"] = "#3a3f45", ["cut"] = "#000000", ["pat"] = "#1f2933",
    };
    // Bề rộng nét, mm.
    private static readonly double[] Lws = { 0.09, 0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0 };

    /// <summary>
    /// Every page call goes through this core, and Open compares it by reference to decide whether
    /// the current window belongs to the same 3D area.
    /// </summary>
    private readonly CoreWebView2 _core;
    /// <summary>
    /// Rows from the latest Render; PushOvAsync finds the rebuilt row here by its index after an
    /// override is sent.
    /// </summary>
    private List<VgRow> _rows = new();
    /// <summary>
    /// Clone of the last rendered model, read later by the template properties and BtCopy_Click; it
    /// stays default until the first Render, so readers check for an Object first.
    /// </summary>
    private JsonElement _model;
    private bool _sync;          // đang dựng từ C#, bỏ qua sự kiện
    /// <summary>
    /// Set when the page itself ended the session, so the Closed handler does not send a second
    /// close.
    /// </summary>
    private bool _closedByPage;
    /// <summary>
    /// Stops overlapping ActAsync calls; it is cleared in finally, so it is also cleared when a
    /// call throws.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Hatch patterns are fetched from the page on the first pattern popup and then reused for the
    /// window's lifetime; entry 0 is the keyless "by material" choice.
    /// </summary>
    private List<VgHatch>? _hatch;
    /// <summary>
    /// Debounces the find box: each keystroke restarts the 220 ms timer, so only the last keystroke
    /// before a pause sends a find.
    /// </summary>
    private readonly DispatcherTimer _findTimer;
    /// <summary>
    /// The row that the override popup edits; it is set together with _popFk and _popColor in
    /// OpenPopAsync and read by ReadOv and PushOvAsync.
    /// </summary>
    private VgRow? _popRow;
    private string _popFk = "";
    private string _popColor = "#000000";
    /// <summary>
    /// True while OpenPopAsync fills the popup controls, so OvChanged does not push the half-filled
    /// values.
    /// </summary>
    private bool _popSync;
    /// <summary>
    /// Whether the device category list has been sent in this session; Open resets it, and a failed
    /// send resets it too.
    /// </summary>
    private bool _libsSent;
    /// <summary>
    /// Serialized category list plus the time it was built, shared by all window instances for 120
    /// seconds.
    /// </summary>
    private static string? _libsJson;
    private static DateTime _libsAt;

    /// <summary>
    /// Private constructor; only Open creates a window.
    /// </summary>
    private VgWIN(CoreWebView2 core)
    {
        _core = core;
        InitializeComponent();

        _findTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // The timer is stopped before sending, so each pause in typing fires exactly one find.
        _findTimer.Tick += async (_, _) => { _findTimer.Stop(); await ActAsync("find", new { v = TbFind.Text }); };

        // One handler receives every button click that bubbles out of the grid; OnGridClick works
        // out the hit cell from the element's Uid.
        Grid1.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnGridClick));

        // The first option has an empty value, meaning "by common style". The other options carry
        // invariant values such as "0.25", which ReadOv and OpenPopAsync parse back, and
        // Vietnamese labels such as "0,25 mm".
        CbOvW.ItemsSource = new[] { new VgOpt("", "Theo kiểu chung") }
            .Concat(Lws.Select(x => new VgOpt(x.ToString(CultureInfo.InvariantCulture), x.ToString("0.00", Vn) + " mm")))
            .ToList();

        Closed += (_, _) =>
        {
            // Clears the shared slot only if it still points at this window, because Open may
            // already have replaced it.
            if (ReferenceEquals(_cur, this)) _cur = null;
            // Đóng bằng chữ thập: báo page kết thúc phiên.
            if (!_closedByPage) _ = PageCall.CallAsync(_core, "window.bim4d && window.bim4d.vg && window.bim4d.vg.wpf ? window.bim4d.vg.wpf.act('close', {}) : null", 5000);
        };
    }

    /// <summary>
    /// The one open window, or null; Open reuses, replaces or creates it.
    /// </summary>
    private static VgWIN? _cur;

    /// <summary>
    /// Mở cửa sổ cho vùng 3D. Một cửa sổ dùng chung: đang mở thì dựng lại nội dung,
    /// chưa mở thì tạo mới; vùng 3D khác thì đóng cửa sổ cũ.
    /// back cho nút Quay về. Vùng 3D chưa sẵn sàng thì báo lý do do page trả về.
    /// </summary>
    public static async void Open(CoreWebView2 core, string view, string back)
    {
        if (core is null) return;
        try
        {
            // A window bound to a different core is dropped and closed; its Closed handler then
            // sends close to that window's own page.
            if (_cur != null && !ReferenceEquals(_cur._core, core)) { var bk = _cur; _cur = null; bk.Close(); }
            var w = _cur;
            if (w is null)
            {
                w = new VgWIN(core);
                // A failure to set the owner is ignored, and the window then opens without an
                // owner.
                try { w.Owner = Application.Current?.MainWindow; } catch { }
                _cur = w;
            }
            // Danh sách ẩn hiện lấy từ page, dựng sẵn trước khi render lần đầu.
            try { PerspectiveService.EnsureWatching(); await PageCall.CallAsync(core, PerspectiveService.VgSyncExpr(), 5000); } catch { }
            // view and back are JSON-serialized, so they reach the page as quoted JavaScript
            // string literals.
            var r = await PageCall.CallAsync(core, $"window.bim4d.vg.wpf.begin({J(view)}, null, {J(back)})", 20000);
            // Only an object whose ok is exactly true counts as success; null, a non-object, a
            // missing ok or any other ok value goes to the error branch.
            if (r is not { ValueKind: JsonValueKind.Object } v || !v.TryGetProperty("ok", out var okp) || okp.ValueKind != JsonValueKind.True)
            {
                // The page's reason string is preferred; a non-object reply gets the fixed retry
                // message instead.
                var reason = r is { ValueKind: JsonValueKind.Object } v2 && v2.TryGetProperty("reason", out var s) ? s.GetString() : "Vùng 3D chưa sẵn sàng, thử lại sau giây lát.";
                // Only a window that was never shown is discarded; a window already on screen
                // keeps its previous content.
                if (!w.IsVisible) { _cur = null; w.Close(); }
                BTMessage.Show(reason ?? "", MessageInfo.Information, MessageButtons.OK, "Visibility/Graphics");
                return;
            }
            if (!w.IsVisible) w.Show();
            w.Activate();
            // Closes popups left over from the previous session before new content replaces the
            // rows they point at.
            w.PopCopy.IsOpen = w.PopName.IsOpen = w.PopOv.IsOpen = false;
            // Clears the find box under _sync, so TbFind_TextChanged does not schedule a find for
            // the reset.
            w._sync = true; w.TbFind.Text = ""; w._sync = false;
            // Phiên mới: gửi lại danh mục thiết bị khi cần.
            w._libsSent = false;
            // The model is loaded only after begin succeeds, because model reads the session that
            // begin opened.
            await w.LoadAsync();
            try { w.TbFind.Focus(); } catch { }
        }
        catch (Exception ex) { try { App.WriteErrorLog("VgWIN.Open", ex); } catch { } }
    }

    /// <summary>
    /// Serializes to JSON so that C# values can be spliced into script text as JavaScript literals.
    /// </summary>
    private static string J(object v) => JsonSerializer.Serialize(v);

    /// <summary>
    /// A non-object reply, such as a timeout, leaves the window content as it was.
    /// </summary>
    private async Task LoadAsync()
    {
        var r = await PageCall.CallAsync(_core, "window.bim4d.vg.wpf.model()", 20000);
        if (r is { ValueKind: JsonValueKind.Object } m) Render(m);
    }

    private async Task ActAsync(string op, object? args)
    {
        // All other operations are dropped silently while a call is in flight, for example a
        // second click on a tab.
        if (_busy && op != "find") return; // gõ tìm vẫn gửi khi đang bận
        _busy = true;
        try
        {
            // Null args become an empty object, so act always receives an object as its second
            // argument.
            var r = await PageCall.CallAsync(_core, $"window.bim4d.vg.wpf.act({J(op)}, {J(args ?? new { })})", 60000);
            // A reply that is not an object keeps the old rows and only shows a retry message.
            if (r is not { ValueKind: JsonValueKind.Object } m) { TxtStatus.Text = "Trang không trả lời, thử lại."; return; }
            if (m.TryGetProperty("closed", out var c) && c.ValueKind == JsonValueKind.True)
            {
                // _closedByPage is set before Close, so the Closed handler does not send
                // act('close') back to a page that already closed.
                _closedByPage = true; Close(); return;
            }
            Render(m);
        }
        catch { /* page đã đóng */ }
        finally { _busy = false; }
    }

    // -------------------------------------------------------------- hiển thị

    private static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// True only for a JSON true; the string "true" or the number 1 both give false.
    /// </summary>
    private static bool Bo(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns 0 for a missing key, a non-number, or a value that does not fit an Int32, such as
    /// 3.5.
    /// </summary>
    private static int N(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// The brush is frozen, so one instance can be shared by every control that uses it.
    /// </summary>
    private static Brush MakeBrush(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }
    /// <summary>
    /// Translucent blue (alpha 56 of 255) that marks the border of the active tab.
    /// </summary>
    private static readonly Brush ActiveBrush = MakeBrush(56, 78, 165, 219);

    private void Render(JsonElement m)
    {
        // Cloned because JsonElement.Clone makes the copy independent of the lifetime of the
        // reply's JsonDocument.
        _model = m.Clone();
        _sync = true;
        try
        {
            var view = S(m, "view");
            var tab = S(m, "tab");
            TxtTitle.Text = "Visibility/Graphics: " + S(m, "name");

            m.TryGetProperty("counts", out var cn);
            // Adds the number of items switched off to a tab label, e.g. counts.ifc = 3 gives "Mô
            // hình IFC  (3 tắt)"; a zero, a missing count or a non-object counts adds nothing.
            string srm(string k) { var c = cn.ValueKind == JsonValueKind.Object ? N(cn, k) : 0; return c <= 0 ? "" : $"  ({c.ToString(Vn)} tắt)"; }
            BtTabIfc.Content = "Mô hình IFC" + srm("ifc");
            BtTabSite.Content = "Mô hình GalvoFen" + srm("site");
            BtTabAnno.Content = "Ghi chú" + srm("anno");

            // The view counts as 3D if either the view string says so or the page sets is3d.
            var is3d = view == "3d" || Bo(m, "is3d");
            BtTabAnno.IsEnabled = !is3d;
            BtTabAnno.ToolTip = is3d ? "Ghi chú chỉ có ở mặt bằng và tờ bản vẽ" : "Tên thiết bị, hàng rào, hố đào, nét phác, kích thước, lưới, mũi tên Bắc...";
            BdTabIfc.Background = tab == "ifc" ? ActiveBrush : Brushes.Transparent;
            BdTabSite.Background = tab == "site" ? ActiveBrush : Brushes.Transparent;
            BdTabAnno.Background = tab == "anno" ? ActiveBrush : Brushes.Transparent;

            CkAll.Content = S(m, "allText");
            CkAll.IsChecked = Bo(m, "all");

            // Đang gõ thì không ghi đè khung tìm.
            if (!TbFind.IsKeyboardFocusWithin) TbFind.Text = S(m, "find");
            // Both flags default to off when showAll is missing, which hides the check box.
            var empOn = false; var empCan = false;
            if (m.TryGetProperty("showAll", out var sa) && sa.ValueKind == JsonValueKind.Object) { empOn = Bo(sa, "on"); empCan = Bo(sa, "can"); }
            CkEmpty.Visibility = empCan ? Visibility.Visible : Visibility.Collapsed;
            CkEmpty.IsChecked = empOn;
            // Chế độ Hiện hết cần danh mục thiết bị, gửi một lần rồi dựng lại.
            if (empOn && empCan && !_libsSent) _ = SendLibsAsync(true);

            // Override columns are shown only when ovOn is true.
            var ovOn = Bo(m, "ovOn");
            var vis = ovOn ? Visibility.Visible : Visibility.Collapsed;
            HashSet<string>? cols = null;
            // Entries in ovCols that are not strings are skipped.
            if (m.TryGetProperty("ovCols", out var oc) && oc.ValueKind == JsonValueKind.Array)
                cols = new HashSet<string>(oc.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? ""));
            // A column shows only when overrides are on and the page either sent no ovCols or
            // lists that key. For example, ovOn true with ovCols ["sf","cut"] shows Surface and
            // Cut and hides See, Pattern and Half.
            Visibility srn(string fk) => ovOn && (cols == null || cols.Contains(fk)) ? Visibility.Visible : Visibility.Collapsed;
            ColSf.Visibility = srn("sf");
            ColSee.Visibility = srn("see");
            ColCut.Visibility = srn("cut");
            ColPat.Visibility = srn("pat");
            ColHalf.Visibility = srn("half");
            BtOvClear.Visibility = vis;
            ColN.Header = S(m, "nLabel");

            RenderTpl(m);

            // Giữ vị trí cuộn khi dựng lại.
            double off = 0; ScrollViewer? sv = FindScroll(Grid1);
            // The ScrollViewer is found before ItemsSource is replaced, so the old offset can be
            // read.
            if (sv != null) off = sv.VerticalOffset;

            // Khi không bật hết, các dòng hiện xám.
            var grey = !Bo(m, "all");
            // grey is passed to every row, so each row can be drawn dimmed when the all switch is
            // off.
            var rows = new List<VgRow>();
            if (m.TryGetProperty("rows", out var rs) && rs.ValueKind == JsonValueKind.Array)
                foreach (var x in rs.EnumerateArray()) rows.Add(VgRow.From(x, grey, this));
            _rows = rows;
            Grid1.ItemsSource = rows;
            // The offset is restored at Loaded priority, after the grid has generated the new
            // rows, because scrolling earlier would have nothing to scroll.
            if (sv != null) Dispatcher.BeginInvoke(new Action(() => { try { sv.ScrollToVerticalOffset(off); } catch { } }), DispatcherPriority.Loaded);

            var emp = S(m, "empty");
            TxtEmpty.Text = emp;
            // The empty message appears only when the page supplies text and the reply has no
            // rows.
            TxtEmpty.Visibility = emp.Length > 0 && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtNote.Text = S(m, "note");
            // Group headers are not counted; e.g. 12 rows of which 2 are groups gives "10 dòng".
            TxtStatus.Text = rows.Count == 0 ? "" : rows.Count(r => !r.IsGroup).ToString("N0", Vn) + " dòng";
        }
        finally { _sync = false; }
    }

    // Mục của ô chọn mẫu khung nhìn.
    public sealed class TplItem
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
    }

    /// <summary>
    /// Builds the template selector in one of two modes, editing a template or choosing one for the
    /// view, based on tpl.edit.
    /// </summary>
    private void RenderTpl(JsonElement m)
    {
        m.TryGetProperty("tpl", out var tp);
        var items = new List<TplItem>();
        if (m.TryGetProperty("tpls", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                items.Add(new TplItem { Id = S(e, "id"), Label = S(e, "name") + (Bo(e, "sys") ? "" : " (tự tạo)") + (Bo(e, "edited") ? " *" : "") });

        var edit = tp.ValueKind == JsonValueKind.Object && Bo(tp, "edit");
        // All four template buttons are hidden first, and Show then reveals only those that apply
        // to the current mode.
        BtTplA.Visibility = BtTplB.Visibility = BtTplC.Visibility = BtTplD.Visibility = Visibility.Collapsed;
        if (edit)
        {
            TxtTplLabel.Text = "Đang sửa mẫu";
            CbTpl.ItemsSource = items;
            // Edit mode has no "no template" entry, so the selection stays empty if tpl.id is not
            // in the list.
            CbTpl.SelectedItem = items.FirstOrDefault(i => i.Id == S(tp, "id"));
            Show(BtTplA, "Đổi tên...", "Đổi tên mẫu khung nhìn");
            // A system template offers reset and a user template offers delete; BtTplB_Click
            // chooses the operation by the same sys flag.
            if (Bo(tp, "sys")) Show(BtTplB, "Về mặc định", "Bỏ phần đã sửa, mẫu về như loại bản vẽ đặt sẵn");
            else Show(BtTplB, "Xoá mẫu", "Xoá mẫu: khung nhìn đang dùng giữ nguyên ẩn hiện đang thấy");
            if (Bo(tp, "back")) Show(BtTplC, "Về khung nhìn", "Ghi phần đang sửa của mẫu rồi về khung nhìn");
            var users = N(tp, "users");
            TxtTplInfo.Text = users > 0 ? "Đổi ở đây là đổi " + users.ToString(Vn) + " khung nhìn dùng mẫu này." : "Chưa khung nhìn nào dùng mẫu này.";
            BtCopy.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtTplLabel.Text = "Mẫu khung nhìn";
            // An empty-id entry at the top means no template; choosing it sends tplPick with an
            // empty id.
            items.Insert(0, new TplItem { Id = "", Label = "(Không dùng mẫu)" });
            CbTpl.ItemsSource = items;
            var cur = tp.ValueKind == JsonValueKind.Object ? S(tp, "cur") : "";
            // Falls back to the "no template" entry when the current id is unknown or empty.
            CbTpl.SelectedItem = items.FirstOrDefault(i => i.Id == cur) ?? items[0];
            if (cur.Length > 0) Show(BtTplA, "Sửa mẫu", "Sửa mẫu: đổi mọi khung nhìn dùng mẫu này");
            Show(BtTplB, "Tạo mẫu từ khung nhìn này...", "Lưu ẩn hiện đang thấy thành mẫu mới, gán mẫu cho khung nhìn này");
            var nOv = tp.ValueKind == JsonValueKind.Object ? N(tp, "nOv") : 0;
            // No text without a template; otherwise the text shows the count of the view's own
            // overrides, or "exactly as template" when the count is 0.
            TxtTplInfo.Text = cur.Length == 0 ? "" : nOv > 0 ? nOv.ToString(Vn) + " mục ghi đè riêng (nhãn ghi đè)" : "Đúng theo mẫu";
            if (cur.Length > 0 && nOv > 0) Show(BtTplD, "Về theo mẫu", "Bỏ các mục ghi đè riêng, khung nhìn đúng theo mẫu");
            BtCopy.Visibility = Visibility.Visible;
        }
    }

    private static void Show(Button b, string text, string tip)
    {
        b.Content = text;
        b.ToolTip = tip;
        b.Visibility = Visibility.Visible;
        Fit369.Apply(b);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer it finds, or null
    /// if none exists, for example before the grid template is applied.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroll(VisualTreeHelper.GetChild(d, i)) is { } r) return r;
        return null;
    }

    // -------------------------------------------------------- ô màu mẫu gạch

    internal static ImageSource? Img(string url)
    {
        // Empty URLs are not cached and return null straight away.
        if (string.IsNullOrEmpty(url)) return null;
        // Failed URLs are cached as null too, so a bad URL is not decoded again.
        if (_imgs.TryGetValue(url, out var c)) return c;
        ImageSource? src = null;
        try
        {
            // Ảnh dạng data URL base64.
            var i = url.IndexOf("base64,", StringComparison.Ordinal);
            // Requires at least one character before "base64,"; any other URL gives a null image.
            if (i > 0)
            {
                // i + 7 skips the seven characters of "base64," itself.
                var bytes = Convert.FromBase64String(url[(i + 7)..]);
                var bi = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the method returns; Freeze lets the image be used from other
                // threads.
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
                bi.Freeze();
                src = bi;
            }
        }
        catch { }
        // The cache is bounded by clearing it completely once it holds more than 400 entries.
        if (_imgs.Count > 400) _imgs.Clear();
        _imgs[url] = src;
        return src;
    }

    /// <summary>
    /// An empty hex string uses the fallback colour; text that cannot be parsed gives black.
    /// </summary>
    internal static Brush ColorBrush(string hex, string fallback)
    {
        try
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(string.IsNullOrEmpty(hex) ? fallback : hex));
            b.Freeze();
            return b;
        }
        catch { return Brushes.Black; }
    }

    private static readonly Dictionary<string, ImageSource?> _imgs = new();

    // ----------------------------------------------------------- bấm trong lưới

    private async void OnGridClick(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive while Render is rebuilding the grid are ignored.
        if (_sync) return;
        DependencyObject? d = e.OriginalSource as DependencyObject;
        UIElement? hit = null;
        // Walks up from the clicked element to the nearest element with a Uid, and stops at the
        // row so that row-level elements are never matched.
        while (d != null && d is not DataGridRow)
        {
            if (d is UIElement u && !string.IsNullOrEmpty(u.Uid)) { hit = u; break; }
            d = VisualTreeHelper.GetParent(d);
        }
        if (hit is not FrameworkElement f || f.DataContext is not VgRow row) return;
        // Marked handled only when a row cell was hit; clicks elsewhere keep routing.
        e.Handled = true;
        switch (f.Uid)
        {
            case "open": await ActAsync("open", new { k = row.GKey }); break;
            // Sends on = true unless the row's state is exactly "on", so any other state is
            // switched on.
            case "chk": await ActAsync("check", new { i = row.I, on = row.On != "on" }); break;
            case "half": await ActAsync("half", new { i = row.I }); break;
            // These four keys match OvName and OvDef, which OpenPopAsync indexes.
            case "see": case "cut": case "pat": case "sf": await OpenPopAsync(row, f.Uid); break;
        }
    }

    // ------------------------------------------------------------ widget bar

    private async void BtTab_Click(object sender, RoutedEventArgs e)
    {
        // The tab key travels in the button's Uid; the override popup is closed because its row is
        // about to be replaced.
        if (sender is Button b) { PopOv.IsOpen = false; await ActAsync("tab", new { v = b.Uid }); }
    }

    private void TbFind_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_sync) return;
        // Stop then Start restarts the full 220 ms interval on every keystroke.
        _findTimer.Stop(); _findTimer.Start();
    }

    private async void CkAll_Click(object sender, RoutedEventArgs e)
        => await ActAsync("all", new { on = CkAll.IsChecked == true });

    private async void CkEmpty_Click(object sender, RoutedEventArgs e)
    {
        if (_sync) return;
        var on = CkEmpty.IsChecked == true;
        // Categories are sent first, without a reload, so the page has them before showAll is
        // switched on.
        if (on && !_libsSent) await SendLibsAsync(false);
        await ActAsync("showAll", new { on });
    }

    // Danh mục loại thiết bị cho chế độ Hiện hết, lưu đệm 120 giây.
    private static async Task<string> LibsJsonAsync()
    {
        // The cached list is reused for 120 seconds, measured in UTC.
        if (_libsJson != null && (DateTime.UtcNow - _libsAt).TotalSeconds < 120) return _libsJson;
        // The library scan runs on a pool thread and only the serialization result comes back to
        // the caller.
        _libsJson = J(await Task.Run(() =>
        {
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                foreach (var it in Anim4D.AnimLibraryService.ListItems())
                {
                    var plant = it.Rig.IsPlant;
                    var c = (it.Rig.Category ?? "").Trim();
                    // An empty category becomes "Cây xanh" for plants and "Khác" otherwise.
                    if (c.Length == 0) c = plant ? "Cây xanh" : "Khác";
                    // A category is marked plant only if every item in it is a plant; e.g. one
                    // plant item and one non-plant item in the same category give false.
                    map[c] = map.TryGetValue(c, out var p) ? p && plant : plant;
                }
            }
            catch { }
            // Các loại dựng sẵn luôn có trong danh mục.
            foreach (var c in new[] { "person", "camera", "rod", "elec", "gate", "ledboard", "decor", "text3d" })
            {
                // Built-in kinds are added as non-plant only when no library item already produced
                // the same category name.
                var name = Anim4D.SiteParamKit.CategoryOf(c);
                if (!map.ContainsKey(name)) map[name] = false;
            }
            return map.Select(kv => new { name = kv.Key, plant = kv.Value }).ToList();
        }));
        // The timestamp is set after the list is built, so the 120 seconds count from the end of
        // the scan.
        _libsAt = DateTime.UtcNow;
        return _libsJson;
    }

    /// <summary>
    /// Gửi danh mục loại thiết bị cho page. reload true thì dựng lại theo trạng thái page trả về.
    /// </summary>
    private async Task SendLibsAsync(bool reload)
    {
        // The flag is set before the first await, so Render and CkEmpty_Click calling together
        // send the list only once.
        if (_libsSent) return;
        _libsSent = true;
        try
        {
            var libs = await LibsJsonAsync();
            // libs is already JSON and is inserted raw as the list value; the doubled braces
            // produce literal braces in the interpolated string.
            var r = await PageCall.CallAsync(_core, $"window.bim4d.vg.wpf.act('libs', {{ list: {libs} }})", 20000);
            // Re-renders only when asked to and the page is still open; a closed reply is ignored
            // here.
            if (reload && r is { ValueKind: JsonValueKind.Object } m
                && !(m.TryGetProperty("closed", out var c) && c.ValueKind == JsonValueKind.True))
                Render(m);
        }
        catch { _libsSent = false; } // lần sau gửi lại
    }

    private async void BtRows_Click(object sender, RoutedEventArgs e)
    { if (sender is Button b) await ActAsync("rows", new { v = b.Uid }); }

    private async void BtOpenAll_Click(object sender, RoutedEventArgs e) => await ActAsync("openAll", null);
    private async void BtOvClear_Click(object sender, RoutedEventArgs e) => await ActAsync("ovClear", null);

    // ------------------------------------------------------------- khung nhìn

    private bool TplEdit => _model.ValueKind == JsonValueKind.Object && _model.TryGetProperty("tpl", out var t) && Bo(t, "edit");
    /// <summary>
    /// TplSys and TplEdit read the last rendered model, so they reflect the state before any
    /// pending act call.
    /// </summary>
    private bool TplSys => _model.ValueKind == JsonValueKind.Object && _model.TryGetProperty("tpl", out var t) && Bo(t, "sys");

    private async void CbTpl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_sync || CbTpl.SelectedItem is not TplItem it) return;
        // In edit mode the selection changes which template is being edited; otherwise it assigns
        // the chosen template to the view.
        if (TplEdit) await ActAsync("tplSel", new { id = it.Id });
        else await ActAsync("tplPick", new { id = it.Id });
    }

    private async void BtTplA_Click(object sender, RoutedEventArgs e)
    {
        if (TplEdit)
        {
            // Strips the suffixes that RenderTpl added, e.g. "Mẫu A (tự tạo) *" becomes "Mẫu A".
            var cur = CbTpl.SelectedItem is TplItem it ? it.Label.Replace(" (tự tạo)", "").TrimEnd('*', ' ') : "";
            // The rename is deferred: AskName stores the callback, and BtNameOk_Click runs it with
            // the typed name.
            AskName("Tên mẫu", cur, name => ActAsync("tplRename", new { name }), BtTplA);
        }
        else await ActAsync("tplEdit", null);
    }

    private async void BtTplB_Click(object sender, RoutedEventArgs e)
    {
        // Same sys split as in RenderTpl: a system template resets, a user template is deleted.
        if (TplEdit) await ActAsync(TplSys ? "tplDef" : "tplDel", null);
        else AskName("Tên mẫu mới", "", name => ActAsync("tplNew", new { name }), BtTplB);
    }

    private async void BtTplC_Click(object sender, RoutedEventArgs e) => await ActAsync("tplBack", null);
    private async void BtTplD_Click(object sender, RoutedEventArgs e) => await ActAsync("tplRe", null);

    // Hỏi tên mẫu bằng popup trong cửa sổ.
    private Func<string, Task>? _nameFn;

    /// <summary>
    /// Only one callback is pending at a time, and a new AskName replaces it. Focus is deferred to
    /// Input priority so the popup is open before the text box takes focus.
    /// </summary>
    private void AskName(string title, string val, Func<string, Task> fn, UIElement anchor)
    {
        _nameFn = fn;
        TxtNameTitle.Text = title;
        TbName.Text = val;
        PopName.PlacementTarget = anchor;
        PopName.IsOpen = true;
        Dispatcher.BeginInvoke(new Action(() => { TbName.Focus(); TbName.SelectAll(); }), DispatcherPriority.Input);
    }

    private async void BtNameOk_Click(object sender, RoutedEventArgs e)
    {
        var name = TbName.Text.Trim();
        // An empty name keeps the popup open and shows a hint instead of calling the callback.
        if (name.Length == 0) { TxtNote.Text = "Gõ tên mẫu."; return; }
        // The callback is cleared before it is awaited, so a second OK click cannot run it again.
        var fn = _nameFn; _nameFn = null;
        PopName.IsOpen = false;
        if (fn != null) await fn(name);
    }

    /// <summary>
    /// Cancelling drops the pending callback, so a later OK does nothing.
    /// </summary>
    private void BtNameNo_Click(object sender, RoutedEventArgs e) { _nameFn = null; PopName.IsOpen = false; }

    private void TbName_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape reuse the button handlers, so the keyboard paths behave exactly like
        // the buttons.
        if (e.Key == Key.Enter) { e.Handled = true; BtNameOk_Click(sender, e); }
        else if (e.Key == Key.Escape) { e.Handled = true; BtNameNo_Click(sender, e); }
    }

    public sealed class CopyItem
    {
        /// <summary>
        /// On is settable, unlike the other properties, so the list's check boxes can write it.
        /// </summary>
        public bool On { get; set; }
        public string K { get; init; } = "";
        public string Name { get; init; } = "";
    }

    private void BtCopy_Click(object sender, RoutedEventArgs e)
    {
        var items = new List<CopyItem>();
        // Each view listed in the model's views array starts unchecked; a missing array gives an
        // empty list.
        if (_model.ValueKind == JsonValueKind.Object && _model.TryGetProperty("views", out var vs) && vs.ValueKind == JsonValueKind.Array)
            foreach (var v in vs.EnumerateArray()) items.Add(new CopyItem { K = S(v, "k"), Name = S(v, "n") });
        LstCopy.ItemsSource = items;
        PopCopy.PlacementTarget = BtCopy;
        PopCopy.IsOpen = true;
    }

    private void BtCopyNo_Click(object sender, RoutedEventArgs e) => PopCopy.IsOpen = false;

    private async void BtCopyGo_Click(object sender, RoutedEventArgs e)
    {
        // Only checked view keys are collected, and nothing is sent when none are checked.
        var keys = (LstCopy.ItemsSource as List<CopyItem> ?? new List<CopyItem>())
            .Where(x => x.On).Select(x => x.K).ToArray();
        PopCopy.IsOpen = false;
        if (keys.Length > 0) await ActAsync("copy", new { keys });
    }

    // ------------------------------------------------------------- nút hộp thoại

    private async void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        await ActAsync("apply", new { close = true });
        // Close runs even when apply got no answer; the Closed handler then sends close unless the
        // page already reported closed.
        Close();
    }

    private async void BtnApply_Click(object sender, RoutedEventArgs e)
        => await ActAsync("apply", new { close = false });

    /// <summary>
    /// Cancel only closes; the Closed handler tells the page to end the session.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape closes the innermost layer first: the override popup, then the name or copy popup,
    /// then the window.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (PopOv.IsOpen) { PopOv.IsOpen = false; return; }
        if (PopName.IsOpen || PopCopy.IsOpen) { PopName.IsOpen = PopCopy.IsOpen = false; return; }
        Close();
    }

    // -------------------------------------------------------- popup ghi đè 1 dòng

    private async Task OpenPopAsync(VgRow row, string fk)
    {
        // The row and field key are stored first, because ReadOv, PushOvAsync and PreviewAsync all
        // read them.
        _popRow = row; _popFk = fk;
        // A cell without an override gives a default element, so has is false.
        var ov = row.Cell(fk)?.Raw ?? default;
        var has = ov.ValueKind == JsonValueKind.Object;
        _popSync = true;
        try
        {
            TxtOvTitle.Text = OvName[fk] + ": " + row.Name + (row.IsGroup ? " (cả nhóm)" : "");
            // Colour precedence: the override's own colour, then the row's default, then OvDef for
            // the field.
            _popColor = has && S(ov, "c").Length > 0 ? S(ov, "c") : (row.DefColor(fk) ?? OvDef[fk]);
            BtOvColor.Background = ColorBrush(_popColor, OvDef[fk]);
            // The width row is shown only for see and cut, and the pattern controls only for pat.
            RowOvW.Visibility = fk is "see" or "cut" ? Visibility.Visible : Visibility.Collapsed;
            RowOvPat.Visibility = fk == "pat" ? Visibility.Visible : Visibility.Collapsed;
            CkOvOwn.Visibility = fk == "pat" ? Visibility.Visible : Visibility.Collapsed;
            ImgOvPv.Visibility = fk == "pat" ? Visibility.Visible : Visibility.Collapsed;
            if (fk is "see" or "cut")
            {
                // Width 0 or a missing width selects "by common style". Any other width snaps to
                // the nearest listed width, e.g. 0.2 picks 0.18 (0.02 away) over 0.25 (0.05 away).
                var w = has && ov.TryGetProperty("w", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetDouble() : 0;
                var list = (List<VgOpt>)CbOvW.ItemsSource;
                CbOvW.SelectedItem = w > 0
                    ? list.Skip(1).OrderBy(o => Math.Abs(double.Parse(o.Value, CultureInfo.InvariantCulture) - w)).First()
                    : list[0];
            }
            if (fk == "pat")
            {
                // The hatch list is fetched once per window; its first entry, with an empty key,
                // only recolours the material pattern.
                if (_hatch == null)
                {
                    _hatch = new List<VgHatch> { new("", "Theo vật liệu (chỉ đổi màu)", null) };
                    var r = await PageCall.CallAsync(_core, "window.bim4d.vg.wpf.hatch()", 20000);
                    if (r is { ValueKind: JsonValueKind.Array } a)
                        foreach (var e in a.EnumerateArray()) _hatch.Add(new VgHatch(S(e, "key"), S(e, "name") + "  (" + S(e, "group") + ")", Img(S(e, "url"))));
                }
                CbOvPat.ItemsSource = _hatch;
                var p = has ? S(ov, "p") : "";
                CbOvPat.SelectedItem = _hatch.FirstOrDefault(h => h.Key == p) ?? _hatch[0];
                // The own-colour box is ticked only when the override already has a colour.
                CkOvOwn.IsChecked = has && S(ov, "c").Length > 0;
            }
            // The site tab selects the hint variants that mention the view being edited.
            var vn = _model.ValueKind == JsonValueKind.Object && S(_model, "tab") == "site";
            TxtOvHint.Text = fk switch
            {
                "sf" => "Tô mặt nhìn thấy từ trên của loại này (cái cao che cái thấp), nét vẫn rõ. Mặt bị cắt tô theo Mẫu cắt.",
                "see" when vn => "Màu, bề dày của đường bao, đường tuyến của loại này ở khung nhìn đang sửa. Mẫu nét lấy theo Object Styles.",
                "see" => "Trên màn hình nét thấy luôn mảnh, bề rộng áp khi in PDF.",
                "cut" when vn => "Phần bị mặt cắt đứng cắt qua của loại này ở khung nhìn đang sửa. Mẫu nét lấy theo Object Styles.",
                "cut" => "Đường bao phần bị cắt của loại này.",
                _ => "Mẫu tô phần bị cắt thay mẫu theo vật liệu; bỏ trống mẫu là chỉ đổi màu.",
            };
        }
        finally { _popSync = false; }
        // Opens at the mouse and stays open until a button, Escape or a tab switch closes it.
        PopOv.Placement = PlacementMode.MousePoint;
        PopOv.StaysOpen = true;
        PopOv.IsOpen = true;
        if (!has) await PushOvAsync();          // chưa có ghi đè: ghi luôn giá trị đang hiện
        else await PreviewAsync();
    }

    /// <summary>
    /// Builds the override payload: sf sends a colour; see and cut send a colour plus a width
    /// unless "by common style" is chosen; pat sends a pattern key, a colour or both, and null when
    /// neither is set.
    /// </summary>
    private object? ReadOv()
    {
        switch (_popFk)
        {
            case "sf":
                return new Dictionary<string, object?> { ["c"] = _popColor };
            case "see": case "cut":
            {
                var d = new Dictionary<string, object?> { ["c"] = _popColor };
                if (CbOvW.SelectedItem is VgOpt o && o.Value.Length > 0)
                    d["w"] = double.Parse(o.Value, CultureInfo.InvariantCulture);
                return d;
            }
            case "pat":
            {
                var d = new Dictionary<string, object?>();
                if (CbOvPat.SelectedItem is VgHatch h && h.Key.Length > 0) d["p"] = h.Key;
                if (CkOvOwn.IsChecked == true) d["c"] = _popColor;
                return d.Count > 0 ? d : null;
            }
            default: return null;
        }
    }

    private async Task PushOvAsync()
    {
        if (_popRow == null) return;
        await ActAsync("ov", new { i = _popRow.I, fk = _popFk, ov = ReadOv() });
        // The grid was rebuilt by the act call, so the popup switches to the new row with the same
        // index I, or keeps the old row if none matches.
        _popRow = _rows.FirstOrDefault(r => r.I == _popRow.I) ?? _popRow;
        await PreviewAsync();
    }

    private async Task PreviewAsync()
    {
        // Only pattern overrides have a preview swatch.
        if (_popFk != "pat") return;
        var key = CbOvPat.SelectedItem is VgHatch h ? h.Key : "";
        var c = CkOvOwn.IsChecked == true ? _popColor : "";
        var r = await PageCall.CallAsync(_core, $"window.bim4d.vg.wpf.swatch({J(key)}, {J(c)})", 5000);
        // The page returns the swatch as a data URL; a non-string reply clears the preview.
        ImgOvPv.Source = r is { ValueKind: JsonValueKind.String } s ? Img(s.GetString() ?? "") : null;
    }

    private async void OvChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes made while the popup is being filled and changes that arrive after it
        // has closed.
        if (_popSync || !PopOv.IsOpen) return;
        await PushOvAsync();
    }

    private async void BtOvColor_Click(object sender, RoutedEventArgs e)
    {
        // A colour that cannot be parsed starts the dialog from black.
        System.Windows.Media.Color cur; try { cur = (System.Windows.Media.Color)ColorConverter.ConvertFromString(_popColor); } catch { cur = System.Windows.Media.Colors.Black; }
        var dlg = new AdvancedColorDialog(cur) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var c = dlg.SelectedColor;
        // Written as lowercase #rrggbb with alpha dropped, e.g. R=255, G=128, B=0 gives "#ff8000".
        _popColor = "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
        BtOvColor.Background = ColorBrush(_popColor, "#000000");
        // Picking a colour for a pattern ticks own colour, so ReadOv includes it in the payload.
        if (_popFk == "pat") CkOvOwn.IsChecked = true;
        await PushOvAsync();
    }

    private async void BtOvDef_Click(object sender, RoutedEventArgs e)
    {
        PopOv.IsOpen = false;
        // Sends a null override for this field of the row after closing the popup.
        if (_popRow != null) await ActAsync("ov", new { i = _popRow.I, fk = _popFk, ov = (object?)null });
    }

    /// <summary>
    /// OK only closes the popup, because every change was already pushed when it was made.
    /// </summary>
    private void BtOvOk_Click(object sender, RoutedEventArgs e) => PopOv.IsOpen = false;

}
