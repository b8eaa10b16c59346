/*
 * Edits a legend or a schedule table whose data lives in a web page hosted in WebView2. Open asks
 * the page to begin a session, LoadAsync fetches the page's model, and Render rebuilds the header,
 * the left form, the preview and the symbol popup from that JSON. Typing is queued per field in
 * _pending and sent after a 250 ms pause. Clicks go through ActAsync, which sends any queued
 * typing before its own operation. SendAsync lets only one page call run at a time and re-renders
 * from each reply, while _sync stays raised during Render so the controls' change handlers do not
 * echo the model back to the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Helps;
using Microsoft.Web.WebView2.Core;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace GalvoFen.Plan;

/// <summary>
/// Hộp soạn chú thích, bảng thống kê: mọi thao tác gửi sang trang, form
/// bên trái và hình xem trước dựng lại từ gói trang trả về.
/// </summary>
public partial class SchedEditWIN : Window
{
    /// <summary>Một cửa sổ dùng chung, mở lại thì dùng lại cửa sổ đang có.</summary>
    private static SchedEditWIN? _cur;

    /// <summary>
    /// The page core that every script call goes through; fixed for the window's lifetime, which is
    /// why Open replaces the window when a different core arrives.
    /// </summary>
    private readonly CoreWebView2 _core;
    /// <summary>
    /// Debounce timer for typing: each Type call restarts it, so it only ticks after 250 ms without
    /// a keystroke.
    /// </summary>
    private readonly DispatcherTimer _typeTimer;

    // Mỗi lần chỉ gửi một gói sang trang.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Thao tác gõ chờ gửi theo từng ô nhập: dừng gõ 250ms mới gửi.
    private readonly List<KeyValuePair<string, (string Op, object? Args)>> _pending = new();

    /// <summary>Gói mới nhất trang trả về.</summary>
    private JsonElement _m;

    /// <summary>Đang ghép giao diện từ gói, không gửi ngược.</summary>
    private bool _sync;
    /// <summary>Trang đã đóng hộp, không gửi huỷ.</summary>
    private bool _closedByPage;
    /// <summary>
    /// Index of the manual row whose text box last had keyboard focus, or -1 when none; sent as
    /// "at" with rowAdd and reset by every Open.
    /// </summary>
    private int _selRow = -1;
    /// <summary>
    /// Set by the "+ Dòng" button and consumed once by ManualRow for the row the page marks as
    /// selected, so only a freshly added row grabs focus.
    /// </summary>
    private bool _focusSel;

    /// <summary>
    /// Private: Open is the only place that creates the window, so the static _cur slot stays
    /// consistent.
    /// </summary>
    private SchedEditWIN(CoreWebView2 core)
    {
        _core = core;
        InitializeComponent();

        _typeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer first, so one pause in typing produces exactly one flush.
        _typeTimer.Tick += async (_, _) =>
        {
            _typeTimer.Stop();
            await FlushAsync();
        };

        Closed += (_, _) =>
        {
            // Clears the shared slot only if it still points here, because Open may already have
            // cleared it or put another window in it.
            if (ReferenceEquals(_cur, this)) _cur = null;
            _typeTimer.Stop();
            // Unless the page itself reported the session closed, the page is told to cancel with
            // act('close'); the call is not awaited and times out after 5 s, and the script
            // returns null if the page object is missing.
            if (!_closedByPage)
            {
                _ = PageCall.CallAsync(
                    _core,
                    "window.BeltarixSchedEdit && window.BeltarixSchedEdit.wpf ? window.BeltarixSchedEdit.wpf.act('close', {}) : null",
                    5000);
            }
        };
    }

    /// <summary>
    /// Async void entry point: a null core does nothing, and any exception is written to the error
    /// log instead of escaping to the caller.
    /// </summary>
    public static async void Open(CoreWebView2? core, string kind, string create, string pk)
    {
        if (core == null) return;
        try
        {
            // A window bound to another page core cannot be reused, so it is closed first; its
            // Closed handler still sends 'close' to its own page, because _closedByPage is false
            // there.
            if (_cur != null && !ReferenceEquals(_cur._core, core))
            {
                var old = _cur;
                _cur = null;
                old.Close();
            }

            var w = _cur;
            if (w == null)
            {
                w = new SchedEditWIN(core);
                try
                {
                    // A failure while setting the owner is ignored, and the window simply opens
                    // without an owner.
                    w.Owner = Application.Current?.MainWindow;
                }
                catch
                {
                }

                _cur = w;
            }
            else
            {
                // Reusing the window drops typing still waiting to be sent, so it cannot leak into
                // the new session.
                w._typeTimer.Stop();
                w._pending.Clear();
            }

            // Null kind or pk become empty strings; "create" is only sent for "legend" or "table",
            // and any other value is left out of the request.
            var req = new Dictionary<string, object?> { ["kind"] = kind ?? "", ["pk"] = pk ?? "" };
            if (create == "legend" || create == "table") req["create"] = create;
            // The session only counts as started when the reply is an object whose "ok" is the
            // JSON literal true; a null reply, a timeout or any other shape is treated as a
            // refusal.
            var begun = await PageCall.CallAsync(
                core,
                "window.BeltarixSchedEdit && window.BeltarixSchedEdit.wpf ? window.BeltarixSchedEdit.wpf.begin(" + J(req) + ") : null",
                20000);
            if (!(begun is { ValueKind: JsonValueKind.Object } beg &&
                  beg.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                // Uses the page's "reason" text when there is one; otherwise a fixed message says
                // the 3D area is not ready yet.
                var reason = begun is { ValueKind: JsonValueKind.Object } br && br.TryGetProperty("reason", out var rn)
                    ? rn.GetString() ?? ""
                    : "";
                if (reason.Length == 0) reason = "Vùng 3D chưa sẵn sàng, thử lại sau giây lát.";
                // A window that was never shown was created only for this attempt, so it is
                // discarded, and _closedByPage stops its Closed handler from cancelling a session
                // that never began; a visible reused window stays open with its previous content.
                if (!w.IsVisible)
                {
                    _cur = null;
                    w._closedByPage = true;
                    w.Close();
                }

                BTMessage.Show(reason, MessageInfo.Information, MessageButtons.OK, "Chú thích, bảng thống kê", null, MessageResult.None);
                return;
            }

            // Before the new model arrives, any open symbol popup is closed, the row selection is
            // reset and the preview shows its waiting text.
            w.PopSym.IsOpen = false;
            w._selRow = -1;
            w.TxtPvWait.Visibility = Visibility.Visible;
            if (!w.IsVisible) w.Show();
            w.Activate();
            // Passing true moves the caret into the first text box once the form is built.
            await w.LoadAsync(true);
        }
        catch (Exception ex)
        {
            try
            {
                // Logging is wrapped again so a failure inside the log writer cannot escape the
                // async void method.
                App.WriteErrorLog("SchedEditWIN.Open", ex);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Turns a value into JSON text pasted straight into the script: strings become quoted, escaped
    /// literals and anonymous objects become object literals, e.g. new { i = 2, v = "x" } gives
    /// {"i":2,"v":"x"}.
    /// </summary>
    private static string J(object? v) => JsonSerializer.Serialize(v);

    private async Task LoadAsync(bool first)
    {
        // Fetches the full model with a 60 s timeout; unlike begin, this script has no guard for a
        // missing page object.
        var m = await PageCall.CallAsync(_core, "window.BeltarixSchedEdit.wpf.model()", 60000);
        if (m is { ValueKind: JsonValueKind.Object })
        {
            // The page may answer that the session is already over, in which case the window
            // closes without sending 'close' back.
            if (m.Value.TryGetProperty("closed", out var cl) && cl.ValueKind == JsonValueKind.True)
            {
                _closedByPage = true;
                Close();
                return;
            }

            // Always a full rebuild, since the left form is still empty or belongs to an earlier
            // session.
            Render(m.Value, true);
            if (first) FocusFirst();
        }
        else
        {
            // Any non-object reply leaves the form as it was and only shows the message.
            TxtMsg.Text = "Trang không trả lời, đóng rồi mở lại hộp soạn.";
        }
    }

    /// <summary>Đưa con trỏ vào ô nhập đầu tiên khi hộp hiện.</summary>
    private void FocusFirst()
    {
        // Runs at Loaded priority so the controls just added to PanelLeft are in the tree and can
        // take focus.
        Dispatcher.BeginInvoke(() =>
        {
            // Depth-first over the left panel, in visual order: with showName on the first box
            // found is the name box, otherwise the title box.
            var tb = PanelLeft.Children.OfType<FrameworkElement>().SelectMany(Descend).OfType<TextBox>().FirstOrDefault();
            if (tb == null) return;
            try
            {
                tb.Focus();
                tb.SelectAll();
            }
            catch
            {
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Yields the node itself and then descends only through Panel children, a Decorator's Child
    /// and a ContentControl's Content; template parts and ItemsControl items are not visited, so a
    /// box inside a Grid inside a Border is found but one inside a ComboBox is not.
    /// </summary>
    private static IEnumerable<DependencyObject> Descend(DependencyObject d)
    {
        yield return d;
        switch (d)
        {
            case Panel p:
                foreach (UIElement child in p.Children) foreach (var x in Descend(child)) yield return x;
                break;
            case Decorator dec when dec.Child != null:
                foreach (var x in Descend(dec.Child)) yield return x;
                break;
            case ContentControl cc when cc.Content is DependencyObject dob:
                foreach (var x in Descend(dob)) yield return x;
                break;
        }
    }

    /// <summary>Ghi nhận gõ. Cùng một ô thì cú gõ mới đè cú còn chờ gửi.</summary>
    private void Type(string key, string op, object? args)
    {
        // Text set by Render must never enter the queue as if the user had typed it.
        if (_sync) return;
        // The key names one input field: re-typing the same field replaces its entry in place and
        // keeps its queue position, so typing "a", "ab", "abc" in the title leaves a single entry
        // holding "abc".
        var i = _pending.FindIndex(x => x.Key == key);
        if (i >= 0) _pending[i] = new KeyValuePair<string, (string, object?)>(key, (op, args));
        else _pending.Add(new KeyValuePair<string, (string, object?)>(key, (op, args)));
        // Stop then Start restarts the full 250 ms wait on every keystroke.
        _typeTimer.Stop();
        _typeTimer.Start();
    }

    /// <summary>
    /// Sends queued typing oldest-first without rebuilding the left form, so the box being typed in
    /// is not recreated under the caret; only the header, message and preview refresh.
    /// </summary>
    private async Task FlushAsync()
    {
        _typeTimer.Stop();
        // Each entry is removed before its await, so an entry added meanwhile is picked up by the
        // same loop and nothing is sent twice.
        while (_pending.Count > 0)
        {
            var p = _pending[0].Value;
            _pending.RemoveAt(0);
            await SendAsync(p.Op, p.Args, false);
        }
    }

    /// <summary>
    /// Typing is flushed first so the page holds the latest text before a click-driven operation
    /// runs; null args become an empty object so the page always receives an object.
    /// </summary>
    private async Task ActAsync(string op, object? args, bool rebuild = true)
    {
        await FlushAsync();
        await SendAsync(op, args ?? new { }, rebuild);
    }

    private async Task SendAsync(string op, object? args, bool rebuild)
    {
        // One call at a time: the flush and the action, or two quick clicks, reach the page
        // strictly in order.
        await _gate.WaitAsync();
        try
        {
            // The operation name and arguments are serialized into the call text, with a 60 s
            // timeout.
            var r = await PageCall.CallAsync(_core, "window.BeltarixSchedEdit.wpf.act(" + J(op) + ", " + J(args) + ")", 60000);
            // A non-object reply keeps the current form and shows a retry hint.
            if (r is not { ValueKind: JsonValueKind.Object })
            {
                TxtMsg.Text = "Trang không trả lời, thử lại.";
                return;
            }

            // Operations such as save or delete can end the session; the window closes first and
            // then shows the page's note as a toast, when the note is not empty.
            if (r.Value.TryGetProperty("closed", out var cl) && cl.ValueKind == JsonValueKind.True)
            {
                var note = S(r.Value, "note");
                _closedByPage = true;
                Close();
                if (note.Length > 0) NoteToast.Show(note);
                return;
            }

            // Exceptions from the call or the render are dropped here, and finally still releases
            // the gate so later calls are not blocked.
            Render(r.Value, rebuild);
        }
        catch
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---------- Dựng phía trái từ gói ----------

    private static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only the JSON literal true counts; a missing key, false, a string "true" or a number all
    /// give false.
    /// </summary>
    private static bool B(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns the value only for a number that fits an Int32; a missing key, a fraction such as
    /// 2.5 or an out-of-range number gives the default, -1 unless stated.
    /// </summary>
    private static int I(JsonElement e, string k, int d = -1) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : d;
    /// <summary>
    /// Any JSON number is read as a double; anything else gives the default, 0 unless stated.
    /// </summary>
    private static double Dn(JsonElement e, string k, double d = 0) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
    /// <summary>
    /// A missing or non-array value gives an empty sequence, so callers can loop without checks.
    /// </summary>
    private static IEnumerable<JsonElement> A(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    /// <summary>
    /// Null when the key is missing or not an object, which lets callers use "is { } x" patterns.
    /// </summary>
    private static JsonElement? O(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : (JsonElement?)null;

    /// <summary>
    /// Applies one model reply: header and footer, message, preview width, preview drawing,
    /// optionally the whole left form, then the symbol popup.
    /// </summary>
    private void Render(JsonElement m, bool rebuild)
    {
        // Keeps a clone, which stays valid after the reply's JsonDocument is gone.
        _m = m.Clone();
        // Raised for the whole render so Text, IsChecked and SelectedValue changes made here send
        // nothing; finally lowers it even on the early return from the pick branch or on an
        // exception.
        _sync = true;
        try
        {
            TxtTitle.Text = S(m, "header");
            Title = TxtTitle.Text;
            TxtSub.Text = S(m, "sub");
            TxtSub.ToolTip = TxtSub.Text;
            // When "foot" is absent the delete button keeps whatever state the previous render
            // left it in.
            if (O(m, "foot") is { } foot)
            {
                BtDel.Visibility = B(foot, "del") ? Visibility.Visible : Visibility.Collapsed;
                BtDel.Content = S(foot, "delText");
                Fit369.Apply(BtDel);
                BtDel.ToolTip = S(foot, "delTip");
            }

            TxtMsg.Text = S(m, "msg");
            TxtMsg.ToolTip = TxtMsg.Text.Length > 0 ? TxtMsg.Text : null;
            TxtMsg.Foreground = B(m, "warn") ? WarnFg : GrayFg;
            // The preview width box is not overwritten while the user is typing in it; the default
            // is 110, written with a Vietnamese decimal comma, e.g. 112.5 becomes "112,5".
            if (!TbPvW.IsKeyboardFocusWithin)
            {
                TbPvW.Text = Dn(m, "pvW", 110).ToString("0.#", Vn);
            }

            Pv.SetModel(O(m, "preview"));
            TxtPvWait.Visibility = Visibility.Collapsed;
            // rebuild is false for typing and for some toggles, so their controls keep focus and
            // caret.
            if (rebuild)
            {
                // The scroll offset is saved before the panel is cleared and restored at Loaded
                // priority, after the new content has been measured.
                var off = SvLeft.VerticalOffset;
                PanelLeft.Children.Clear();
                // "legend" true selects the legend form; anything else builds the table form.
                if (B(m, "legend")) BuildLegend(m);
                else BuildTable(m);
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        SvLeft.ScrollToVerticalOffset(off);
                    }
                    catch
                    {
                    }
                }, DispatcherPriority.Loaded);
            }

            // A "pick" object means the page has an active symbol choice; returning skips the code
            // below that closes the popup.
            if (O(m, "pick") is { } pick)
            {
                BuildPick(pick);
                return;
            }

            // No pick in the model means the page has no active pick, so a still-open popup is
            // closed; PopSym_Closed sees _sync raised and sends no pickClose.
            if (PopSym.IsOpen)
            {
                _pickWant = false;
                PopSym.IsOpen = false;
            }
        }
        finally
        {
            _sync = false;
        }
    }

    /// <summary>
    /// Used only for formatting numbers shown to the user; parsing of user input uses the invariant
    /// culture.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    private static readonly Brush HeadBg = Frozen("#EEF2F6");
    private static readonly Brush HeadFg = Frozen("#0F487E");
    private static readonly Brush GrayFg = Frozen("#6B7A89");
    private static readonly Brush LineBd = Frozen("#C9D3DD");
    private static readonly Brush SelBg = Frozen("#E8F2FD");
    private static readonly Brush SelBd = Frozen("#90CAF9");
    private static readonly Brush BlkBg = Frozen("#F7FBFF");
    private static readonly Brush BlkBd = Frozen("#CFE0F1");
    private static readonly Brush LinkBg = Frozen("#EEF6FF");
    private static readonly Brush LinkBd = Frozen("#CFE3FB");
    private static readonly Brush OnBg = Frozen("#1E88E5");
    private static readonly Brush WarnFg = Frozen("#E65100");

    /// <summary>
    /// Parses a colour string and freezes the brush so the static brushes can be shared and cannot
    /// be changed; an invalid string throws.
    /// </summary>
    private static Brush Frozen(string c)
    {
        var b = (Brush)new BrushConverter().ConvertFromString(c)!;
        b.Freeze();

        return b;
    }

    /// <summary>
    /// Item for the base-table combo box; ToString returns Name so it displays sensibly even
    /// without DisplayMemberPath.
    /// </summary>
    public sealed class Opt
    {
        public Opt(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    private void Add(UIElement e) => PanelLeft.Children.Add(e);

    /// <summary>
    /// A section heading; the first one gets a 6 px top margin instead of 12 so the form does not
    /// start with a gap.
    /// </summary>
    private static Border Head(string text, bool first = false) => new()
    {
        Background = HeadBg,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 4, 8, 4),
        Margin = new Thickness(0, first ? 6 : 12, 0, 6),
        Child = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Foreground = HeadFg, FontSize = 12 }
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Foreground = GrayFg,
        Margin = new Thickness(0, 6, 0, 2),
        LineHeight = 15
    };

    /// <summary>Dòng nhãn + điều khiển.</summary>
    private UIElement Field(string label, UIElement control)
    {
        // Fixed 100 px label column; the control fills the rest of the width.
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = GrayFg, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        g.Children.Add(lb);
        Grid.SetColumn(control, 1);
        g.Children.Add(control);

        return g;
    }

    /// <summary>
    /// Builds a styled text box whose callback fires only for user edits while _sync is down; the
    /// placeholder is stored in Tag, and maxLen 0 means no limit.
    /// </summary>
    private TextBox Tb(string text, string placeholder, Action<string> changed, double height = 24, int maxLen = 0)
    {
        var tb = new TextBox
        {
            Text = text,
            Tag = placeholder,
            Height = height,
            TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        try
        {
            // If the style resource cannot be found the box keeps the default look instead of
            // failing the whole render.
            tb.Style = (Style)FindResource("BeltarixTextBoxBase")!;
        }
        catch
        {
        }

        // NoWrap is set again after the style is applied; callers that need wrapping, such as the
        // note box, change it afterwards.
        tb.TextWrapping = TextWrapping.NoWrap;
        if (maxLen > 0)
        {
            tb.MaxLength = maxLen;
        }

        tb.TextChanged += (_, _) =>
        {
            if (!_sync) changed(tb.Text);
        };

        return tb;
    }

    /// <summary>
    /// Checkbox helper whose callback runs on the user's click only; setting IsChecked from code
    /// does not raise Click.
    /// </summary>
    private CheckBox Ck(string text, bool on, Action<bool> click, bool enabled = true)
    {
        var ck = new CheckBox
        {
            IsChecked = on,
            IsEnabled = enabled,
            Margin = new Thickness(0, 3, 0, 3),
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
        };
        try
        {
            ck.Style = (Style)FindResource("BeltarixCheckBox")!;
        }
        catch
        {
        }

        ck.Click += (_, _) =>
        {
            if (!_sync) click(ck.IsChecked == true);
        };

        return ck;
    }

    /// <summary>
    /// Text button helper; an empty tip leaves the tooltip unset rather than showing an empty one.
    /// </summary>
    private Button Btn(string text, string tip, Action click, double height = 26)
    {
        var b = new Button
        {
            Content = text,
            ToolTip = tip.Length > 0 ? tip : null,
            Height = height,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        try
        {
            b.Style = (Style)FindResource("BeltarixButton")!;
        }
        catch
        {
        }

        b.Click += (_, _) => click();

        return b;
    }

    /// <summary>
    /// Small flat button; the 18 by 12 default fits the stacked up and down arrows.
    /// </summary>
    private Button Flat(object content, string tip, Action click, double w = 18, double h = 12)
    {
        var b = new Button
        {
            Content = content,
            ToolTip = tip.Length > 0 ? tip : null,
            Width = w,
            Height = h,
            Padding = new Thickness(0)
        };
        try
        {
            b.Style = (Style)FindResource("SeFlatBtn")!;
        }
        catch
        {
        }

        b.Click += (_, _) => click();

        return b;
    }

    /// <summary>Mũi tam giác lên hoặc xuống.</summary>
    private static UIElement Arrow(bool up) => new Path
    {
        Data = Geometry.Parse(up ? "M0,5 L4,0 L8,5 Z" : "M0,0 L8,0 L4,5 Z"),
        Fill = GrayFg,
        Width = 8,
        Height = 5,
        Stretch = Stretch.Fill
    };

    /// <summary>Ô ký hiệu: bấm mở sổ ký hiệu. Không bấm được thì chỉ là ô
    /// hiển thị.</summary>
    private FrameworkElement SymBox(JsonElement? thumb, bool button, bool linked, string tip, Action<FrameworkElement> click)
    {
        // The glyph ignores hit testing so clicks fall through to the button around it.
        var gly = new SchedDrawing { Width = 62, Height = 22, Pad = 1, IsHitTestVisible = false };
        gly.SetModel(thumb);
        // Without button mode the symbol is only displayed in a bordered box and the click
        // callback is never used.
        if (!button)
        {
            return new Border
            {
                Width = 64,
                Height = 24,
                BorderBrush = LineBd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.White,
                Child = gly,
                ToolTip = tip.Length > 0 ? tip : null
            };
        }

        var b = new Button
        {
            Width = 64,
            Height = 24,
            Content = gly,
            Background = Brushes.White,
            BorderBrush = linked ? SelBd : LineBd,
            BorderThickness = new Thickness(linked ? 1.6 : 1),
            ToolTip = tip.Length > 0 ? tip : null,
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        try
        {
            b.Style = (Style)FindResource("SeFlatBtn")!;
        }
        catch
        {
        }

        // Background and border are assigned again after the style lookup, and linked rows keep
        // the thicker selection-coloured border.
        b.Background = Brushes.White;
        b.BorderBrush = linked ? SelBd : LineBd;
        // The button itself is passed on so Pick can place the popup level with it.
        b.Click += (_, _) => click?.Invoke(b);

        return b;
    }

    // ---------- Tiêu đề ----------

    private void NameTitle(JsonElement m)
    {
        // The name field only appears when the model sets "showName"; the title field always
        // appears and uses the page's placeholder.
        Add(Head("Chung", first: true));
        if (B(m, "showName")) Add(Field("Tên (Browser)", Tb(S(m, "name"), "", v => Type("name", "name", new { v }))));
        Add(Field("Tiêu đề trên tờ", Tb(S(m, "title"), S(m, "titlePh"), v => Type("title", "title", new { v }))));
    }

    // ---------- Chú thích ----------

    private void BuildLegend(JsonElement m)
    {
        NameTitle(m);

        // Non-string entries become empty and the list is padded to two, so cols[0] and cols[1]
        // are always valid, e.g. ["A"] becomes ["A", ""].
        var cols = A(m, "cols").Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").ToList();
        while (cols.Count < 2) cols.Add("");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each column title has its own queue key, so edits to both columns inside one pause are
        // both sent.
        var t0 = Tb(cols[0], "KÝ HIỆU", v => Type("col0", "col", new { i = 0, v }));
        var t1 = Tb(cols[1], "DIỄN GIẢI", v => Type("col1", "col", new { i = 1, v }));
        Grid.SetColumn(t1, 2);
        grid.Children.Add(t0);
        grid.Children.Add(t1);
        Add(Field("Tên 2 cột", grid));

        Add(Head("Dòng của chú thích"));
        var rows = A(m, "rows").ToList();
        var box = new StackPanel();
        foreach (var r in rows)
        {
            // Rows typed "auto" become project-driven blocks; every other type is drawn as a
            // manual row.
            if (S(r, "type") == "auto") box.Children.Add(AutoBlock(r));
            else box.Children.Add(ManualRow(r));
        }

        if (rows.Count == 0) box.Children.Add(Note("Chưa có dòng nào: bấm + Dòng hoặc + Khối tự động."));
        Add(box);

        var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(Btn("+ Dòng", "Thêm 1 dòng: chọn ký hiệu, gõ diễn giải", () =>
        {
            // Asks the new row to take focus once it is rendered; "at" is the row last focused, or
            // -1 when none was.
            _focusSel = true;
            _ = ActAsync("rowAdd", new { at = _selRow });
        }));
        // Khối tự động là menu theo danh sách loại trang gửi sang.
        var autoBtn = Btn("+ Khối tự động ▾", "Khối dòng tự lấy theo tuyến, thiết bị của dự án", () => { });
        // The menu is built on each click from the "autoKinds" list of the model this form was
        // built from.
        autoBtn.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = autoBtn, Placement = PlacementMode.Bottom };
            try
            {
                menu.Style = (Style)FindResource("BeltarixContextMenu");
            }
            catch
            {
            }

            foreach (var t in A(m, "autoKinds"))
            {
                var id = S(t, "id");
                var item = new MenuItem { Header = S(t, "name") };
                try
                {
                    item.Style = (Style)FindResource("BeltarixMenuItem");
                }
                catch
                {
                }

                // Each item captures its own id, so the clicked kind is the one added.
                item.Click += (_, _) => _ = ActAsync("autoAdd", new { id });
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        };
        bar.Children.Add(autoBtn);
        Add(bar);
        Add(Note("Bấm ô ký hiệu để chọn ký hiệu (theo tuyến của dự án hoặc ký hiệu chung), đổi màu, nét, chữ. Khối tự động vẫn cập nhật theo dự án: bỏ dấu để ẩn dòng, gõ để đổi chữ (để trống: chữ tự động)."));

        Add(Head("Ghi chú dưới chú thích"));
        // A 60 px multi-line box; Enter inserts a new line instead of triggering a default button.
        var note = Tb(S(m, "note"), "Mỗi dòng 1 ghi chú", v => Type("note", "note", new { v }), 60);
        note.AcceptsReturn = true;
        note.TextWrapping = TextWrapping.Wrap;
        note.VerticalContentAlignment = VerticalAlignment.Top;
        // Chỉ hiện thanh cuộn dọc khi ghi chú dài quá khung.
        note.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Add(note);

        // Toggling automatic notes refreshes the preview without rebuilding the form.
        Add(Ck("Kèm ghi chú tự động của khối tự động", B(m, "autoNotes"), v => _ = ActAsync("autoNotes", new { v }, false)));
    }

    /// <summary>Một dòng tay: mũi tên lên xuống, ký hiệu, diễn giải, X.</summary>
    private UIElement ManualRow(JsonElement r)
    {
        // Row index from the model, -1 if missing; moves use to = -1 for up and 1 for down,
        // relative to this row.
        var i = I(r, "i");
        var sel = B(r, "sel");
        var linked = B(r, "linked");
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });

        var arrows = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        arrows.Children.Add(Flat(Arrow(true), "Lên", () => _ = ActAsync("rowMove", new { i, to = -1 })));
        arrows.Children.Add(Flat(Arrow(false), "Xuống", () => _ = ActAsync("rowMove", new { i, to = 1 })));
        grid.Children.Add(arrows);

        // Linked rows say in their tooltip which route they drive, since colour or line changes
        // here also change that route.
        var tip = linked ? "Gắn với tuyến \"" + S(r, "linkName") + "\" trên mặt bằng: đổi màu, nét ở đây thì tuyến đổi theo" : "Chọn ký hiệu";
        // Manual rows pass an empty key; block rows pass their child key, which is how the page
        // tells them apart.
        var sym = SymBox(O(r, "thumb"), button: true, linked: linked, tip: tip, click: a => Pick(i, "", a));
        Grid.SetColumn(sym, 1);
        grid.Children.Add(sym);

        // The queue key includes the row index, e.g. "row3", so typing in two rows within one
        // pause sends both.
        var tb = Tb(S(r, "t"), "Diễn giải", v => Type("row" + i, "rowText", new { i, v }));
        tb.Margin = new Thickness(4, 1, 2, 1);
        // Con trỏ ở dòng nào thì + Dòng thêm sau dòng đó.
        tb.GotKeyboardFocus += (_, _) => _selRow = i;
        Grid.SetColumn(tb, 2);
        grid.Children.Add(tb);

        var du = Flat(new TextBlock { Text = "✕", FontSize = 12, Foreground = GrayFg }, "Xoá dòng", () => _ = ActAsync("rowDel", new { i }), 24, 22);
        Grid.SetColumn(du, 3);
        grid.Children.Add(du);

        // The row the page marks selected is highlighted and becomes _selRow even without focus,
        // so the next "+ Dòng" lands after it.
        if (sel)
        {
            // Dòng vừa thêm: đưa con trỏ vào ô diễn giải.
            _selRow = i;
            if (_focusSel)
            {
                _focusSel = false;
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        tb.Focus();
                    }
                    catch
                    {
                    }
                }, DispatcherPriority.Loaded);
            }
        }

        return new Border
        {
            Child = grid,
            Padding = new Thickness(3, 2, 3, 2),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Background = sel ? SelBg : Brushes.Transparent,
            BorderBrush = sel ? SelBd : Brushes.Transparent,
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    /// <summary>Khối tự động: hộp bọc các dòng con theo tuyến, thiết bị của
    /// dự án.</summary>
    private UIElement AutoBlock(JsonElement r)
    {
        // Header with move arrows, the block name, a split button and a remove button, followed by
        // one line per project item.
        var i = I(r, "i");
        var stack = new StackPanel();

        var head = new Grid { Margin = new Thickness(0, 0, 0, 3) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        var harrows = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        harrows.Children.Add(Flat(Arrow(true), "Lên", () => _ = ActAsync("rowMove", new { i, to = -1 })));
        harrows.Children.Add(Flat(Arrow(false), "Xuống", () => _ = ActAsync("rowMove", new { i, to = 1 })));
        head.Children.Add(harrows);
        var txt = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
        txt.Inlines.Add(new Run("Tự động: " + S(r, "name")) { FontWeight = FontWeights.SemiBold, Foreground = HeadFg });
        txt.Inlines.Add(new Run(" (cập nhật theo dự án)") { Foreground = GrayFg, FontSize = 11 });
        Grid.SetColumn(txt, 1);
        head.Children.Add(txt);
        var split = Btn("Tách thành dòng tay", "Chép các dòng đang hiện thành dòng tay (sửa ký hiệu, chữ tự do; không còn tự cập nhật)", () => _ = ActAsync("autoSplit", new { i }), 24);
        split.Margin = new Thickness(0);
        Grid.SetColumn(split, 2);
        head.Children.Add(split);
        var du = Flat(new TextBlock { Text = "✕", FontSize = 12, Foreground = GrayFg }, "Bỏ khối", () => _ = ActAsync("rowDel", new { i }), 24, 22);
        Grid.SetColumn(du, 3);
        head.Children.Add(du);
        stack.Children.Add(head);

        // Child rows are addressed by block index plus key; an empty key disables both the
        // checkbox and the text box.
        var rows = A(r, "rows").ToList();
        foreach (var c in rows)
        {
            var key = S(c, "key");
            var on = B(c, "on");
            var route = B(c, "route");
            // Hidden rows stay listed but faded to 0.45 opacity, so they can be switched back on.
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1), Opacity = on ? 1 : 0.45 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ck = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Hiện dòng này", IsEnabled = key.Length > 0 };
            try
            {
                ck.Style = (Style)FindResource("BeltarixCheckBox")!;
            }
            catch
            {
            }

            ck.Click += (_, _) =>
            {
                // Sends the row's new visibility straight away with a full rebuild.
                if (!_sync) _ = ActAsync("autoOn", new { i, key, v = ck.IsChecked == true });
            };
            grid.Children.Add(ck);
            // Only route rows get a clickable symbol, styled as linked; other child rows show
            // their symbol read-only.
            var sym = SymBox(O(c, "thumb"), route, route,
                route ? "Đổi màu, nét của tuyến này: mặt bằng, tờ, PDF và mọi chú thích cùng đổi" : "", a => Pick(i, key, a));
            Grid.SetColumn(sym, 1);
            grid.Children.Add(sym);
            // The queue key joins block and child key, e.g. "auto2|k1", so every child text queues
            // on its own.
            var tb = Tb(S(c, "t"), S(c, "ph"), v => Type("auto" + i + "|" + key, "autoText", new { i, key, v }));
            tb.Margin = new Thickness(4, 1, 0, 1);
            tb.IsEnabled = key.Length > 0;
            tb.ToolTip = S(c, "ph");
            Grid.SetColumn(tb, 2);
            grid.Children.Add(tb);
            stack.Children.Add(grid);
        }

        // An empty block still shows a note so the user can tell it exists but has no items.
        if (rows.Count == 0) stack.Children.Add(Note("Chưa có dòng nào (chưa có tuyến, thiết bị của loại này)."));

        return new Border
        {
            Child = stack,
            Background = BlkBg,
            BorderBrush = BlkBd,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 4, 6, 6),
            Margin = new Thickness(0, 3, 0, 3)
        };
    }

    // ---------- Bảng thống kê ----------

    private void BuildTable(JsonElement m)
    {
        NameTitle(m);

        // The base-table choice only appears when the model sets "showBase"; the selection is
        // matched by id through SelectedValuePath.
        if (B(m, "showBase"))
        {
            var cb = new ComboBox { Height = 24 };
            cb.DisplayMemberPath = "Name";
            cb.SelectedValuePath = "Id";
            try
            {
                cb.Style = (Style)FindResource("BeltarixComboBoxPick");
            }
            catch
            {
            }

            var items = A(m, "bases").Select(x => new Opt(S(x, "id"), S(x, "name"))).ToList();
            cb.ItemsSource = items;
            // The initial selection is set while _sync is raised, and the handler checks _sync, so
            // loading does not send a "base" change.
            cb.SelectedValue = S(m, "base");
            cb.SelectionChanged += (_, _) =>
            {
                if (!_sync && cb.SelectedValue is string id) _ = ActAsync("base", new { id });
            };
            Add(Field("Bảng gốc", cb));
        }

        Add(Head("Nhóm hiện trên bảng"));
        var groups = A(m, "groups").ToList();
        foreach (var g in groups)
        {
            var id = S(g, "id");
            // Each group checkbox captures its own id and sends its new state with a rebuild.
            Add(Ck(S(g, "name"), B(g, "on"), v => _ = ActAsync("group", new { id, v })));
        }

        if (groups.Count == 0) Add(Note("Bảng này không chia nhóm (hoặc chưa có số liệu để liệt kê nhóm)."));

        Add(Head("Cột hiện"));
        foreach (var c in A(m, "colsAll"))
        {
            var name = S(c, "name");
            // Locked columns are listed but disabled, so they cannot be switched off.
            Add(Ck(name, B(c, "on"), v => _ = ActAsync("colOn", new { name, v }), !B(c, "locked")));
        }

        Add(Head("Tuỳ chọn"));
        foreach (var o in A(m, "opts"))
        {
            var id = S(o, "id");
            Add(Ck(S(o, "text"), B(o, "on"), v => _ = ActAsync("opt", new { id, v })));
        }

        Add(Note("Đây là mặc định của mẫu: mọi tờ đặt bảng này theo. Từng bảng trên tờ vẫn bật tắt nhóm, cột riêng được (chọn bảng trên tờ, xem bảng Properties)."));
    }

    // ---------- Sổ ký hiệu ----------

    private bool _pickWant;
    /// <summary>
    /// Raised while the colour dialog is open, so a popup close in that time does not end the
    /// page's pick.
    /// </summary>
    private bool _pickBusy;

    /// <summary>Mở sổ ký hiệu ngang hàng với ô vừa bấm.</summary>
    private void Pick(int i, string key, FrameworkElement a)
    {
        // The popup is placed 20 px above the clicked box, measured in BdLeft, but never above 4
        // px: a box at y 130 gives 110. If the point cannot be translated, 40 is used.
        try
        {
            var p = a.TranslatePoint(new Point(0, 0), BdLeft);
            _pickY = Math.Max(4, p.Y - 20);
        }
        catch
        {
            _pickY = 40;
        }

        // The wish to open is recorded before the call, because the popup is only opened by
        // BuildPick when the reply carries "pick".
        _pickWant = true;
        _ = ActAsync("pick", new { i, key }, rebuild: false);
    }

    private double _pickY = 40;

    /// <summary>
    /// Rebuilds the popup from scratch on every reply: symbol tiles grouped by the page, then the
    /// customisation area for the current symbol.
    /// </summary>
    private void BuildPick(JsonElement p)
    {
        TxtPickTitle.Text = S(p, "title");
        PanelPick.Children.Clear();
        foreach (var g in A(p, "groups"))
        {
            PanelPick.Children.Add(new TextBlock { Text = S(g, "name"), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = GrayFg, Margin = new Thickness(0, 6, 0, 3) });
            var wrap = new WrapPanel();
            foreach (var t in A(g, "tiles"))
            {
                var id = S(t, "id");
                var gly = new SchedDrawing { Width = 90, Height = 26, Pad = 1, IsHitTestVisible = false };
                gly.SetModel(O(t, "thumb"));
                var stack = new StackPanel { Width = 92 };
                stack.Children.Add(gly);
                stack.Children.Add(new TextBlock { Text = S(t, "name"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Frozen("#37474F"), Margin = new Thickness(0, 2, 0, 0), MinHeight = 26 });
                var b0 = new Button
                {
                    Content = stack,
                    Width = 98,
                    Margin = new Thickness(0, 0, 4, 4),
                    Padding = new Thickness(2),
                    ToolTip = S(t, "name")
                };
                try
                {
                    b0.Style = (Style)FindResource("SeFlatBtn")!;
                }
                catch
                {
                }

                b0.BorderBrush = Frozen("#E1E7ED");
                b0.Background = Brushes.White;
                // A tile click sends the tile's id; the reply re-renders the popup with the new
                // symbol marked.
                b0.Click += (_, _) => _ = ActAsync("symSet", new { id });
                wrap.Children.Add(b0);
            }

            PanelPick.Children.Add(wrap);
        }

        // Without "cust" no symbol is chosen yet, so only a hint is shown.
        var cust = O(p, "cust");
        if (cust is not { } c)
        {
            PanelPick.Children.Add(Note("Chọn 1 ký hiệu ở trên, rồi đổi màu, nét, chữ ở đây."));
        }
        else
        {
            var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            PanelPick.Children.Add(new Border { BorderBrush = Frozen("#E3E9EF"), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 4, 0, 0), Child = body });

            var link = S(c, "link");
            // Only rows linked to a route get the notice and the "reset" and "unlink" buttons,
            // each shown when its flag is true.
            if (link.Length > 0)
            {
                // Dòng gắn với tuyến: đổi ở đây thì tuyến trên mặt bằng đổi theo.
                var box = new StackPanel();
                var tx = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = HeadFg, LineHeight = 15 };
                tx.Inlines.Add(new Run("Tuyến "));
                tx.Inlines.Add(new Run(link) { FontWeight = FontWeights.Bold });
                tx.Inlines.Add(new Run(": đổi màu, nét, dày ở đây thì tuyến này trên mặt bằng, tờ, PDF và mọi chú thích cùng đổi khi bấm Lưu."));
                box.Children.Add(tx);
                var lrow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                if (B(c, "canDef")) lrow.Children.Add(Btn("Về mặc định", "Bỏ kiểu đã đổi, về màu, nét mặc định của tuyến", () => _ = ActAsync("symDef", null), 24));
                if (B(c, "canUnlink")) lrow.Children.Add(Btn("Bỏ gắn", "Dòng này thôi gắn với tuyến (đổi màu ở đây không đổi mặt bằng)", () => _ = ActAsync("symUnlink", null), 24));
                if (lrow.Children.Count > 0) box.Children.Add(lrow);
                body.Children.Add(new Border
                {
                    Background = LinkBg,
                    BorderBrush = LinkBd,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 5, 7, 5),
                    Margin = new Thickness(0, 2, 0, 6),
                    Child = box
                });
            }

            var colors = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var x in A(c, "colors"))
            {
                var col = S(x, "c");
                var on = B(x, "on");
                var b = new Button
                {
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(0, 0, 4, 4),
                    ToolTip = col,
                    Padding = new Thickness(0)
                };
                try
                {
                    b.Style = (Style)FindResource("SeFlatBtn")!;
                }
                catch
                {
                }

                // The swatch's "on" flag draws a thicker blue border; "#111111" is passed to
                // BrushOf along with each swatch colour.
                b.Background = SchedDrawing.BrushOf(col, "#111111");
                b.BorderBrush = on ? OnBg : Frozen("#33000000");
                b.BorderThickness = new Thickness(on ? 2.5 : 1);
                b.Click += (_, _) => _ = ActAsync("symColor", new { color = col });
                colors.Children.Add(b);
            }

            // The current colour is captured so the free colour dialog starts from it.
            var cur = S(c, "color");
            {
                var more = Btn("Màu khác...", "Chọn màu bất kỳ", () => PickColor(cur), 22);
                more.Margin = new Thickness(2, 0, 0, 4);
                colors.Children.Add(more);
                body.Children.Add(Field("Màu", colors));
            }

            // The page decides which settings appear: the dash list, widths, hatch and text each
            // show only when their key has the expected JSON type.
            if (c.TryGetProperty("dashes", out var das) && das.ValueKind == JsonValueKind.Array)
            {
                body.Children.Add(Field(
                    "Nét", Seg(das.EnumerateArray()
                        .Select(x => (S(x, "name"), B(x, "on"), (Action)(() => _ = ActAsync("symDash", new { id = S(x, "id") })))))));
            }

            if (c.TryGetProperty("ws", out var ws) && ws.ValueKind == JsonValueKind.Array)
            {
                body.Children.Add(Field(
                    "Dày (mm)", Seg(ws.EnumerateArray().Select(x =>
                    {
                        // Widths are shown with a Vietnamese decimal comma, e.g. 0.25 as "0,25",
                        // but sent as the numeric value.
                        var w = Dn(x, "w");
                        return (w.ToString("0.##", Vn), B(x, "on"), (Action)(() => _ = ActAsync("symW", new { w })));
                    }))));
            }

            if (c.TryGetProperty("hatch", out var ha) && (ha.ValueKind == JsonValueKind.True || ha.ValueKind == JsonValueKind.False))
            {
                body.Children.Add(Ck("Gạch chéo thay tô màu", ha.ValueKind == JsonValueKind.True, v => _ = ActAsync("symHatch", new { v })));
            }

            if (c.TryGetProperty("text", out var cx) && cx.ValueKind == JsonValueKind.String)
            {
                // Symbol text is typed through the queue and limited to 6 characters.
                body.Children.Add(Field("Chữ trong ký hiệu", Tb(cx.GetString() ?? "", "", v => Type("symText", "symText", new { v }), 24, maxLen: 6)));
            }
        }

        // Opens only when Pick asked for it and the popup is closed; an open popup keeps its
        // position while its content refreshes, placed 4 px right of the left panel.
        if (_pickWant && !PopSym.IsOpen)
        {
            PopSym.HorizontalOffset = BdLeft.ActualWidth + 4;
            PopSym.VerticalOffset = _pickY;
            PopSym.IsOpen = true;
        }
    }

    /// <summary>Nhóm nút liền nhau, mục đang chọn tô màu.</summary>
    private UIElement Seg(IEnumerable<(string Txt, bool On, Action Click)> items)
    {
        // Segmented buttons with 1 px separators between them but not before the first, e.g. three
        // items give button, bar, button, bar, button.
        var wrap = new StackPanel { Orientation = Orientation.Horizontal };
        var border = new Border { Child = wrap, BorderBrush = LineBd, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true };
        var first = true;
        foreach (var (txt, on, click) in items)
        {
            var b = new Button
            {
                Content = new TextBlock { Text = txt, FontSize = 11.5, Foreground = on ? Brushes.White : Frozen("#1F2D3A") },
                Height = 22,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0)
            };
            try
            {
                b.Style = (Style)FindResource("SeFlatBtn")!;
            }
            catch
            {
            }

            b.Background = on ? OnBg : Brushes.White;
            b.BorderBrush = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Click += (_, _) => click();
            if (!first) wrap.Children.Add(new Border { Width = 1, Background = LineBd });
            wrap.Children.Add(b);
            first = false;
        }

        return border;
    }

    /// <summary>Hộp chọn màu bất kỳ, bắt đầu từ màu đang dùng.</summary>
    private async void PickColor(string cur)
    {
        // An empty current colour falls back to "#111111"; an unparsable one falls back to black.
        Color start;
        try
        {
            start = (Color)ColorConverter.ConvertFromString(cur.Length > 0 ? cur : "#111111");
        }
        catch
        {
            start = Colors.Black;
        }

        _pickBusy = true;
        try
        {
            var dlg = new AdvancedColorDialog(start) { Owner = this };
            // Cancelling the dialog sends nothing; finally still lowers _pickBusy.
            if (dlg.ShowDialog() != true) return;
            var c = dlg.SelectedColor;
            // Lowercase hex without alpha, e.g. R 255, G 0, B 16 gives "#ff0010".
            var code = "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
            // Requests the popup again so BuildPick reopens it if it closed while the dialog was
            // up.
            _pickWant = true;
            await ActAsync("symColor", new { color = code });
        }
        finally
        {
            _pickBusy = false;
        }
    }

    /// <summary>
    /// A popup closed by the user tells the page the pick is over; closes caused by Render or by
    /// the colour dialog are skipped.
    /// </summary>
    private void PopSym_Closed(object sender, EventArgs e)
    {
        if (_pickBusy || _sync) return;
        _pickWant = false;
        _ = ActAsync("pickClose", null, rebuild: false);
    }

    private void BtPickClose_Click(object sender, RoutedEventArgs e)
    {
        // Only closes the popup; the Closed event then sends pickClose.
        _pickWant = false;
        PopSym.IsOpen = false;
    }

    private void TbPvW_TextChanged(object sender, TextChangedEventArgs e)
    {
        // IsLoaded skips text set while the window is still being built, before any session data
        // exists.
        if (_sync || !IsLoaded) return;
        // Accepts a comma or a dot and only 40 to 400, e.g. "112,5" is queued as "112.5";
        // unparsable or out-of-range text is ignored and the box keeps it.
        if (double.TryParse(TbPvW.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var px) && px is >= 40 and <= 400)
        {
            Type("pvW", "pvW", new { v = px.ToString(CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>
    /// Save keeps the current item; the copy button sends the same operation with create true.
    /// </summary>
    private async void BtSave_Click(object sender, RoutedEventArgs e) => await ActAsync("save", new { create = false });

    private async void BtCopy_Click(object sender, RoutedEventArgs e) => await ActAsync("save", new { create = true });

    private async void BtDel_Click(object sender, RoutedEventArgs e) => await ActAsync("del", null);

    /// <summary>
    /// Closing sends 'close' to the page through the Closed handler unless the page has already
    /// ended the session.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Esc đóng sổ ký hiệu nếu đang mở, không thì đóng hộp.
    /// Ctrl+Enter là lưu.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is always handled here: it closes the symbol popup first, and only closes the
        // window when no popup is open.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (PopSym.IsOpen)
            {
                _pickWant = false;
                PopSym.IsOpen = false;
            }
            else
            {
                Close();
            }
        }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Control is tested as one bit, so Ctrl+Shift+Enter also saves.
            e.Handled = true;
            _ = ActAsync("save", new { create = false });
        }
    }
}
