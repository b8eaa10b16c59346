/*
 * Edits object styles for one plan view: category line assignments, reusable line styles and dash
 * patterns, all held by a script model inside the view's page. Every read and every edit goes
 * through RunAsync, which takes the gate, evaluates an expression against the page's style shim,
 * unwraps the JSON and hands it to ApplyRaw. ApplyRaw decides whether to apply, retry or only
 * report, then ApplyModel rewrites the three row collections in place so existing row objects and
 * selection survive. Row edits come back through OnRowEdited as act operations, and their returned
 * model is always applied. Two one-shot timers debounce plan-state changes and poll while the page
 * is still loading.
 */
using GalvoFen.Helps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace GalvoFen.Plan
{
    /// <summary>
    /// Quản lý Kiểu Đối tượng (Object Styles): Danh mục loại cấu kiện · Nét kéo dài · Mẫu nét.
    /// </summary>
    public partial class ObjStylesWIN : Window
    {
        /// <summary>
        /// The single window instance; it is cleared in the Closed handler only while it still
        /// points at that window.
        /// </summary>
        private static ObjStylesWIN _open;

        private const string DefaultStatus = "Đổi là có hiệu lực ngay. F2 đổi tên, Delete xoá, Ctrl+Z hoàn tác, Ctrl+Y làm lại.";
        /// <summary>
        /// The first request calls begin(); on success it returns the model, otherwise it returns
        /// begin's own result, so ApplyRaw sees ok false and can show its reason.
        /// </summary>
        private const string BeginExpr = "(function(){ var b = o.wpf.begin(); return b && b.ok ? o.wpf.model() : b; })()";
        private const string ModelExpr = "o.wpf.model()";

        /// <summary>
        /// The plan view whose page is evaluated, whose state events trigger refreshes and whose
        /// closing closes this window.
        /// </summary>
        private readonly PlanViewTabUC _uc;
        /// <summary>
        /// Debounce timer for plan-state changes: each change restarts it, so a burst produces one
        /// refresh 300 ms after the last event.
        /// </summary>
        private readonly DispatcherTimer _stateTimer;
        /// <summary>
        /// Poll timer used by ScheduleRetry while the page or model is not ready; like the state
        /// timer it stops itself on each tick.
        /// </summary>
        private readonly DispatcherTimer _retryTimer;
        private readonly ObservableCollection<OsCatRow> _cats = new ObservableCollection<OsCatRow>();
        private readonly ObservableCollection<OsLineRow> _lines = new ObservableCollection<OsLineRow>();
        private readonly ObservableCollection<OsPatRow> _pats = new ObservableCollection<OsPatRow>();
        /// <summary>
        /// Filtered view over the category rows; CatFilter hides collapsed group members and
        /// applies the search text.
        /// </summary>
        private readonly ICollectionView _catView;
        /// <summary>
        /// Allows one evaluation at a time, so a background refresh and an action result cannot
        /// interleave and apply out of order.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Width option lists cached by their sorted width text, so rows with the same width set
        /// share one list instance.
        /// </summary>
        private readonly Dictionary<string, List<OsOpt>> _widthLists = new Dictionary<string, List<OsOpt>>();
        /// <summary>
        /// Option lists are kept as the same instances across loads when their content is unchanged
        /// (see Shared), so bound combo boxes keep their items source.
        /// </summary>
        private List<OsOpt> _lineOpts = new List<OsOpt>();
        private List<OsOpt> _siteOpts = new List<OsOpt>();
        private List<OsOpt> _patOpts = new List<OsOpt>();
        private List<OsOpt> _lineOptsMix = new List<OsOpt>();
        private List<OsOpt> _siteOptsMix = new List<OsOpt>();
        /// <summary>
        /// Open or closed state the user has chosen per group id; groups missing here fall back to
        /// the default in IsOpen.
        /// </summary>
        private readonly Dictionary<string, bool> _gOpen = new Dictionary<string, bool>();
        /// <summary>
        /// Group header rows from the last load, keyed by each group entry's cat value, so
        /// ToggleGroup can update a header's Expanded flag without scanning.
        /// </summary>
        private Dictionary<string, OsCatRow> _gHeader = new Dictionary<string, OsCatRow>();
        /// <summary>
        /// _begun switches refreshes from BeginExpr to ModelExpr after the first ok model; _closed
        /// stops work that finishes after the window closed.
        /// </summary>
        private bool _begun, _closed;
        /// <summary>
        /// Consecutive retries; reset to 0 once a fully loaded model applies, and ScheduleRetry
        /// gives up after 12.
        /// </summary>
        private int _tries;

        // Chuỗi mô hình lần nạp trước: trùng thì bỏ qua
        private string _lastRaw = "";

        // ============ MỞ / ĐÓNG ============

        /// <summary>
        /// Mỗi lúc chỉ một cửa sổ; mở lại trên cùng view thì đưa cửa sổ đang mở lên trên.
        /// </summary>
        public static void Open(PlanViewTabUC uc)
        {
            // Any failure while opening is logged and swallowed, so callers never see an
            // exception.
            try
            {
                if (_open != null)
                {
                    // Same view: bring the existing window forward instead of creating another; a
                    // different view closes the old window first.
                    if (ReferenceEquals(_open._uc, uc))
                    {
                        // Đang mở trên đúng view này: đưa lên trên
                        if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                        _open.Activate();
                        return;
                    }

                    _open.Close();
                }

                var w = new ObjStylesWIN(uc);
                // Owner is set on a best-effort basis, falling back to the application's main
                // window when the view has no window.
                try { w.Owner = Window.GetWindow(uc) ?? Application.Current?.MainWindow; } catch { }
                // Recorded before Show so a second Open call during showing finds this instance.
                _open = w;
                w.Show();
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("ObjStylesWIN.Open", ex); } catch { }
            }
        }

        private ObjStylesWIN(PlanViewTabUC uc)
        {
            _uc = uc;

            InitializeComponent();

            Title = "Object Styles";

            // The default view is what the grid binds to, so the filter set here is the one the
            // grid honours.
            _catView = CollectionViewSource.GetDefaultView(_cats);
            _catView.Filter = CatFilter;
            GridCats.ItemsSource = _catView;
            GridLines.ItemsSource = _lines;
            GridPats.ItemsSource = _pats;

            TxtStatus.Text = DefaultStatus;
            // Handlers are added with handledEventsToo set to true, so the row under the mouse is
            // selected even when a cell control has already handled the click.
            foreach (var g in new[] { GridCats, GridLines, GridPats })
            {
                g.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectRowUnderMouse), true);
                g.AddHandler(UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(SelectRowUnderMouse), true);
            }
            // SelectionChanged also bubbles up from the grids and combo boxes inside the tabs;
            // only a real tab switch resets the status text.
            Tabs.SelectionChanged += (s, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, Tabs)) TxtStatus.Text = DefaultStatus;
            };

            _stateTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
            _stateTimer.Tick += (_, _) => { _stateTimer.Stop(); RefreshAsync(false); };
            _retryTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
            _retryTimer.Tick += (_, _) => { _retryTimer.Stop(); RefreshAsync(false); };

            // Subscribing in Loaded and unsubscribing in Closed keeps the view from holding a
            // closed window; the first refresh is forced.
            Loaded += (_, _) =>
            {
                _uc.PlanStateChanged += OnPlanState;
                RefreshAsync(true);
            };
            Closed += (_, _) =>
            {
                // Setting _closed first makes any in-flight RunAsync return without touching the
                // rows.
                _closed = true;
                _uc.PlanStateChanged -= OnPlanState;
                _stateTimer.Stop();
                _retryTimer.Stop();
                if (ReferenceEquals(_open, this)) _open = null;
            };
        }

        /// <summary>
        /// The timer is restarted on the UI thread, so several quick changes collapse into a single
        /// background refresh.
        /// </summary>
        private void OnPlanState()
        {
            // PlanStateChanged có thể đến từ luồng khác, đẩy về UI, dồn lại
            Dispatcher.BeginInvoke((Action)(() => { _stateTimer.Stop(); _stateTimer.Start(); }));
        }

        // ============ SNAPSHOT ============

        private static string Js(string res)
        {
            // The page result is a JSON string literal wrapping the script's own JSON.stringify
            // output; for example the literal "{\"ok\":true}" unwraps to {"ok":true}. A script
            // value of null arrives as the literal "null" and becomes null, and a result that is
            // not a string literal throws and also gives null.
            if (string.IsNullOrEmpty(res) || res == "null") return null;
            try
            {
                // WebView2 mã hoá chuỗi trả về thành một chuỗi JSON, giải bao
                string s = JsonSerializer.Deserialize<string>(res);
                return s == "null" ? null : s;
            }
            catch { return null; }
        }

        // Trả thẳng chuỗi JSON, null khi view tắt / chưa có shim.
        private async Task<string> EvalObjAsync(string expr)
        {
            // Returns null when the shim is missing; a script exception is turned into {ok:false,
            // reason}, which ApplyRaw then shows as the status.
            string js = "(function(){ try { var o = window.BeltarixObjStyle; if (!o || !o.wpf) return null; var r = "
                      + expr + "; return JSON.stringify(r); } catch (e) { return JSON.stringify({ ok: false, reason: String(e) }); } })()";
            return Js(await _uc.EvalPageAsync(js));
        }

        /// <summary>
        /// Waits for the gate, then checks _closed again after the evaluation, because the window
        /// can close while the page call is pending.
        /// </summary>
        private async Task RunAsync(string expr, bool force)
        {
            await _gate.WaitAsync();
            try
            {
                if (_closed) return;
                // If the plan view has closed, there is nothing left to edit, so this window
                // closes as well.
                if (_uc.IsClosed) { Close(); return; }
                string res = await EvalObjAsync(expr);
                if (_closed) return;
                ApplyRaw(res, force);
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("ObjStylesWIN.Run", ex); } catch { }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// The first load is forced; later refreshes are background refreshes that ApplyRaw may
        /// skip.
        /// </summary>
        private Task RefreshAsync(bool first) => RunAsync(_begun ? ModelExpr : BeginExpr, first);

        // Thao tác (thêm, xoá, nhân bản, đổi tên, đổi giá trị): luôn áp kết quả trả về
        private Task ActAsync(string op, object args = null)
        {
            // The op name and arguments are serialized as JSON literals into the call; for example
            // ActAsync("lnRen", new { id = "a", name = "X" }) evaluates o.wpf.act("lnRen",
            // {"id":"a","name":"X"}). Actions are forced, so their result applies even when
            // unchanged or while a cell is being edited.
            string a = args == null ? "{}" : JsonSerializer.Serialize(args);
            return RunAsync("o.wpf.act(" + JsonSerializer.Serialize(op) + ", " + a + ")", true);
        }

        // Đang sửa ô (ô chữ khác ô tìm, ô chọn đang mở) thì không nạp đè
        private bool EditingNow()
        {
            // The search box is excluded, so typing a search does not block background refreshes.
            var f = Keyboard.FocusedElement;
            if (f is TextBox tb && !ReferenceEquals(tb, TbFind)) return true;
            if (f is ComboBoxItem || f is ComboBox cb && cb.IsDropDownOpen) return true;
            return false;
        }

        private void ApplyRaw(string raw, bool force)
        {
            // A null result means the view is off or the shim is not there yet; with empty grids
            // it keeps polling, otherwise the current rows stay and only the status changes.
            if (raw == null || raw == "null")
            {
                if (_cats.Count == 0 && _lines.Count == 0)
                {
                    TxtStatus.Text = "Mặt bằng đang nạp, chờ giây lát.";
                    ScheduleRetry();
                }
                else TxtStatus.Text = "Mặt bằng chưa sẵn sàng, thử lại sau giây lát.";
                return;
            }

            // Forced results (actions, first load) always apply. Background refreshes skip an
            // unchanged model, still polling while the page is loading, and never overwrite a cell
            // being edited.
            if (!force)
            {
                // An unchanged model is skipped, but while a poll is already running (1 to 11
                // tries) polling continues until the page reports it is done loading.
                if (raw == _lastRaw) { if (_tries > 0 && _tries < 12) ScheduleRetry(); return; }
                if (EditingNow()) return;
            }

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // When ok is false, _lastRaw is left unchanged, so the next ok model always applies;
            // retries happen only when nothing has loaded yet.
            if (!Bool(root, "ok"))
            {
                string why = Str(root, "reason", "");
                TxtStatus.Text = why.Length > 0 ? why : "Chưa sẵn sàng, thử lại sau giây lát.";
                if (_cats.Count == 0 && _lines.Count == 0) ScheduleRetry();
                return;
            }

            _begun = true;
            // Stored before applying, so a later background refresh with the identical string is
            // skipped.
            _lastRaw = raw;
            ApplyModel(root);

            string note = Str(root, "note", "");
            TxtStatus.Text = note.Length > 0 ? note : DefaultStatus;
            // While the model is still loading, the category hint says so and polling goes on for
            // up to 12 tries.
            if (Bool(root, "loading"))
            {
                TxtCatHint.Text = "Đang nạp danh sách loại trong mô hình...";
                if (_tries < 12) ScheduleRetry();
            }
            else
            {
                _tries = 0;
                // Group rows are excluded from every count except the site group count; for
                // example 40 plain rows, 6 site rows in 2 site groups and 3 custom rows give "40
                // …, 6 … (2 …), 3 …". Non-site group rows are not counted at all.
                int cus = _cats.Count(c => !c.IsGroup && c.Custom);
                int isite = _cats.Count(c => c.IsSite && !c.IsGroup);
                int groups = _cats.Count(c => c.IsSite && c.IsGroup);
                int plain = _cats.Count(c => !c.IsSite && !c.IsGroup);
                TxtCatHint.Text = $"{plain} loại trong mô hình, {isite} loại GalvoFen ({groups} nhóm)"
                                + (cus > 0 ? $", {cus} loại đặt riêng (chữ đậm)" : "");
            }

            // Vừa tạo thì focus vào ô Tên để gõ luôn.
            string pick = Str(root, "pick", "");
            // pick and pickP carry the id of a line style or pattern just created by an action,
            // which is then selected and put into rename.
            if (pick.Length > 0)
            {
                var lr = _lines.FirstOrDefault(x => x.Id == pick);
                if (lr != null) BeginRename(GridLines, lr);
            }
            string pickP = Str(root, "pickP", "");
            if (pickP.Length > 0)
            {
                var pr = _pats.FirstOrDefault(x => x.Id == pickP);
                if (pr != null) BeginRename(GridPats, pr);
            }
        }

        private void ScheduleRetry()
        {
            // The 13th call shows a "reopen later" status and stops polling; the timer is
            // restarted, so repeated calls within 700 ms produce one tick.
            if (_closed) return;
            _tries++;
            if (_tries > 12) { TxtStatus.Text = "Mặt bằng chưa sẵn sàng, mở lại cửa sổ sau giây lát."; return; }
            _retryTimer.Stop();
            _retryTimer.Start();
        }

        // Chọn dòng vừa tạo rồi sửa tên; ScrollIntoView có thể ném nên bọc lại.
        private void BeginRename(DataGrid g, object item)
        {
            // Selection happens at once, but the rename is queued at Background priority so the
            // grid has built the row container first.
            g.SelectedItem = item;
            try { g.ScrollIntoView(item); } catch { }
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => GridRename.Begin(g)));
        }

        // ============ MÔ HÌNH → DÒNG LƯỚI ============

        private void ApplyModel(JsonElement m)
        {
            // Line widths, patterns and line styles are parsed first so that the category rows can
            // look up preview colour, width and dash by id.
            var lws = new List<double>();
            if (m.TryGetProperty("lws", out var lwj) && lwj.ValueKind == JsonValueKind.Array)
                foreach (var x in lwj.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.Number) lws.Add(x.GetDouble());

            var pats = new List<PatD>();
            if (m.TryGetProperty("pats", out var patsJ) && patsJ.ValueKind == JsonValueKind.Array)
                foreach (var x in patsJ.EnumerateArray())
                {
                    var ds = new List<double>();
                    if (x.TryGetProperty("d", out var dj) && dj.ValueKind == JsonValueKind.Array)
                        foreach (var v in dj.EnumerateArray())
                            if (v.ValueKind == JsonValueKind.Number) ds.Add(v.GetDouble());
                    // Missing fields fall back to empty text, false, 0 and an empty dash array.
                    pats.Add(new PatD(Str(x, "id", ""), Str(x, "name", ""), Bool(x, "builtin"), Int(x, "used"), ds.ToArray()));
                }

            var lns = new List<LineD>();
            if (m.TryGetProperty("lines", out var linesJ) && linesJ.ValueKind == JsonValueKind.Array)
                foreach (var x in linesJ.EnumerateArray())
                    lns.Add(new LineD(Str(x, "id", ""), Str(x, "name", ""), Bool(x, "builtin"),
                        !x.TryGetProperty("on", out var onEl) || onEl.ValueKind != JsonValueKind.False,
                        Str(x, "c", "#000000"), Dbl(x, "w", .25), Str(x, "p", "solid"), Int(x, "used")));

            // Tra theo id để phần xem ở cột Nét không phải quét lại mỗi dòng
            var patDash = pats.ToDictionary(p => p.Id, p => p.D);
            var lineById = lns.ToDictionary(l => l.Id);
            // An unknown pattern id yields an empty dash array, and an unknown line id yields a
            // default preview.
            double[] DashOf(string id) => patDash.TryGetValue(id, out var d) ? d : Array.Empty<double>();
            OsPrev PrevOf(string id) => lineById.TryGetValue(id, out var l)
                ? new OsPrev { C = l.C, W = l.W, D = DashOf(l.P) }
                : new OsPrev();

            // Giữ nguyên danh sách chọn giữa hai lần nạp khi tập không đổi
            var lineOpts = Shared(_lineOpts, lns.Select(l => new OsOpt { Id = l.Id, Name = l.Name }).ToList());
            var patOpts = Shared(_patOpts, pats.Select(p => new OsOpt { Id = p.Id, Name = p.Name }).ToList());
            _lineOpts = lineOpts;
            _patOpts = patOpts;
            // Loại GalvoFen có thêm lựa chọn (Mặc định) ở đầu danh sách
            var siteOpts = Shared(_siteOpts, new List<OsOpt> { new OsOpt { Id = "", Name = "(Mặc định)" } }.Concat(lineOpts).ToList());
            _siteOpts = siteOpts;

            // Set while rows are rewritten from the model and reset in finally, even if parsing
            // throws partway.
            OsRow.Applying = true;
            try
            {
                // Existing rows are looked up by key and reused, so their identity, selection and
                // focus survive a reload.
                var cats = _cats.ToDictionary(r => r.Key);
                var wantCats = new List<OsCatRow>();
                var headers = new Dictionary<string, OsCatRow>();
                var lineOptsMix = SharedMix(ref _lineOptsMix, lineOpts);
                var siteOptsMix = SharedMix(ref _siteOptsMix, siteOpts);

                if (m.TryGetProperty("cats", out var catsJ) && catsJ.ValueKind == JsonValueKind.Array)
                    foreach (var x in catsJ.EnumerateArray())
                    {
                        string cat = Str(x, "cat", "");
                        // New rows get the edit callback; reused rows already have it.
                        if (!cats.TryGetValue(cat, out var r)) r = new OsCatRow { Edited = OnRowEdited };
                        bool site = Bool(x, "site"), grp = Bool(x, "grp");
                        // For site rows a missing cut or see value means the default (empty id);
                        // for other rows it falls back to the line ids "cut" and "see".
                        string cut = Str(x, "cut", site ? "" : "cut");
                        string see = Str(x, "see", site ? "" : "see");
                        // Non-site rows always have both columns; site rows use the hasCut and
                        // hasSee flags.
                        bool hasCut = !site || Bool(x, "hasCut"), hasSee = !site || Bool(x, "hasSee");
                        bool mix = grp && (cut == "~" || see == "~");  // nhóm có giá trị không đồng nhất
                        // A group whose members disagree gets the list with the extra "~" option,
                        // so its combo box can show the mixed value.
                        var opts = site ? (mix ? siteOptsMix : siteOpts) : (mix ? lineOptsMix : lineOpts);
                        // An empty site cut value previews line "cut"; an empty see value on a
                        // site row that is not a group previews the "cp" object instead, while an
                        // empty see on a group previews nothing.
                        var pCut = PrevOf(site && cut.Length == 0 ? "cut" : cut);
                        var pSee = site && !grp && see.Length == 0 ? PrevDefault(x) : PrevOf(see);
                        r.Update(cat, Str(x, "name", cat), Int(x, "n"), Bool(x, "custom"), cut, see, opts,
                            pCut, pSee, site, Bool(x, "fill"), grp, Str(x, "gid", ""), Int(x, "kids"),
                            Str(x, "path", ""), hasCut, hasSee, Bool(x, "none"));
                        // The header's Expanded flag follows the remembered or default open state,
                        // not anything from the page.
                        if (grp) { r.Expanded = IsOpen(cat); headers[cat] = r; }
                        wantCats.Add(r);
                    }
                _gHeader = headers;
                Reconcile(_cats, wantCats);

                // Line and pattern rows are matched by id in the same way, and width options are
                // built for each row's own width.
                var lrows = _lines.ToDictionary(r => r.Key);
                var wantLines = new List<OsLineRow>();
                foreach (var l in lns)
                {
                    if (!lrows.TryGetValue(l.Id, out var r)) r = new OsLineRow { Edited = OnRowEdited };
                    r.Update(l.Id, l.Name, l.Builtin, l.Used, l.C, l.W, l.P, l.On, DashOf(l.P), patOpts, WidthsFor(lws, l.W));
                    wantLines.Add(r);
                }
                Reconcile(_lines, wantLines);

                var prows = _pats.ToDictionary(r => r.Key);
                var wantPats = new List<OsPatRow>();
                foreach (var p in pats)
                {
                    if (!prows.TryGetValue(p.Id, out var r)) r = new OsPatRow { Edited = OnRowEdited };
                    r.Update(p.Id, p.Name, p.Builtin, p.Used, SeqText(p.D), p.D);
                    wantPats.Add(r);
                }
                Reconcile(_pats, wantPats);
            }
            finally { OsRow.Applying = false; }
        }

        /// <summary>
        /// Danh sách chọn cho dòng nhóm có giá trị không đồng nhất: thêm lựa chọn "(Nhiều kiểu)" ở cuối,
        /// giữ nguyên danh sách cũ khi tập không đổi.
        /// </summary>
        private static List<OsOpt> SharedMix(ref List<OsOpt> old, List<OsOpt> baseOpts)
        {
            // The mixed option "~" is always last; the ref field is replaced only when the
            // combined list actually changed.
            var fresh = baseOpts.Concat(new[] { new OsOpt { Id = "~", Name = "(Nhiều kiểu)" } }).ToList();
            old = Shared(old, fresh);
            return old;
        }

        /// <summary>
        /// Trả danh sách cũ khi cùng số phần tử và trùng từng Id, Name; khác thì dùng danh sách mới.
        /// </summary>
        private static List<OsOpt> Shared(List<OsOpt> old, List<OsOpt> fresh)
        {
            // The comparison is positional: [a, b] against [b, a] counts as changed, and so does a
            // rename of a single entry.
            if (old.Count == fresh.Count && old.Zip(fresh).All(t => t.First.Id == t.Second.Id && t.First.Name == t.Second.Name))
                return old;
            return fresh;
        }

        /// <summary>
        /// Danh sách chiều dày (mm) cho cột Chiều dày: các mức chuẩn, cộng giá trị đang dùng nếu chưa có.
        /// Danh sách giống nhau dùng chung một bản.
        /// </summary>
        private List<OsOpt> WidthsFor(List<double> lws, double w)
        {
            // A width within 0.0005 of an existing level counts as present; for example levels
            // [0.18, 0.25, 0.35] with w = 0.5 give the key "0.18,0.25,0.35,0.5". Ids use the
            // invariant culture and names the current culture plus " mm". The cache is kept for as
            // long as the window stays open.
            var ws = new List<double>(lws);
            if (!ws.Any(x => Math.Abs(x - w) < 0.0005)) ws.Add(w);
            ws.Sort();
            string key = string.Join(",", ws.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));
            if (_widthLists.TryGetValue(key, out var cached)) return cached;
            var fresh = ws.Select(x => new OsOpt
            {
                Id = x.ToString("0.###", CultureInfo.InvariantCulture),
                Name = x.ToString("0.###", CultureInfo.CurrentCulture) + " mm"
            }).ToList();
            _widthLists[key] = fresh;
            return fresh;
        }

        /// <summary>Chu kỳ mẫu nét dạng chữ: các số cách nhau dấu cách.</summary>
        private static string SeqText(double[] d) =>
            string.Join(" ", d.Select(v => v.ToString("0.##", CultureInfo.CurrentCulture)));

        /// <summary>
        /// Unwanted items are removed back to front so indexes stay valid, then the wanted order is
        /// walked with moves or inserts; for example [A, B, C] with want [C, A, D] removes B, moves
        /// C to the front and inserts D. The grid gets minimal change notifications instead of a
        /// reset.
        /// </summary>
        private static void Reconcile<T>(ObservableCollection<T> col, List<T> want) where T : class
        {
            var ok = new HashSet<T>(want);
            for (int i = col.Count - 1; i >= 0; i--)
                if (!ok.Contains(col[i])) col.RemoveAt(i);
            for (int i = 0; i < want.Count; i++)
            {
                if (i < col.Count && ReferenceEquals(col[i], want[i])) continue;
                int j = col.IndexOf(want[i]);   // chỉ chuyển khi thực sự lệch
                if (j >= 0) col.Move(j, i); else col.Insert(i, want[i]);
            }
        }

        /// <summary>
        /// Reads the "cp" preview object; when it is missing or not an object, the result is an
        /// empty preview.
        /// </summary>
        private static OsPrev PrevDefault(JsonElement x)
        {
            if (!x.TryGetProperty("cp", out var cp) || cp.ValueKind != JsonValueKind.Object) return new OsPrev();
            var d = new List<double>();
            if (cp.TryGetProperty("d", out var dj) && dj.ValueKind == JsonValueKind.Array)
                foreach (var v in dj.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.Number) d.Add(v.GetDouble());
            return new OsPrev { C = Str(cp, "c", "#000000"), W = Dbl(cp, "w", .25), D = d.ToArray() };
        }

        /// <summary>
        /// Each helper returns its default when the property is missing or of the wrong JSON kind;
        /// Int also returns 0 when the number does not fit in an Int32.
        /// </summary>
        private static string Str(JsonElement e, string name, string def = "") =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;
        private static bool Bool(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        private static int Int(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;
        private static double Dbl(JsonElement e, string name, double def) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : def;

        // ============ SỬA TRÊN LƯỚI ============

        private void OnRowEdited(OsRow row, string field, string val)
        {
            // Turns a cell edit into an action; its forced result then rewrites the rows from the
            // page's model.
            switch (row)
            {
                case OsCatRow c:
                    // Category edits pass the field name and value through unchanged.
                    ActAsync("catSet", new { cat = c.Cat, field, val });
                    break;
                case OsLineRow l:
                    switch (field)
                    {
                        case "name":
                            ActAsync("lnRen", new { id = l.Id, name = val });
                            break;
                        case "c":
                            ActAsync("lnSet", new { id = l.Id, field = "c", value = val });
                            break;
                        case "w":
                            // A width is parsed with the invariant culture, matching the width
                            // option ids; text that fails to parse sends nothing.
                            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
                                ActAsync("lnSet", new { id = l.Id, field = "w", value = w });
                            break;
                        case "p":
                            ActAsync("lnSet", new { id = l.Id, field = "p", value = val });
                            break;
                        case "on":
                            // The value arrives as text, and only the exact string "true" switches
                            // the style on.
                            ActAsync("lnSet", new { id = l.Id, field = "on", value = val == "true" });
                            break;
                    }
                    break;
                case OsPatRow p:
                    if (field == "name") ActAsync("pRen", new { id = p.Id, name = val });
                    else if (field == "seq") ActAsync("pSeq", new { id = p.Id, seq = val });
                    break;
            }
        }

        // ============ TÌM + GỘP NHÓM TRÊN DANH MỤC ============

        /// Nhóm chưa bấm mở/thu lần nào: nhóm loại GalvoFen ("grp:site:") mặc định thu, còn lại mở.
        private bool IsOpen(string gid) =>
            _gOpen.TryGetValue(gid, out bool o) ? o : !gid.StartsWith("grp:site:", StringComparison.Ordinal);

        /// <summary>Chuỗi để tìm không dấu: bỏ dấu, đ/Đ thành d, chữ thường.</summary>
        private static string Fold(string s)
        {
            // FormD splits accented letters into a base letter plus marks, and the marks are
            // dropped; đ/Đ do not decompose, so they are mapped by hand. For example "Đường" folds
            // to "duong".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            var d = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                var c = d[i];
                if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(c == 'đ' || c == 'Đ' ? 'd' : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both sides are folded, so a search typed without accents still matches accented names.
        /// </summary>
        private static bool TextHit(string s, string t) => Fold(s).Contains(Fold(t), StringComparison.Ordinal);

        private static bool RowHit(OsCatRow r, string t) =>
            TextHit(r.Name, t) || TextHit(r.Cat, t) || TextHit(r.Path, t);

        private bool CatFilter(object o)
        {
            if (!(o is OsCatRow r)) return false;
            string t = TbFind?.Text?.Trim() ?? "";
            // Without search text, group rows are always shown and member rows only while their
            // group is open; rows with an empty group id resolve to open by default.
            if (t.Length == 0) return r.IsGroup || IsOpen(r.GroupId);
            // Có chữ tìm: hiện loại khớp; nhóm hiện khi chính nó hoặc một loại con khớp
            if (!r.IsGroup) return RowHit(r, t);
            // A group stays visible when any of its members matches, even if the group is
            // collapsed; this scans every row for each group on each refresh.
            return RowHit(r, t) || _cats.Any(k => !k.IsGroup && k.GroupId == r.GroupId && RowHit(k, t));
        }

        /// <summary>
        /// Refreshes the filter on every keystroke in the search box.
        /// </summary>
        private void TbFind_TextChanged(object sender, TextChangedEventArgs e) => _catView?.Refresh();

        private void ToggleGroup(string gid)
        {
            // The flipped state is stored explicitly, so it overrides the per-prefix default from
            // then on.
            _gOpen[gid] = !IsOpen(gid);
            if (_gHeader.TryGetValue(gid, out var h)) h.Expanded = IsOpen(gid);
            _catView.Refresh();
        }

        private void SetAllGroups(bool open)
        {
            // Stores an explicit state for every group on the page, so later reloads keep it.
            foreach (var c in _cats.Where(c => c.IsGroup))
            {
                _gOpen[c.GroupId] = open;
                c.Expanded = open;
            }
            _catView.Refresh();
        }

        private void OnToggleGroup(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is OsCatRow r && r.IsGroup)
            {
                ToggleGroup(r.GroupId);
                // Marked handled so the click does not also act on the grid row.
                e.Handled = true;
            }
        }

        private void BtnOpenAll_Click(object sender, RoutedEventArgs e) => SetAllGroups(true);
        private void BtnCloseAll_Click(object sender, RoutedEventArgs e) => SetAllGroups(false);

        private void MiCatToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only selected group rows are toggled; selected member rows are ignored.
            var picked = GridCats.SelectedItems.OfType<OsCatRow>().Where(c => c.IsGroup).ToList();
            if (picked.Count == 0) { TxtStatus.Text = "Chọn 1 dòng nhóm để mở, thu."; return; }
            foreach (var g in picked) ToggleGroup(g.GroupId);
        }

        /// <summary>Đúp chuột dòng nhóm để mở/thu; bỏ qua khi đúp trên ô chọn hay nút.</summary>
        private void GridCats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row; visuals use the visual tree and other
            // elements, such as text runs, use the logical tree.
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is DataGridRow))
            {
                if (d is ComboBox || d is System.Windows.Controls.Primitives.ButtonBase) return;
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            if (d is DataGridRow row && row.Item is OsCatRow gr && gr.IsGroup)
            {
                ToggleGroup(gr.GroupId);
                e.Handled = true;
            }
        }

        private void BtnCatResetAll_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when no row is custom, so the page model is not touched.
            if (!_cats.Any(c => c.Custom)) { TxtStatus.Text = "Chưa có loại nào đặt riêng."; return; }
            ActAsync("catReset", new { all = true });
        }

        private void MiCatReset_Click(object sender, RoutedEventArgs e) => ResetSelectedCatsAsync();

        private async Task ResetSelectedCatsAsync()
        {
            // Resets run one after another, each one waiting for the previous action's result
            // through the gate.
            var picked = GridCats.SelectedItems.OfType<OsCatRow>().Where(c => c.Custom).ToList();
            if (picked.Count == 0) { TxtStatus.Text = "Loại, nhóm đang chọn đang dùng kiểu mặc định."; return; }
            foreach (var c in picked) await ActAsync("catReset", new { cat = c.Cat });
        }

        // ============ NÉT KÉO DÀI ============

        private void BtnLineAdd_Click(object sender, RoutedEventArgs e) => ActAsync("lnAdd");

        private void BtnLineDup_Click(object sender, RoutedEventArgs e)
        {
            if (!(GridLines.SelectedItem is OsLineRow r)) { TxtStatus.Text = "Chọn 1 kiểu nét để nhân bản."; return; }
            // Adding with a source id creates a copy of the selected style.
            ActAsync("lnAdd", new { from = r.Id });
        }

        private void BtnLineDel_Click(object sender, RoutedEventArgs e) => DeleteLineAsync();

        private async Task DeleteLineAsync()
        {
            if (!(GridLines.SelectedItem is OsLineRow r)) { TxtStatus.Text = "Chọn 1 kiểu nét để xoá."; return; }
            if (r.Builtin) { TxtStatus.Text = "Kiểu nét có sẵn không xoá được."; return; }
            // Asks for confirmation only when the style is in use, with a message that states how
            // many cells use it.
            if (r.Used > 0 && !BTMessage.Confirm($"Kiểu nét \"{r.Name}\" đang được {r.Used} ô của các loại cấu kiện dùng. Xoá thì các ô đó về kiểu mặc định.\n\nXoá kiểu nét này?",
                                                 "Xoá kiểu nét", this, MessageInfo.Question, true)) return;
            // The index is taken before the delete so that, once the new model has applied, the
            // row at the same position (or the last row) is selected.
            int idx = _lines.IndexOf(r);
            await ActAsync("lnDel", new { id = r.Id });
            if (_lines.Count > 0) GridLines.SelectedIndex = Math.Min(idx, _lines.Count - 1);
        }

        private void MiLineRename_Click(object sender, RoutedEventArgs e)
        {
            // When Begin returns false, the status asks the user to select a style.
            if (!GridRename.Begin(GridLines)) TxtStatus.Text = "Chọn 1 kiểu nét để đổi tên.";
        }

        private void GridLines_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Cancels every cell edit on a built-in row, not only the name.
            if (e.Row.Item is OsLineRow r && r.Builtin)
            {
                e.Cancel = true;  // kiểu nét có sẵn giữ nguyên tên
                TxtStatus.Text = "Kiểu nét có sẵn không đổi tên được.";
            }
        }

        private void OnPickColor(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is OsLineRow r)) return;
            Color start;
            // A colour text that cannot be parsed opens the dialog at black.
            try { start = (Color)ColorConverter.ConvertFromString(r.C); } catch { start = Colors.Black; }
            var dlg = new AdvancedColorDialog(start) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var c = dlg.SelectedColor;
                // Written as lowercase #rrggbb; alpha is dropped.
                r.C = $"#{c.R:x2}{c.G:x2}{c.B:x2}";
            }
        }

        // ============ MẪU NÉT ============

        private void BtnPatAdd_Click(object sender, RoutedEventArgs e) => ActAsync("pAdd");

        private void BtnPatDup_Click(object sender, RoutedEventArgs e)
        {
            if (!(GridPats.SelectedItem is OsPatRow r)) { TxtStatus.Text = "Chọn 1 mẫu nét để nhân bản."; return; }
            ActAsync("pAdd", new { from = r.Id });
        }

        private void BtnPatDel_Click(object sender, RoutedEventArgs e) => DeletePatAsync();

        private async Task DeletePatAsync()
        {
            if (!(GridPats.SelectedItem is OsPatRow r)) { TxtStatus.Text = "Chọn 1 mẫu nét để xoá."; return; }
            if (r.Builtin) { TxtStatus.Text = "Mẫu nét có sẵn không xoá được."; return; }
            if (r.Used > 0 && !BTMessage.Confirm($"Mẫu nét \"{r.Name}\" đang được {r.Used} kiểu nét dùng. Xoá thì các kiểu nét đó về nét liền.\n\nXoá mẫu nét này?",
                                                 "Xoá mẫu nét", this, MessageInfo.Question, true)) return;
            int idx = _pats.IndexOf(r);
            // Awaited so the reselection below sees the rows after the delete.
            await ActAsync("pDel", new { id = r.Id });
            if (_pats.Count > 0) GridPats.SelectedIndex = Math.Min(idx, _pats.Count - 1);
        }

        private void MiPatRename_Click(object sender, RoutedEventArgs e)
        {
            if (!GridRename.Begin(GridPats)) TxtStatus.Text = "Chọn 1 mẫu nét để đổi tên.";
        }

        private void GridPats_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Row.Item is OsPatRow r && r.Builtin)
            {
                e.Cancel = true;  // mẫu nét có sẵn: không sửa tên lẫn chu kỳ, nhân bản rồi sửa bản sao
                // Display index 0 is treated as the name column; any other column gets the general
                // message.
                TxtStatus.Text = e.Column.DisplayIndex == 0
                    ? "Mẫu nét có sẵn không đổi tên được. Nhân bản rồi sửa bản sao."
                    : "Mẫu nét có sẵn không sửa được. Nhân bản rồi sửa bản sao.";
            }
        }

        // ============ KHÁC ============

        private void BtnSection_Click(object sender, RoutedEventArgs e) => PlanManageWIN.Open(_uc, "style");

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Bấm chuột (trái hoặc phải) chọn luôn dòng dưới chuột nếu dòng đó chưa được chọn.</summary>
        private static void SelectRowUnderMouse(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is DataGrid g)) return;
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is DataGridRow))
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            if (!(d is DataGridRow row) || row.IsSelected) return;
            if (g.SelectionMode != DataGridSelectionMode.Single) g.SelectedItems.Clear();
            row.IsSelected = true;
        }

        /// <summary>
        /// Window-level shortcuts are held back while a text box has focus or a combo box is in
        /// use, so those controls keep their own keys.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var f = Keyboard.FocusedElement;
            bool textBox = f is TextBox;
            bool editing = f is ComboBoxItem || f is ComboBox cb && cb.IsDropDownOpen;
            bool pick = f is ComboBox || f is ComboBoxItem;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            switch (e.Key)
            {
                case Key.Escape:
                    // Escape with an open drop-down, or in a text box other than the search box,
                    // is left to that control; in the search box it first clears the text, and
                    // otherwise it closes the window.
                    if (editing) break;
                    // Ô tìm có chữ thì Esc xoá chữ; không thì đóng cửa sổ
                    if (f is TextBox ft && !ReferenceEquals(ft, TbFind)) break;
                    if (f is TextBox fb && fb.Text.Length > 0) { fb.Clear(); e.Handled = true; break; }
                    e.Handled = true;
                    Close();
                    break;

                // Enter, ←, → trên dòng nhóm của danh mục: mở / thu nhóm
                case Key.Enter:
                case Key.Left:
                case Key.Right:
                    // Applies only on the categories tab while its grid has keyboard focus.
                    if (textBox || pick || Tabs.SelectedIndex != 0 || !GridCats.IsKeyboardFocusWithin) break;
                    if (GridCats.SelectedItem is OsCatRow kr && kr.IsGroup)
                    {
                        bool open = IsOpen(kr.GroupId);
                        // → trên nhóm đang mở, ← trên nhóm đang thu: để lưới xử lý như thường
                        if ((e.Key == Key.Right && open) || (e.Key == Key.Left && !open)) break;
                        e.Handled = true;
                        ToggleGroup(kr.GroupId);
                    }
                    break;
                // On the categories tab, Delete resets the selected custom rows rather than
                // deleting anything.
                case Key.Delete:
                    if (textBox | editing) break;
                    e.Handled = true;
                    DeleteCurrentAsync();
                    break;
                case Key.Z when ctrl:
                    if (textBox | editing) break;
                    e.Handled = true;
                    // Ctrl+Shift+Z redoes like Ctrl+Y; plain Ctrl+Z undoes.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) ActAsync("redo");
                    else ActAsync("undo");
                    break;
                case Key.Y when ctrl:
                    if (textBox | editing) break;
                    e.Handled = true;
                    ActAsync("redo");
                    break;
            }
        }

        /// <summary>
        /// Picks the action from the tab index (0 categories, 1 line styles, 2 patterns) and logs
        /// any failure instead of throwing.
        /// </summary>
        private async Task DeleteCurrentAsync()
        {
            try
            {
                switch (Tabs.SelectedIndex)
                {
                    case 0: await ResetSelectedCatsAsync(); break;
                    case 1: await DeleteLineAsync(); break;
                    case 2: await DeletePatAsync(); break;
                }
            }
            catch (Exception ex) { try { App.WriteErrorLog("ObjStylesWIN.Delete", ex); } catch { } }
        }

        // ============ DỮ LIỆU ============

        private sealed record PatD(string Id, string Name, bool Builtin, int Used, double[] D);

        /// <summary>
        /// One parsed line style: P is a pattern id, C the colour text, W the width in mm and Used
        /// the number of uses.
        /// </summary>
        private sealed record LineD(string Id, string Name, bool Builtin, bool On, string C, double W, string P, int Used);
    }
}
