/*
 * Mirrors and edits the environment settings (time, date, location, weather, season, sound,
 * shadows, site lighting) held by a script module inside a WebView2 page. LoadAsync and
 * ChangeAsync call page functions and hand the returned JSON model to Render, which fills the
 * controls while _sync keeps the change handlers from echoing values back. Control events build
 * small nested dictionary patches that ChangeAsync serializes into a page call. Sliders go through
 * two one-shot timers: a 60 ms preview while dragging and a commit on release or 250 ms after
 * other changes. A 2 s poll and "envChanged" web messages reload the model. The static _cur allows
 * one window at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Plan;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.SceneEnv
{
    /// <summary>
    /// "Môi trường" — cổng WPF cho module SceneEnv trong iframe 3D.
    ///
    /// Cầm Toggle/Slider/ComboBox/TextBox và đẩy qua:
    ///   <c>window.bim4d.env.wpf.change(patch)</c>      patch áp + DUNG (trả model)
    ///   <c>window.bim4d.env.wpf.preview(patch)</c>     patch chỉ ÁP (kéo thanh giờ mượt)
    ///   <c>window.bim4d.env.wpf.model()</c>            model
    ///   <c>window.bim4d.env.wpf.energyTsv()</c>        TSV cho Data Studio
    /// </summary>
    public partial class EnvWIN : Window
    {
        /// <summary>
        /// ComboBox item pairing the value sent in patches with the shown label; ToString returns
        /// Label so the list displays it, while SetCb and the change handlers work on Value.
        /// </summary>
        public sealed class Opt
        {
            public Opt(string v, string l) { Value = v; Label = l; }
            public string Value { get; }
            public string Label { get; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Vn formats numbers shown to the user (comma decimal separator); Inv is used for every
        /// value sent to the page or parsed from it, which is why CommitTb turns commas into dots.
        /// </summary>
        static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Keyed by the weather button's Uid; BtWx_Click sends the whole inner dictionary as one
        /// weather patch, so cloud, rain, fogVis and windSpeed are all replaced together.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, object>> Presets = new Dictionary<string, Dictionary<string, object>>
        {
            ["clear"] = new Dictionary<string, object> { ["cloud"] = 0d, ["rain"] = 0d, ["fogVis"] = 0d, ["windSpeed"] = 3d },
            ["partly"] = new Dictionary<string, object> { ["cloud"] = 0.35, ["rain"] = 0d, ["fogVis"] = 0d, ["windSpeed"] = 4d },
            ["cloudy"] = new Dictionary<string, object> { ["cloud"] = 0.75, ["rain"] = 0d, ["fogVis"] = 0d, ["windSpeed"] = 5d },
            ["rain"] = new Dictionary<string, object> { ["cloud"] = 0.9, ["rain"] = 0.65, ["fogVis"] = 0d, ["windSpeed"] = 6d },
            ["storm"] = new Dictionary<string, object> { ["cloud"] = 1d, ["rain"] = 1d, ["fogVis"] = 0d, ["windSpeed"] = 15d },
            ["fog"] = new Dictionary<string, object> { ["cloud"] = 0.6, ["rain"] = 0d, ["fogVis"] = 400d, ["windSpeed"] = 1d }
        };

        /// <summary>
        /// The single open window; Open replaces it when asked for a different WebView, and the
        /// Closed handler clears it only if it still points at this instance.
        /// </summary>
        static EnvWIN _cur;
        readonly CoreWebView2 _core;
        /// <summary>
        /// _sync is true during Render so control events raised by programmatic updates send
        /// nothing; _busy is true while ChangeAsync waits, and reloads are skipped meanwhile so a
        /// stale model cannot overwrite the change in flight.
        /// </summary>
        bool _sync, _busy;
        JsonElement _set;                              // model hiện hành
        readonly DispatcherTimer _tick;
        /// <summary>
        /// Sliders whose thumb is being dragged; SetSl leaves them alone and the poll and message
        /// reloads are skipped while any are present.
        /// </summary>
        readonly HashSet<Slider> _dragging = new HashSet<Slider>();
        /// <summary>
        /// Holds "Uid=text" of the last committed text box, so the focus loss that follows an Enter
        /// commit does not send the same value twice.
        /// </summary>
        string _lastTb;
        /// <summary>
        /// Text box whose next LostFocus must not commit, set when Escape abandons an edit.
        /// </summary>
        TextBox _skipTb;

        /// <summary>
        /// Built only through Open; fills the fixed option lists, wires slider drag events and the
        /// three timers, and subscribes to page messages until the window closes.
        /// </summary>
        EnvWIN(CoreWebView2 core, string title)
        {
            _core = core;
            InitializeComponent();
            TxtTitle.Text = title;

            // Nguồn giá trị cho các ComboBox
            CbRain.ItemsSource = new List<Opt> { new Opt("0", "Không"), new Opt("0.3", "Nhỏ"), new Opt("0.65", "Vừa"), new Opt("1", "To") };
            // Visibility values in metres as strings; Render sends 0 for any non-positive fogVis
            // so it matches the first option.
            CbFog.ItemsSource = new List<Opt> { new Opt("0", "Xa"), new Opt("3000", "3 km"), new Opt("1000", "1 km"), new Opt("400", "400 m"), new Opt("150", "150 m") };
            // Values are the index times 45 in order, e.g. the fourth entry gets "135", matching
            // the rounding in Render.
            CbWdir.ItemsSource = new[] { "Bắc", "Đông Bắc", "Đông", "Đông Nam", "Nam", "Tây Nam", "Tây", "Tây Bắc" }
                .Select((n, i) => new Opt((i * 45).ToString(Inv), n)).ToList();
            CbSeason.ItemsSource = new List<Opt> {
                new Opt("lib", "Như thư viện"), new Opt("auto", "Theo ngày (tự động)"),
                new Opt("spring", "Xuân"), new Opt("summer", "Hạ"), new Opt("autumn", "Thu"), new Opt("winter", "Đông") };
            CbShq.ItemsSource = new List<Opt> { new Opt("1024", "Nhẹ"), new Opt("2048", "Vừa"), new Opt("4096", "Nét") };
            CbLtMode.ItemsSource = new List<Opt> { new Opt("dark", "Khi trời tối"), new Opt("fixed", "Theo giờ") };

            // The style is applied only when the resource is found; otherwise the radio buttons
            // keep their default look.
            foreach (var rb in new[] { RbAuto, RbMan })
                if (TryFindResource("RadioButtonStyle") is Style s) rb.Style = s;

            // Thanh trượt: kéo thì CHỈ áp (preview), thả thì DUNG (commit)
            foreach (var sl in new[] { SlHour, SlCloud, SlVol, SlMoon, SlLtReal })
            {
                // Thumb drag events bubble up from the slider's template, so adding handlers on
                // the slider catches them.
                sl.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging.Add(sl)));
                // On release the final value is committed almost at once: an interval of 0 becomes
                // 1 ms in QueueCommit.
                sl.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _dragging.Remove(sl); QueueCommit(sl.Uid, sl.Value, 0); }));
            }

            // Đổi từ nguồn khác: hỏi lại model mỗi 2 s
            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Polls for changes made elsewhere, but not while hidden, committing, dragging or
            // typing in a box of this window, so user input is never replaced mid-edit.
            _tick.Tick += async (_, _) => { if (IsVisible && !_busy && _dragging.Count == 0 && !IsKeyboardFocusWithinTextBox()) await LoadAsync(); };

            _commit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // One-shot: it stops itself and clears _pending before awaiting, so a value queued
            // during the call waits for the next tick instead of being lost.
            _commit.Tick += async (_, _) => { _commit.Stop(); if (_pending is var h && h is not null) { _pending = null; await ChangeAsync(SliderPatch(h.Value.Uid, h.Value.V)); } };

            _prev = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            // Preview leaves _pending in place and is not awaited; a later QueueCommit overwrites
            // it with the final value.
            _prev.Tick += (_, _) => { _prev.Stop(); if (_pending is var h && h is not null) PreviewAsync(SliderPatch(h.Value.Uid, h.Value.V)); };

            // Subscription failures are swallowed, leaving the window working on polling alone.
            try { _core.WebMessageReceived += OnWebMessage; } catch { }
            Closed += (_, _) =>
            {
                // Stops all timers and detaches from the WebView so a closed window no longer
                // reacts or calls the page.
                _tick.Stop(); _commit.Stop(); _prev.Stop();
                try { _core.WebMessageReceived -= OnWebMessage; } catch { }
                if (ReferenceEquals(_cur, this)) _cur = null;
            };
        }

        /// <summary>
        /// Một cửa sổ duy nhất cho mỗi vùng 3D. <paramref name="title"/> chỉ là chữ trên đầu
        /// (mặc định "Môi trường").
        /// </summary>
        public static async void Open(CoreWebView2 core, bool toggle, bool close, string title = null)
        {
            // A missing WebView means nothing to show, so no window is created.
            if (core == null) return;
            try
            {
                // The same WebView already has a window: close it when asked to close, or toggle
                // while it is visible; otherwise bring it forward and reload.
                if (_cur != null && ReferenceEquals(_cur._core, core))
                {
                    if (close || (toggle && _cur.IsVisible)) { _cur.Close(); return; }
                    _cur.Activate(); await _cur.LoadAsync(); return;
                }
                // A close request with no matching window does nothing.
                if (close) return;
                // A window bound to another WebView is closed first; _cur is cleared beforehand so
                // only the new window is tracked.
                if (_cur != null) { var old = _cur; _cur = null; old.Close(); }

                var w = new EnvWIN(core, string.IsNullOrEmpty(title) ? "Môi trường" : title);
                try { w.Owner = Application.Current?.MainWindow; } catch { }
                // _cur is set before the first await so a second Open during loading finds this
                // window and does not make another.
                _cur = w;
                w.Show();
                await w.LoadAsync();
                // Polling starts only after the first load attempt, whatever its result.
                w._tick.Start();
            }
            catch (Exception ex) { try { App.WriteErrorLog("EnvWIN.Open", ex); } catch { } }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A message that cannot be read as a string is dropped.
            string s; try { s = e.TryGetWebMessageAsString(); } catch { return; }
            // A plain substring check on the raw text, not a JSON parse; any message containing
            // the quoted word "envChanged" triggers a reload.
            if (string.IsNullOrEmpty(s) || s.IndexOf("\"envChanged\"", StringComparison.Ordinal) < 0) return;
            // The reload is marshalled onto the window's dispatcher and skipped while a change is
            // pending or a slider is being dragged.
            Dispatcher.BeginInvoke(new Action(async () => { if (!_busy && _dragging.Count == 0) await LoadAsync(); }));
        }

        /// <summary>
        /// Only text boxes inside this window count; focus in another window does not pause
        /// polling.
        /// </summary>
        bool IsKeyboardFocusWithinTextBox()
            => Keyboard.FocusedElement is TextBox tb && IsAncestorOf(tb);

        // ---- gọi sang trang 3D ------------------------------------------------------------

        async Task LoadAsync()
        {
            // The script checks each level of the page object and yields null when the module is
            // absent.
            var m = await PageCall.CallAsync(_core, "window.bim4d && window.bim4d.env && window.bim4d.env.wpf ? window.bim4d.env.wpf.model() : null", 8000);
            // Anything but a JSON object is treated as the page not being ready yet.
            if (m is { ValueKind: JsonValueKind.Object } mm) Render(mm);
            else TxtStatus.Text = "Vùng 3D chưa sẵn sàng.";
        }

        async Task ChangeAsync(object patch)
        {
            // _busy stays set until the call finishes or fails, even when the call throws.
            _busy = true;
            try
            {
                // The patch dictionaries serialize to a JSON object literal placed straight into
                // the script; the returned model is rendered so the controls show what the page
                // accepted.
                var r = await PageCall.CallAsync(_core, "window.bim4d.env.wpf.change(" + JsonSerializer.Serialize(patch) + ")", 20000);
                if (r is { ValueKind: JsonValueKind.Object } mm) Render(mm);
            }
            catch (Exception) { }
            finally { _busy = false; }
        }

        async Task PreviewAsync(object patch)
        {
            // Fire-and-forget: the result is ignored and every level is checked so a missing
            // module fails quietly.
            try { await _core.ExecuteScriptAsync("window.bim4d && window.bim4d.env && window.bim4d.env.wpf && window.bim4d.env.wpf.preview(" + JsonSerializer.Serialize(patch) + ")"); }
            catch (Exception) { }
        }

        // ---- helpers --------------------------------------------------------------------

        static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        /// <summary>
        /// Only a JSON true counts; missing keys, false or other kinds give false.
        /// </summary>
        static bool B(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        /// <summary>
        /// Missing or non-numeric values fall back to d, which Render uses for defaults such as
        /// volume 60 or shadow quality 2048.
        /// </summary>
        static double D(JsonElement e, string k, double d = 0) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
        /// <summary>
        /// Returns a default element (ValueKind Undefined) when the key is missing or not an
        /// object; callers check ValueKind where an absent section matters.
        /// </summary>
        static JsonElement O(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
        static string Num(double x, string fmt = "0.###") => x.ToString(fmt, Vn);

        // Không đụng TextBox đang gõ (gõ dở thì ra app khác về không được ghi đè)
        void SetTb(TextBox tb, string text) { if (!tb.IsKeyboardFocusWithin) tb.Text = text; }
        /// <summary>
        /// A slider under the mouse keeps the user's position instead of jumping to the model's
        /// value.
        /// </summary>
        void SetSl(Slider sl, double v) { if (!_dragging.Contains(sl)) sl.Value = v; }
        static void SetCb(ComboBox cb, string v)
        {
            // Only lists of Opt are handled; any other source leaves the selection unchanged.
            if (cb.ItemsSource is not IEnumerable<Opt> opts) return;
            var list = opts.ToList();
            var hit = list.FirstOrDefault(o => o.Value == v);
            // Without an exact string match a numeric value picks the nearest option, non-numeric
            // options counting as 0; e.g. rain 0.5 against 0, 0.3, 0.65 and 1 gives distances 0.5,
            // 0.2, 0.15, 0.5 and selects 0.65. Ties go to the earlier option.
            if (hit is null && double.TryParse(v, NumberStyles.Float, Inv, out var dv))
                hit = list.OrderBy(o => Math.Abs((double.TryParse(o.Value, NumberStyles.Float, Inv, out var ov) ? ov : 0) - dv)).FirstOrDefault();
            // No match for a non-numeric value sets null, clearing the selection.
            cb.SelectedItem = hit;
        }

        void Render(JsonElement m)
        {
            // Every control set below raises its change event; _sync makes those handlers return
            // without sending a patch.
            _sync = true;
            try
            {
                var set = O(m, "set"); _set = set.Clone();
                var weather = O(set, "weather"); var loc = O(set, "loc"); var light = O(set, "light");
                bool on = B(set, "on");

                // When the module is off, the main panel is disabled and dimmed but still shows
                // its values.
                CkOn.IsChecked = on; PnMain.IsEnabled = on; PnMain.Opacity = on ? 1 : 0.55;

                SetSl(SlHour, D(set, "hour")); TxtHour.Text = S(m, "hourText");
                // The date is not replaced while the date picker has keyboard focus.
                if (DateTime.TryParseExact(S(m, "date"), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var dt) && !DpDate.IsKeyboardFocusWithin)
                    DpDate.SelectedDate = dt;
                CkF4d.IsChecked = B(set, "follow4d");
                // Day/night following can only be changed while following the 4D date is on.
                CkDn4d.IsChecked = B(set, "dayNight4d"); CkDn4d.IsEnabled = B(set, "follow4d");

                bool auto = S(loc, "mode") == "auto";
                RbAuto.IsChecked = auto; RbMan.IsChecked = !auto;
                // places[] chỉ dựng lại danh sách khi số địa điểm đổi
                if (m.TryGetProperty("places", out var places) && places.ValueKind == JsonValueKind.Array
                    && (CbPlace.ItemsSource is not List<Opt> pl || pl.Count != places.GetArrayLength() + 1))
                {
                    // Entry "-1" stands for manual coordinates; real places get their array index
                    // as the value.
                    var items = new List<Opt> { new Opt("-1", "Nhập tay") };
                    int k = 0; foreach (var p in places.EnumerateArray()) items.Add(new Opt(k++.ToString(Inv), p.GetString() ?? ""));
                    CbPlace.ItemsSource = items;
                }
                // A missing placeIdx defaults to -1, selecting manual entry.
                SetCb(CbPlace, ((int)D(m, "placeIdx", -1)).ToString(Inv));
                // Place and coordinates can be edited only in manual location mode.
                RowPlace.IsEnabled = RowLatLon.IsEnabled = !auto;
                RowPlace.Opacity = RowLatLon.Opacity = auto ? 0.5 : 1;

                SetTb(TbLat, Num(D(loc, "lat"), "0.####")); SetTb(TbLon, Num(D(loc, "lon"), "0.####")); SetTb(TbTz, Num(D(loc, "tz"), "0.#"));
                TxtLocNote.Text = S(m, "locNote");

                // The model stores cloud as a fraction and the slider as a percentage, e.g. 0.35
                // becomes 35.
                SetSl(SlCloud, Math.Round(D(weather, "cloud") * 100)); TxtCloud.Text = Math.Round(D(weather, "cloud") * 100).ToString(Vn) + "%";
                SetCb(CbRain, D(weather, "rain").ToString(Inv));
                SetCb(CbFog, (D(weather, "fogVis") > 0 ? D(weather, "fogVis") : 0).ToString(Inv));
                // Snaps the wind direction to the nearest 45° option: 350 gives 7.78, rounded to
                // 8, modulo 8 is 0, so "0"; 200 gives 4.44, then 4, so "180". Math.Round rounds
                // halves to even, so 22.5 gives 0.
                SetCb(CbWdir, (Math.Round(D(weather, "windFrom") / 45) % 8 * 45).ToString(Inv));
                SetTb(TbWspd, Num(D(weather, "windSpeed"), "0.#")); TxtWlv.Text = "cấp " + D(m, "wlv").ToString(Vn);
                SetTb(TbClim, Num(D(weather, "craneLimit"), "0.#")); TxtClimLv.Text = "cấp " + D(m, "climLv").ToString(Vn);
                // Drift counts as on unless the weather object holds an explicit false, so a
                // missing key shows as checked.
                CkDrift.IsChecked = weather.ValueKind != JsonValueKind.Object || !weather.TryGetProperty("drift", out var dr) || dr.ValueKind != JsonValueKind.False;
                // The warning banner is shown only when the model sends non-empty warning text.
                var warn = S(m, "warn"); TxtWarn.Text = warn; BdWarn.Visibility = warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

                // A missing or empty season selects the "lib" option.
                SetCb(CbSeason, S(set, "season").Length > 0 ? S(set, "season") : "lib");
                var snd = O(set, "sound");
                CkSnd.IsChecked = snd.ValueKind == JsonValueKind.Object && B(snd, "on");
                // Without a sound object the volume shows 60; the label reads the slider so it
                // matches a thumb left in place by SetSl.
                SetSl(SlVol, snd.ValueKind == JsonValueKind.Object ? D(snd, "vol", 60) : 60); TxtVol.Text = Math.Round(SlVol.Value).ToString(Vn) + "%";
                CkSh.IsChecked = B(set, "shadows");
                SetCb(CbShq, D(set, "shadowQ", 2048).ToString(Inv));
                CkStars.IsChecked = B(set, "stars");
                // Moon is a 0–1 fraction shown as a percentage.
                SetSl(SlMoon, Math.Round(D(set, "moon") * 100)); TxtMoon.Text = Math.Round(D(set, "moon") * 100).ToString(Vn) + "%";
                TxtInfo.Text = S(m, "info");

                CkLtOn.IsChecked = B(light, "on"); CkLtCrane.IsChecked = B(light, "crane");
                CkLtFence.IsChecked = B(light, "fence"); CkLtGlow.IsChecked = B(light, "glow");
                // The window-light percentage can only be edited while window lights are on.
                CkLtWin.IsChecked = B(light, "win"); SetTb(TbLtWinPct, Num(D(light, "winPct"), "0")); TbLtWinPct.IsEnabled = B(light, "win");
                SetCb(CbLtMode, S(light, "mode").Length > 0 ? S(light, "mode") : "dark");
                // On and off hours can be edited only in "fixed" mode.
                bool fixedMode = S(light, "mode") == "fixed";
                SetTb(TbLtOnAt, Num(D(light, "onAt"), "0.#")); SetTb(TbLtOffAt, Num(D(light, "offAt"), "0.#"));
                TbLtOnAt.IsEnabled = TbLtOffAt.IsEnabled = fixedMode;
                SetSl(SlLtReal, D(light, "real")); TxtLtReal.Text = Math.Round(SlLtReal.Value).ToString(Vn);

                // Đổ bóng theo số cụm đèn, không vượt trần shadowCap (mặc định 8)
                int ccap = (int)D(m, "shadowCap", 8);
                var shOpts = new List<Opt> { new Opt("0", "Không") };
                foreach (var n in new[] { 2, 4, 8 }) if (n <= ccap) shOpts.Add(new Opt(n.ToString(Inv), n + " cụm đèn"));
                // The list is rebuilt only when its option count changes, so an unchanged cap
                // keeps the current items.
                if (CbLtSh.ItemsSource is not List<Opt> cur || cur.Count != shOpts.Count) CbLtSh.ItemsSource = shOpts;
                SetCb(CbLtSh, Math.Min(D(light, "shadowN"), ccap).ToString(Inv));
                // Light shadows can be chosen only while general shadows are on.
                RowLtSh.IsEnabled = B(set, "shadows");
                RowLtSh.Opacity = B(set, "shadows") ? 1 : 0.5;
                RowLtSh.ToolTip = "Số cụm đèn công trường đổ bóng thật ban đêm (cột đèn pha, giàn đèn quan trọng nhất). Cần bật Bóng đổ. Đèn hiện hữu (đèn đường có sẵn) và đèn cẩu tháp không đổ bóng. Nhiều đèn đổ bóng thì máy chạy nặng hơn." + (ccap < 8 ? " Máy này tối đa " + ccap + " cụm đèn đổ bóng (giới hạn của card đồ hoạ)." : "");

                var sig = O(light, "sig");
                SetTb(TbSgG, Num(D(sig, "g"), "0")); SetTb(TbSgY, Num(D(sig, "y"), "0")); SetTb(TbSgR, Num(D(sig, "r"), "0"));
                CkLtPlan.IsChecked = B(light, "plan");
                TxtLtInfo.Text = S(m, "light");

                // The 4D wording appears only when the model reports simulation running and the
                // settings follow the 4D date.
                TxtStatus.Text = (B(m, "sim") && B(set, "follow4d")) ? "Đang theo ngày mô phỏng 4D. Đổi là áp dụng ngay, lưu theo dự án." : "Đổi là áp dụng ngay, lưu theo dự án.";
            }
            catch (Exception) { }
            finally { _sync = false; }
        }

        // ---- đổi & kéo ------------------------------------------------------------------

        static object Light(string k, object v) => new Dictionary<string, object> { ["light"] = new Dictionary<string, object> { [k] = v } };
        static object Weather(string k, object v) => new Dictionary<string, object> { ["weather"] = new Dictionary<string, object> { [k] = v } };
        static object Top(string k, object v) => new Dictionary<string, object> { [k] = v };

        /// <summary>
        /// Converts a slider value to model units: hour snaps to 5-minute steps (13.46 × 12 =
        /// 161.52, rounded 162, /12 = 13.5); cloud goes from percent to fraction; moon snaps to 5 %
        /// then to a fraction (37 becomes 0.35); volume also sends the sound checkbox state; light
        /// level is sent as an integer.
        /// </summary>
        object SliderPatch(string uid, double v) => uid switch
        {
            "hour"    => Top("hour", Math.Round(v * 12) / 12),
            "cloud"   => Weather("cloud", Math.Round(v) / 100),
            "moon"    => Top("moon", Math.Round(v / 5) * 5 / 100),
            "vol"     => Top("sound", new Dictionary<string, object> { ["on"] = CkSnd.IsChecked == true, ["vol"] = Math.Round(v / 5) * 5 }),
            "lt.real" => Light("real", (int)Math.Round(v)),
            _         => Top(uid, v)
        };

        readonly DispatcherTimer _commit;
        DispatcherTimer _prev;
        (string Uid, double V)? _pending;

        /// <summary>
        /// Keeps only the latest slider value and cancels any pending preview, so a commit replaces
        /// it; a new call restarts the countdown.
        /// </summary>
        void QueueCommit(string uid, double v, int ms)
        {
            _pending = (uid, v);
            _prev.Stop(); _commit.Stop();
            _commit.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms));
            _commit.Start();
        }

        void Sl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignored while Render sets the slider, so loading a model does not send it straight
            // back.
            if (_sync || sender is not Slider sl) return;

            // Hiện số ngay (mượt) + preview nhẹ lúc đang kéo (60 ms)
            switch (sl.Uid)
            {
                // Same 5-minute rounding as SliderPatch: 13.46 becomes 13.5, so h = 13, m = 30 and
                // the label reads "13:30".
                case "hour": { var hh = Math.Round(sl.Value * 12) / 12; int h = (int)Math.Floor(hh), m = (int)Math.Round((hh - h) * 60); TxtHour.Text = $"{h:00}:{m:00}"; break; }
                case "cloud": TxtCloud.Text = Math.Round(sl.Value).ToString(Vn) + "%"; break;
                case "moon": TxtMoon.Text = Math.Round(sl.Value).ToString(Vn) + "%"; break;
                case "vol": TxtVol.Text = Math.Round(sl.Value).ToString(Vn) + "%"; break;
                case "lt.real": TxtLtReal.Text = Math.Round(sl.Value).ToString(Vn); break;
            }
            if (_dragging.Contains(sl))
            {
                // Only hour, cloud and moon preview while dragging; volume and light level just
                // update their labels and are sent when the drag completes.
                if (sl.Uid is "hour" or "cloud" or "moon") { _pending = (sl.Uid, sl.Value); _prev.Stop(); _prev.Start(); }
                return;
            }

            // Ghi 250 ms sau (thả, không trong lúc kéo)
            QueueCommit(sl.Uid, sl.Value, 250);
        }

        // ---- xử lý chung ----------------------------------------------------------------

        async void Ck_Click(object sender, RoutedEventArgs e)
        {
            if (_sync || sender is not CheckBox ck) return;
            var on = ck.IsChecked == true;
            // A Uid prefixed "lt." becomes a key in the light section with the prefix removed,
            // e.g. "lt.crane" sets light.crane.
            object patch = ck.Uid switch
            {
                "drift" => Weather("drift", on),
                "sound" => Top("sound", new Dictionary<string, object> { ["on"] = on, ["vol"] = Math.Round(SlVol.Value) }),
                _ when ck.Uid.StartsWith("lt.", StringComparison.Ordinal) => Light(ck.Uid[3..], on),
                _ => Top(ck.Uid, on)
            };
            await ChangeAsync(patch);
        }

        async void Cb_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_sync || sender is not ComboBox cb || cb.SelectedItem is not Opt o) return;
            // Values that parse as numbers are sent as numbers, others as strings.
            object val = double.TryParse(o.Value, NumberStyles.Float, Inv, out var n) ? n : (object)o.Value;
            object patch = cb.Uid switch
            {
                "rain" or "fogVis" or "windFrom" => Weather(cb.Uid, val),
                "season" => Top("season", o.Value),
                "shadowQ" => Top("shadowQ", val),
                "lt.mode" => Light("mode", o.Value),
                "lt.shadowN" => Light("shadowN", val),
                _ => Top(cb.Uid, val)
            };
            await ChangeAsync(patch);
        }

        async void CbPlace_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_sync || CbPlace.SelectedItem is not Opt o) return;
            // The value parses as an integer because Render builds the place list from "-1" and
            // array indices.
            await ChangeAsync(new Dictionary<string, object> { ["loc"] = new Dictionary<string, object> { ["placeIdx"] = int.Parse(o.Value, Inv) } });
        }

        async void RbLoc_Click(object sender, RoutedEventArgs e)
        {
            if (_sync) return;
            // Sends only the mode; coordinates are left as they are.
            await ChangeAsync(new Dictionary<string, object> { ["loc"] = new Dictionary<string, object> { ["mode"] = RbAuto.IsChecked == true ? "auto" : "manual" } });
        }

        async void DpDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_sync || DpDate.SelectedDate is not { } d) return;
            await ChangeAsync(Top("date", d.ToString("yyyy-MM-dd", Inv)));
        }

        /// <summary>
        /// Sends an empty date string without checking _sync.
        /// </summary>
        async void BtToday_Click(object sender, RoutedEventArgs e) => await ChangeAsync(Top("date", ""));

        async void BtWx_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Uid is not a preset key do nothing.
            if (sender is Button b && Presets.TryGetValue(b.Uid, out var patch))
                await ChangeAsync(new Dictionary<string, object> { ["weather"] = patch });
        }

        // TextBox ô số: Enter hoặc mất tiêu điểm thì ghi
        async void Tb_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Escape marks the box so the focus loss it causes does not commit, then reloads; with
            // focus gone, SetTb may replace the abandoned text.
            if (e.Key == Key.Enter) { e.Handled = true; await CommitTb(tb); }
            else if (e.Key == Key.Escape) { e.Handled = true; _skipTb = tb; Keyboard.ClearFocus(); await LoadAsync(); }
        }
        async void Tb_Lost(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Consumes the skip mark set by Escape so only that one focus loss is ignored.
            if (ReferenceEquals(_skipTb, tb)) { _skipTb = null; return; }
            await CommitTb(tb);
        }
        async Task CommitTb(TextBox tb)
        {
            if (_sync) return;
            // Accepts a comma as the decimal separator, matching the vi-VN display format.
            var raw = tb.Text.Trim().Replace(',', '.');
            // Text that is not a number is discarded by reloading the model, which restores the
            // shown value.
            if (!double.TryParse(raw, NumberStyles.Float, Inv, out var v)) { await LoadAsync(); return; }
            var key = tb.Uid + "=" + raw;
            // The same text is sent again only while the box still has focus (pressing Enter
            // twice); the LostFocus after an Enter with unchanged text is dropped.
            if (_lastTb == key && !tb.IsKeyboardFocusWithin) return;
            _lastTb = key;
            object patch = tb.Uid switch
            {
                "lat" or "lon" => new Dictionary<string, object> { ["loc"] = new Dictionary<string, object> { ["mode"] = "manual", [tb.Uid] = v, ["place"] = "" } },
                "tz" => new Dictionary<string, object> { ["loc"] = new Dictionary<string, object> { ["mode"] = "manual", ["tz"] = v } },
                "windSpeed" or "craneLimit" => Weather(tb.Uid, v),
                "lt.winPct" or "lt.onAt" or "lt.offAt" => Light(tb.Uid[3..], v),
                _ when tb.Uid.StartsWith("sig.", StringComparison.Ordinal) => new Dictionary<string, object> { ["light"] = new Dictionary<string, object> { ["sig"] = new Dictionary<string, object> { [tb.Uid[4..]] = v } } },
                _ => Top(tb.Uid, v)
            };
            await ChangeAsync(patch);
        }

        // ---- Energy TSV cho Data Studio --------------------------------------------------

        async void BtEnergy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the page's TSV text to the clipboard; an empty or non-string result
                // counts as failure.
                var r = await PageCall.CallAsync(_core, "window.bim4d.env.wpf.energyTsv()", 10000);
                var tsv = r is { ValueKind: JsonValueKind.String } ? r.Value.GetString() ?? "" : "";
                if (tsv.Length == 0) { TxtCopied.Text = "Không chép được"; return; }
                Clipboard.SetText(tsv);
                TxtCopied.Text = "Đã chép";
            }
            catch (Exception) { TxtCopied.Text = "Không chép được"; }
            // The success or failure note is cleared after 2 s either way.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { t.Stop(); TxtCopied.Text = ""; };
            t.Start();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window only when focus is not in a text box; there Tb_KeyDown uses
            // it to cancel the edit.
            if (e.Key == Key.Escape && Keyboard.FocusedElement is not TextBox) { e.Handled = true; Close(); }
        }
    }
}
