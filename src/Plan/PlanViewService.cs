/*
 * Keeps the 2D plan tabs in step with the building and lends the single 3D WebView2 to whichever
 * plan tab is in front. A background timer started once by EnsureWatching rebuilds the plan list,
 * retries lazy loads until their flags are set, and keeps the page message hook in place; opening
 * a project tears all of that down. OpenAsync creates or reuses a tab per plan key in _tabs.
 * BorrowViewer moves the viewer into a tab and ReturnViewer gives it back, and both share _holder
 * and _switchSeq so a borrow that was overtaken drops out after each await.
 */
using GalvoFen.Anim4D;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Building;
using GalvoFen.Panels;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using GalvoFen.Views;

namespace GalvoFen.Plan
{
    public static partial class PlanViewService
    {
        /// <summary>
        /// Ticks every 2 seconds at Background priority once EnsureWatching has run; it drives
        /// every polling refresh in the class.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Set before the timer is built, so a failure while creating it is not retried by later
        /// calls.
        /// </summary>
        private static bool _watching;

        /// <summary>
        /// The tab that currently hosts the borrowed viewer, or null while the viewer sits in the
        /// 3D panel.
        /// </summary>
        private static PlanViewTabUC _holder;
        private static Microsoft.Web.WebView2.Core.CoreWebView2 _msgHooked;
        /// <summary>
        /// Bumped by every borrow, return and main-window close; a borrow compares its own copy
        /// after each await and quits if the value moved on.
        /// </summary>
        private static int _switchSeq;
        private static bool _editorHooked;
        /// <summary>
        /// Set when the main window closes so that BorrowViewer refuses any further borrow.
        /// </summary>
        private static bool _shuttingDown;
        /// <summary>
        /// Weak references, so a closed or collected tab is never kept alive here; Alive turns them
        /// back into a live tab or null.
        /// </summary>
        private static WeakReference<PlanViewTabUC> _activePlan;
        private static WeakReference<PlanViewTabUC> _mainPlan;

        /// <summary>
        /// Completed with (false, null) on main-window close so that anything awaiting plan entry
        /// finishes.
        /// </summary>
        private static System.Threading.Tasks.TaskCompletionSource<(bool ok, string why)> _enterTcs;

        /// <summary>
        /// The tab whose EnterAsync is in flight; a second borrow for the same tab while it still
        /// holds the viewer is dropped.
        /// </summary>
        private static PlanViewTabUC _entering;

        private static string _vgKey;
        private static bool _vgPushing;
        private static int _callSeq;
        /// <summary>
        /// While a flag below is false the timer keeps calling the matching refresh; opening a
        /// project sets it back to false.
        /// </summary>
        private static bool _sheetsLoaded;
        private static bool _sectionsLoaded;
        private static bool _calloutsLoaded;
        private static bool _childrenLoaded;
        private static bool _namesLoaded;
        private static bool _printing;
        private static bool _tileHooked;
        private static System.Windows.Threading.DispatcherTimer _thumbTimer;
        private static bool _thumbBusy;
        private static bool _thumbAgain;
        private static bool _dockHooked;
        private static bool _elevAutoDone;
        private static bool _elevAutoBusy;
        private static System.Windows.Threading.DispatcherTimer _perspPushTimer;

        /// <summary>
        /// Swallows any exception and yields null, so callers only have to null-check.
        /// </summary>
        public static Microsoft.Web.WebView2.Wpf.WebView2 Viewer { get { try { return IfcViewerPanel.Current?.Viewer; } catch { return null; } } }
        public static Microsoft.Web.WebView2.Core.CoreWebView2 Core { get { try { return Viewer?.CoreWebView2; } catch { return null; } } }
        internal static PlanViewTabUC Holder { get { return _holder; } }

        public static void EnsureWatching()
        {
            // Runs once per process; later calls only re-check this flag.
            if (_watching) return;
            _watching = true;
            RefreshPlans();
            try
            {
                _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromSeconds(2) };
                _timer.Tick += (_, _) =>
                {
                    RefreshPlans();
                    // Each lazy load waits for Core, because it needs the page, and the timer
                    // retries it on later ticks until its flag is set.
                    if (!_sheetsLoaded && Core != null) RefreshSheetsAsync();
                    if (!_sectionsLoaded && Core != null) RefreshSectionsAsync();
                    if (!_calloutsLoaded && Core != null) RefreshCalloutsAsync();
                    if (!_childrenLoaded && Core != null) RefreshChildrenAsync();
                    if (!_namesLoaded && Core != null) RefreshViewNamesAsync();
                    if (Core != null) ElevAutoTick();
                    PushVgProject();
                    // Re-hooking on each tick covers a CoreWebView2 that was recreated after the
                    // first hook.
                    if (Core != null) { HookMessages(); PlanStore.Tick(Core, ProjectKey()); }
                };
                _timer.Start();
            }
            catch (Exception) { }
            try
            {
                ProjectFileService.Instance.ProjectOpened += (_, _) =>
                {
                    try
                    {
                        // Đóng mọi khung riêng, dọn tab, rồi xóa trạng thái đã lưu của dự án cũ.
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // BeginCloseAll and EndCloseAll bracket CloseAll, and the finally
                            // makes sure the end call runs even if closing throws.
                            LiveViewService.BeginCloseAll();
                            try { CloseAll(); } finally { LiveViewService.EndCloseAll(); }
                            PlanStore.Reset();
                            // Each signature is replaced by a sentinel so the next comparison sees
                            // a change and rebuilds instead of skipping.
                            _sheetsLoaded = false; _sheetsSig = "\u0001"; RefreshSheetsAsync();
                            _sectionsLoaded = false; _sectionsSig = "\u0001"; Sections.Clear();
                            _calloutsLoaded = false; _calloutsSig = "\u0001"; Callouts.Clear();
                            _childrenLoaded = false; _childrenSig = "\u0001"; Children.Clear();
                            _namesLoaded = false; _viewNames.Clear();
                            ArchPlans.Clear(); CeilPlans.Clear(); _secBase.Clear();
                            _sheetRefs.Clear(); _sheetRefsSig = "\u0001";
                            ResetElevations();
                        }));
                    }
                    catch { }
                };
            }
            catch (Exception) { }
            HookEditor();
            RefreshSheetsAsync();
        }

        // ----- danh sách mặt bằng -----
        public static void RefreshPlans()
        {
            // Rebuilds Plans only when the key, name, elevation or ground flag of some plan has
            // changed, which keeps subscribers from seeing a cleared list on every 2-second tick.
            List<PlanViewDef> fresh;
            // If the building cannot be read, the current list is kept unchanged.
            try { fresh = BuildPlans(); } catch (Exception) { return; }
            fresh = WithIndependents(fresh);
            // Each entry reads like "lv:L1=L1=0=g" with the elevation in round-trip format;
            // entries are joined with "|".
            string sig = string.Join("|", fresh.Select(p => p.Key + "=" + p.Name + "=" +
                (p.Elevation.HasValue ? p.Elevation.Value.ToString("R") : "") + "=" + (p.IsGround ? "g" : "")));
            if (sig == _plansSig) return;
            _plansSig = sig;
            Plans.Clear();
            foreach (var p in fresh) Plans.Add(p);
            DistributeKids();
        }

        /// <summary>
        /// The overall plan "top" always comes first, followed by one plan per named level that has
        /// an elevation.
        /// </summary>
        private static List<PlanViewDef> BuildPlans()
        {
            var defs = new List<PlanViewDef>
            {
                new PlanViewDef { Key = "top", Name = CustomName("top") ?? "Mặt bằng tổng" },
            };
            var levels = BuildingService.Instance.EffectiveLevels().Where(l => l.Elevation.HasValue).ToList();
            // The ground level is the one whose elevation is closest to zero: with -3.0, 0.1 and
            // 3.5 it is the 0.1 level, and on a tie the first in list order wins.
            string gnd = levels.OrderBy(l => Math.Abs(l.Elevation.Value)).Select(l => l.Name).FirstOrDefault();
            var seen = new HashSet<string>();
            foreach (var l in levels)
            {
                // Levels with a blank name or a name already seen are skipped, so each "lv:" key
                // appears once.
                if (string.IsNullOrWhiteSpace(l.Name) || !seen.Add(l.Name)) continue;
                defs.Add(new PlanViewDef
                {
                    Key = "lv:" + l.Name,
                    Name = CustomName("lv:" + l.Name) ?? l.Name,
                    Elevation = l.Elevation,
                    IsGround = l.Name == gnd
                });
            }
            return defs;
        }

        public static PlanViewDef DefaultPlan()
        {
            RefreshPlans();
            // Fallback order: the ground plan, then the first plan whose IsTop is false, then any
            // plan, then a freshly built overall plan.
            return Plans.FirstOrDefault(p => p.IsGround) ?? Plans.FirstOrDefault(p => !p.IsTop)
                ?? Plans.FirstOrDefault() ?? new PlanViewDef { Key = "top", Name = "Mặt bằng tổng" };
        }

        // ----- mở tab mặt bằng -----
        public static Task<(bool ok, string why)> OpenAsync()
            => OpenAsync(null);

        public static async Task<(bool ok, string why)> OpenAsync(PlanViewDef def, bool window = false, bool legacy = false)
        {
            EnsureWatching();
            HookEditor();
            HookDock();
            // Fails early with a user message because borrowing needs the page inside the 3D
            // panel.
            if (Core == null) return (false, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            HookMessages();
            if (def == null) def = DefaultPlan();

            // A plan key has at most one open tab; opening it again only brings that tab forward
            // or floats it.
            if (_tabs.TryGetValue(def.Key, out var open0) && !open0.IsClosed)
            {
                if (window) FloatTab(open0); else ShowTab(open0);
                return (true, null);
            }

            var vm = MainVM.Instance;
            if (vm == null) return (false, "Chưa có cửa sổ chính.");

            // Có mở được ở khung riêng không (bản vẽ thì không).
            bool dedicated = false;
            // Sheets never get a dedicated view, and a failed check counts as not dedicated.
            try { dedicated = !def.IsSheet && await LiveViewService.CanOpenLiveAsync(def); }
            catch (Exception ex) { Trace("Xét khung riêng lỗi: " + ex.Message); dedicated = false; }

            // Trong lúc chờ có thể tab đã được mở.
            if (_tabs.TryGetValue(def.Key, out var open1) && !open1.IsClosed)
            {
                if (window) FloatTab(open1); else ShowTab(open1);
                return (true, null);
            }

            var uc = new PlanViewTabUC(def);
            if (dedicated) LiveViewService.Attach(uc);
            string title = def.TabTitle, k = title;
            int n = 2;
            while (vm.EditorTabs.Any(t => t.Title == k)) k = title + " (" + n++ + ")";
            uc.TabTitle = k;

            // Registered before the tab opens, so IsOpen and repeated opens see it right away.
            _tabs[def.Key] = uc;
            vm.OpenUserControlTab(k, () => uc);
            var tab = vm.EditorTabs.FirstOrDefault(t => t.CustomContent == uc);
            if (tab != null)
            {
                tab.Group = "PLAN";
                uc.EditorTab = tab;
                ShowTab(uc);
            }
            // Floating is posted at Background priority so that the editor tab already exists when
            // FloatTab looks for it.
            if (window) Application.Current?.Dispatcher.BeginInvoke(new Action(() => FloatTab(uc)), System.Windows.Threading.DispatcherPriority.Background);
            return (true, null);
        }

        public static bool IsOpen(PlanViewDef def)
            => _tabs.TryGetValue(def.Key, out var uc) && !uc.IsClosed;

        /// <summary>
        /// Counts only plan tabs, leaving out sheets and section-like views.
        /// </summary>
        internal static bool AnyPlanShowing => _tabs.Values.Any(u => !u.IsClosed && u.IsShowing && !u.Def.IsSheet && !u.Def.IsSectionLike);

        public static Task RefreshLevelsAsync()
        {
            string sig;
            string json = LevelsJson(out sig);
            // The page call is guarded, so it yields null when planLink is absent.
            return SiteBridge.EvalAsync(
                "(window.bim4d && window.bim4d.planLink) ? window.bim4d.planLink.setLevels("
                + json + "," + JsonSerializer.Serialize(sig) + ") : null");
        }

        public static void CloseAll()
        {
            // The viewer is handed back first so that no closing tab is still hosting it.
            ReturnViewer();
            foreach (var uc in _tabs.Values.ToList()) { try { CloseTab(uc); } catch (Exception) { } }
            // The plan signature is reset so that the next RefreshPlans repopulates Plans.
            _tabs.Clear(); _plansSig = "\u0001";
        }
        internal static void CloseTab(PlanViewTabUC uc)
        {
            if (_holder == uc) ReturnViewer();
            var vm = MainVM.Instance;
            var tab = vm?.EditorTabs.FirstOrDefault(t => t.CustomContent == uc);
            // A tab that lives in the main window is closed through the command; otherwise its own
            // window is closed.
            if (vm != null && tab != null) vm.CloseTabCommand.Execute(tab);
            else { try { Window.GetWindow(uc)?.Close(); } catch { } }
            uc.MarkClosed();
        }

        internal static Task FloatAsync(PlanViewTabUC uc)
        {
            // Always finishes at once; a failed float only shows an information box.
            if (!FloatTab(uc))
                try
                {
                    BTMessage.Show("Không kéo được mặt bằng ra cửa sổ riêng.", MessageInfo.Information,
                        MessageButtons.OK, "Mặt bằng 2D", null, MessageResult.None);
                }
                catch { }
            return Task.CompletedTask;
        }

        internal static EditorPanel EditorPublic() => Editor();

        private static EditorPanel Editor()
        {
            try
            {
                // Reads MainWindow's private _editorPanel field through reflection and yields null
                // if the field or the window is not there.
                var fi = typeof(MainWindow).GetField("_editorPanel",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                return (MainWindow.Instance != null ? fi?.GetValue(MainWindow.Instance) : null) as EditorPanel;
            }
            catch { return null; }
        }
        internal static bool FloatTab(PlanViewTabUC uc)
        {
            var vm = MainVM.Instance;
            var tab = uc.EditorTab ?? vm?.EditorTabs.FirstOrDefault(t => t.CustomContent == uc);
            var panel = Editor();
            // Fails when the tab has no editor tab or the editor panel cannot be found.
            if (tab == null || panel == null) return false;
            bool ok;
            try { ok = panel.FloatEditorTab(tab); }
            catch (Exception) { return false; }
            if (!ok) return false;
            // Posted at Background priority so that the floated window exists before it is
            // resized.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var win = Window.GetWindow(uc);
                    if (win == null || win is MainWindow) return;
                    // Nới khung cho đủ rộng, rồi kéo lại vào trong vùng làm việc.
                    var wa = SystemParameters.WorkArea;
                    // With a 1920x1040 work area, a smaller window grows to 1360x860; a larger one
                    // keeps its size.
                    win.Width = Math.Max(win.Width, Math.Min(1360, wa.Width - 60));
                    win.Height = Math.Max(win.Height, Math.Min(860, wa.Height - 60));
                    // Slides the window back inside the work area: Left 700 with width 1360
                    // against right edge 1920 becomes Left 560, never less than the left edge.
                    if (win.Left + win.Width > wa.Right) win.Left = Math.Max(wa.Left, wa.Right - win.Width);
                    if (win.Top + win.Height > wa.Bottom) win.Top = Math.Max(wa.Top, wa.Bottom - win.Height);
                    win.Activate();
                    BorrowViewer(uc);
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
            return true;
        }

        internal static void ShowTab(PlanViewTabUC uc)
        {
            var vm = MainVM.Instance;
            if (vm == null) return;
            var tab = uc.EditorTab ?? vm.EditorTabs.FirstOrDefault(t => t.CustomContent == uc);
            // A tab with no editor tab only has its window activated and the viewer borrowed.
            if (tab == null) { try { Window.GetWindow(uc)?.Activate(); } catch { } BorrowViewer(uc); return; }
            try
            {
                var panel = Editor();
                if (panel != null) { panel.TryShowExistingEditorTab(tab); return; }
            }
            catch (Exception) { }
            // Setting the active tab to null first makes the assignment a real change even when
            // this tab was already active.
            if (vm.EditorTabs.Contains(tab)) { vm.ActiveTab = null; vm.ActiveTab = tab; }
        }
        internal static void Forget(PlanViewTabUC uc)
        {
            if (_holder == uc) ReturnViewer();
            // Removes every key mapped to this tab, not only its own plan key.
            foreach (var k in _tabs.Where(kv => kv.Value == uc).Select(kv => kv.Key).ToList()) _tabs.Remove(k);
        }

        // ----- theo dõi đổi tab ở cửa sổ chính -----
        private static void HookEditor()
        {
            // The flag is set only after the editor panel is found, so calls made before the main
            // window is ready try again later.
            if (_editorHooked) return;
            var panel = Editor();
            if (panel == null) return;
            panel.ActiveTabChanged += OnActiveTabChanged;
            _editorHooked = true;
            try
            {
                var mw = MainWindow.Instance;
                if (mw != null) mw.Closed += (_, _) => OnMainClosed();
                // When the main window regains focus, its front plan tab becomes the active plan
                // again.
                if (mw != null) mw.Activated += (_, _) => NoteActivePlan(MainPlan());
            }
            catch (Exception) { }
        }
        private static void OnMainClosed()
        {
            _shuttingDown = true;
            // Nhả viewer đang mượn, rồi đóng mọi cửa sổ riêng (mặt bằng, phối cảnh) theo cửa sổ chính.
            PlanViewTabUC holderUc = _holder; _holder = null; _switchSeq++;
            _enterTcs?.TrySetResult((false, null));
            // Gathers every non-main window that hosts the holder, a plan tab or a perspective
            // tab, each window once.
            var wins = new System.Collections.Generic.List<Window>();
            try { if (holderUc != null) { var hw = Window.GetWindow(holderUc); if (hw != null && !(hw is MainWindow)) wins.Add(hw); } } catch { }
            try { holderUc?.ReleaseViewer(); } catch (Exception) { }
            foreach (var uc in _tabs.Values.ToList())
            {
                try { var w = Window.GetWindow(uc); if (w != null && !(w is MainWindow) && !wins.Contains(w)) wins.Add(w); } catch { }
            }
            foreach (var t in GalvoFen.Plan.PerspectiveService.OpenTabs)
            {
                try { var w = Window.GetWindow(t); if (w != null && !(w is MainWindow) && !wins.Contains(w)) wins.Add(w); } catch { }
            }
            if (wins.Count == 0) return;
            // The windows are closed later on the dispatcher, and errors are logged per window so
            // one failure does not stop the rest.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var w in wins) { try { w.Close(); } catch (Exception ex) { try { App.WriteErrorLog("PlanViewService.OnMainClosed", ex); } catch { } } }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static PlanViewTabUC Alive(WeakReference<PlanViewTabUC> w)
            => w != null && w.TryGetTarget(out var u) && !u.IsClosed ? u : null;
        private static PlanViewTabUC MainPlan() => Alive(_mainPlan);

        // ----- tầng theo mặt bằng đang làm việc -----
        internal static void NoteActivePlan(PlanViewTabUC uc)
        {
            // Follows the level only when the active plan really changes to a new, non-null tab.
            var prev = Alive(_activePlan);
            _activePlan = uc == null || uc.IsClosed ? null : new WeakReference<PlanViewTabUC>(uc);
            if (uc == null || prev == uc) return;
            var id = LevelIdOf(uc.Def);
            // Fire-and-forget; this method does not wait for the element view to follow the level.
            if (id != null) _ = GalvoFen.Evnovik.ElementView.Instance.FollowLevelAsync(id);
        }
        public static string ActiveLevelId()
        {
            try { var a = Alive(_activePlan); return a == null ? null : LevelIdOf(a.Def); }
            catch (Exception) { return null; }
        }
        // Id tầng của một mặt bằng: theo tên tầng, không khớp thì theo cao độ.
        internal static string LevelIdOf(PlanViewDef def)
        {
            if (def == null) return null;
            var k = def.Key ?? "";
            // Climbs "dv:" and "co:" keys up to their root in at most 8 steps; a "dv:" key whose
            // root is itself yields null.
            for (int i = 0; i < 8; i++)   // DV:/CO: lồng vài tầng → về tầng gốc
            {
                if (k.StartsWith("dv:", StringComparison.Ordinal))
                {
                    var p = RootOf(k);
                    if (p == k) return null;
                    k = p; continue;
                }
                if (k.StartsWith("co:", StringComparison.Ordinal))
                {
                    // The first step can use the def itself, and later steps look the parent up
                    // among Callouts; a callout with no parent yields null.
                    var c = def.Key == k ? def : Callouts.FirstOrDefault(x => x.Key == k);
                    if (c == null || string.IsNullOrEmpty(c.Parent)) return null;
                    k = c.Parent; continue;
                }
                break;
            }
            // Only keys that end on a level plan ("lv:") resolve; "top" and sheets yield null.
            if (!k.StartsWith("lv:", StringComparison.Ordinal)) return null;
            var name = k.Substring(3);
            var levels = GalvoFen.Building.BuildingService.Instance.Doc.Levels;
            var hit = levels.FirstOrDefault(x => x.Name == name);
            // With no level of that name, the first level whose elevation is within 0.001 of the
            // plan's elevation is used.
            if (hit == null)   // không khớp tên ⇒ khớp theo cao độ
            {
                var el = Plans.FirstOrDefault(p => p.Key == k)?.Elevation;
                if (el != null) hit = levels.FirstOrDefault(x => Math.Abs(x.Elev - el.Value) < 0.001);
            }
            return hit?.Id;
        }

        private static void OnActiveTabChanged(EditorTabItem item)
        {
            // Every tab change records the main window's plan, or null for a tab that is not a
            // plan.
            try { var uc = item?.Content as PlanViewTabUC; _mainPlan = uc == null ? null : new WeakReference<PlanViewTabUC>(uc); NoteActivePlan(uc); } catch (Exception) { }
            try
            {
                var uc = item?.Content as PlanViewTabUC;
                if (uc != null) { BorrowViewer(uc); return; }
                if (_holder == null) return;
                // Viewer đang mượn ở cửa sổ chính, hoặc người dùng về tab 3D ⇒ trả viewer.
                bool onMain = Window.GetWindow(_holder) is MainWindow;
                bool toIfc = item?.Content is IfcViewerPanel;
                if (onMain || toIfc) ReturnViewer();
            }
            catch (Exception) { }
        }

        internal static async void BorrowViewer(PlanViewTabUC uc)
        {
            if (uc == null || uc.IsClosed || _shuttingDown) return;
            // A plan with its own dedicated view never borrows; it only takes the viewer back from
            // a main-window holder and wakes itself if asleep.
            if (uc.IsLive || uc.IsAsleep)
            {
                // Mặt bằng có khung riêng: trả viewer đang mượn ở cửa sổ chính.
                var cur = _holder;
                if (cur != null && System.Windows.Window.GetWindow(cur) is MainWindow) ReturnViewer();
                if (uc.IsAsleep) LiveViewService.Wake(uc);
                return;
            }
            var panel = IfcViewerPanel.Current;
            var core = Core;
            if (panel == null || core == null)
            {
                uc.ShowNotice("Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
                return;
            }
            HookMessages();
            // Đang vào đúng mặt bằng này rồi thì bỏ lượt trùng.
            if (_entering == uc && _holder == uc) { Trace("Borrow " + uc.Def.Key + ": đang vào, bỏ lượt trùng"); return; }
            // The sequence number taken here identifies this borrow; any later borrow or return
            // makes it stale.
            int seq = ++_switchSeq;
            Trace("Borrow " + uc.Def.Key + " seq " + seq + " holder " + (_holder?.Def.Key ?? "-") + " < " + Caller());
            try
            {
                var v = panel.Viewer;
                if (_holder != uc)
                {
                    // The leaving plan is captured before the viewer moves, and the borrow stops
                    // if another switch began during that await.
                    await CaptureLeavingAsync();
                    if (seq != _switchSeq || uc.IsClosed) return;   // chọn tab khác trong lúc chụp
                    _holder?.ReleaseViewer();
                    _holder = uc;
                    // The viewer is hidden while it is moved and while the plan is entered, and
                    // made visible only after entry succeeds.
                    v.Visibility = System.Windows.Visibility.Hidden;
                    panel.LendViewer();
                    uc.HostViewer(v);
                }

                string payload = BuildEnterPayload(uc.Def);
                _entering = uc;
                (bool ok, string why) r;
                // _entering is cleared only if it still points at this tab, so a newer borrow's
                // marker is left alone.
                try { r = await EnterAsync(payload); } finally { if (_entering == uc) _entering = null; }
                Trace("Borrow " + uc.Def.Key + " seq " + seq + " enter " + r.ok + " " + r.why + (seq != _switchSeq || _holder != uc ? " (bỏ, đã có lượt mới " + _switchSeq + ")" : ""));
                // A stale borrow leaves the viewer to the newer one and does not report back to
                // its tab.
                if (seq != _switchSeq || _holder != uc) return;   // đã sang tab khác, bỏ lượt chọn này
                // If entry fails the viewer goes back to the 3D panel and the tab is told why.
                if (!r.ok) { ReturnViewer(); uc.OnEntered(false, r.why); return; }

                v.Visibility = System.Windows.Visibility.Visible;
                uc.OnEntered(true, null);
                try { v.Focus(); } catch { }
                ScheduleThumbs(900);
            }
            catch (Exception ex)
            {
                Trace("Borrow lỗi: " + ex);
                try { App.WriteErrorLog("PlanViewService.BorrowViewer", ex); } catch { }
                // Any exception also sends the viewer back, so a half-moved viewer does not stay
                // in the tab.
                ReturnViewer();
                uc.ShowNotice("Không mở được mặt bằng: " + ex.Message);
            }
        }

        public static void ReturnViewer()
        {
            var uc = _holder;
            if (uc == null) return;
            Trace("Return " + uc.Def.Key + " < " + Caller());
            // Chụp mặt bằng trước khi trả viewer về cửa sổ chính.
            CaptureInto(uc);
            _holder = null;
            // Bumping the sequence makes any borrow still awaiting entry drop out.
            _switchSeq++;
            // Plan mode is left fire-and-forget and only if the page provides it.
            try { SiteBridge.EvalAsync("(window.bim4d && window.bim4d.planMode) ? window.bim4d.planMode.exit() : null"); } catch { }
            try { uc.ReleaseViewer(); } catch { }
            try { IfcViewerPanel.Current?.ReclaimViewer(); } catch (Exception) { }
            // Visibility is restored in case a borrow had hidden the viewer and never finished.
            try { var v = Viewer; if (v != null) v.Visibility = System.Windows.Visibility.Visible; } catch { }
            ScheduleThumbs(900);
        }
    }
}
