/*
 * Shows and edits the created and demolished phase of the current 3D selection as a row in a WPF
 * properties panel. Many signals can mean the selection changed: the property view model, the
 * browser view model, WebView2 messages, the element view, phase-store changes, mode changes and
 * project switches. All of them end in RequestRefresh, which either restarts a 160 ms one-shot
 * timer or, while the host is hidden, sets a pending flag. RefreshAsync then reads the selection
 * and calls Fill, which builds one Row per key from a static cache and loads the combos with
 * _loading set. A combo edit goes through ApplyAsync, which re-reads the selection, refills if the
 * keys differ, then has Apply rewrite Svc.Store.Overrides and save; _seq makes older async reads
 * drop their result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.TimeLiner;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Phasing;

/// <summary>
/// Dòng Giai đoạn trong bảng Thuộc tính: hiện và sửa giai đoạn tạo/phá của vùng chọn 3D.
/// <para>Cấu kiện đã gắn tiến độ thì giai đoạn lấy từ công tác; sửa ở đây là ghi đè. Cấu kiện chưa gắn thì
/// đọc-sửa-ghi thẳng vào PhaseService.Store như cửa sổ Giai đoạn.</para>
/// <para>Mỗi lần chọn đổi, dồn nhịp rồi mới đọc vùng chọn (PhaseSelection.ReadAsync) và tra chỉ mục vòng đời
/// theo mã khối.</para></summary>
public partial class PhasePropsUC : UserControl
{
    /// <summary>
    /// Id of the "(multiple values)" entry; both combo handlers ignore it, so picking it never
    /// writes.
    /// </summary>
    private const string Mixed = "*";
    /// <summary>
    /// Offered only in the demolished combo, and only when some rows are linked; Apply treats it as
    /// a reset and as an empty target.
    /// </summary>
    private const string Sched = "@";   // theo công tác của giai đoạn, bỏ ghi đè

    private static PhaseService Svc => PhaseService.Instance;

    /// <summary>
    /// One-shot debounce timer; RequestRefresh restarts it and its Tick stops it before refreshing.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True while Fill sets ItemsSource and SelectedItem, so the SelectionChanged and Checked
    /// events this raises are not taken as user edits.
    /// </summary>
    private bool _loading;             // nạp combo, không ghi

    private bool _pending;             // refresh bị bỏ lúc dải ẩn, làm ở lần IsVisibleChanged tiếp theo
    /// <summary>
    /// Incremented by every RefreshAsync and ApplyAsync; after awaiting the selection read, a call
    /// whose number is no longer current returns without touching the UI.
    /// </summary>
    private int _seq;                  // cuộc chậm hơn bị bỏ

    // Bộ nhớ tạm: chọn liên tục không đọc lại dự án, chỉ mục và danh sách gắn mỗi lần.
    // Xoá qua OnPhaseChanged/OnProjectChanged.
    private const double CacheTtlSeconds = 3;
    /// <summary>
    /// The cache fields are static, so every instance of this control shares one cache.
    /// </summary>
    private static GanttProject? _cProject;
    private static List<PhaseWindow>? _cWindows;
    private static ElementLifecycleIndex? _cIndex;
    private static HashSet<string>? _cLinked;
    /// <summary>
    /// UTC time of the last rebuild; Fill rebuilds once more than CacheTtlSeconds have passed since
    /// it.
    /// </summary>
    private static DateTime _cAt;

    /// <summary>
    /// Leaves _cAt alone; a null field is enough for Fill to rebuild on its next call.
    /// </summary>
    private static void ClearCache()
    {
        _cProject = null; _cWindows = null; _cIndex = null; _cLinked = null;
    }

    /// <summary>Host để refresh tạm hoãn khi bị ẩn. Để trống là dùng cha trực tiếp.</summary>
    public FrameworkElement? VisibilityHost { get; set; }

    /// <summary>
    /// Visibility is watched on this element; if VisibilityHost is unset and the parent is not a
    /// FrameworkElement, hidden checks are skipped.
    /// </summary>
    private FrameworkElement? Host => VisibilityHost ?? Parent as FrameworkElement;

    /// <summary>
    /// Rows from the last Fill, one per selected key; Apply works on a copy of this list, and Hide
    /// empties it so an edit then does nothing.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Windows from the last Fill; their list order gives the phase order used by OrderOf and
    /// Conflicts.
    /// </summary>
    private List<PhaseWindow> _windows = [];
    private PropertyVM? _pvm;
    /// <summary>
    /// The WebView2 core currently subscribed to, kept so the handler can be detached or moved to a
    /// new core.
    /// </summary>
    private CoreWebView2? _core;

    public PhasePropsUC()
    {
        InitializeComponent();
        // Background priority lets the refresh wait until pending input and rendering work is
        // done.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(160) };
        // Stopping first makes each Start produce a single refresh.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = RefreshAsync(); };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // HookVm only attaches the handler once the control is loaded, so a DataContext set
        // earlier is wired in OnLoaded.
        DataContextChanged += (_, e) => HookVm(e.NewValue as PropertyVM);
    }

    /// <summary>Host bị thu chỉ ẩn chứ không đổi cha, nên theo IsVisibleChanged để refresh bị hoãn
    /// lúc ẩn vẫn chạy khi hiện lại.</summary>
    private void OnHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs only on the transition to visible, and only if a refresh was skipped while hidden.
        if (e.NewValue is bool v && v && _pending) RequestRefresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // EnsureWired tự chống bám đúp.
        PhaseTaskSync.EnsureWired();
        // Each subscription removes before adding, so repeated Loaded events do not stack
        // handlers.
        Svc.Changed -= OnPhaseChanged;
        Svc.Changed += OnPhaseChanged;
        // Đổi chế độ chọn không ghi overrides, nên OnPhaseChanged không hay; tự refresh để cờ Mode đồng bộ.
        PhaseSelection.MemberModeChanged -= OnModeChanged;
        PhaseSelection.MemberModeChanged += OnModeChanged;
        GalvoFen.Services.ProjectContext.CurrentChanged -= OnProjectChanged;
        GalvoFen.Services.ProjectContext.CurrentChanged += OnProjectChanged;
        // If DataContext was set before loading, HookVm returns early on the same instance without
        // subscribing; the explicit remove and add below covers that case.
        HookVm(DataContext as PropertyVM);
        if (_pvm != null)
        {
            _pvm.PropertyChanged -= OnVmChanged;
            _pvm.PropertyChanged += OnVmChanged;
        }

        // The host is resolved at load time; OnUnloaded resolves it again to detach.
        if (Host is { } host)
        {
            host.IsVisibleChanged -= OnHostVisibleChanged;
            host.IsVisibleChanged += OnHostVisibleChanged;
        }
        HookViewer();
        HookBrowser(true);
        ElementView.Instance.SelectionChanged -= OnElementSel;
        ElementView.Instance.SelectionChanged += OnElementSel;
        // Refreshes once on load, since no selection event may follow.
        RequestRefresh();
    }

    /// <summary>
    /// Posts the refresh to the control's dispatcher instead of running it inside the event.
    /// </summary>
    private void OnElementSel() =>
        Dispatcher.BeginInvoke(new System.Action(RequestRefresh));

    #region Browser

    private void HookBrowser(bool on)
    {
        // Nothing is hooked when there is no browser view model or it does not raise property
        // changes.
        if (MainVM.Instance?.browserVM is not System.ComponentModel.INotifyPropertyChanged browser) return;
        // Always detaches first, so HookBrowser(true) twice leaves one handler and
        // HookBrowser(false) only detaches.
        browser.PropertyChanged -= OnBrowserChanged;
        if (on) browser.PropertyChanged += OnBrowserChanged;
    }

    private void OnBrowserChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name is the INotifyPropertyChanged signal that all properties changed,
        // so it also triggers a refresh.
        if (e.PropertyName is "SelectedElementIds" or "SelectedElementCount"
                           or "MultiSelectedItems" or null)
            RequestRefresh();
    }

    #endregion

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Svc.Changed -= OnPhaseChanged;
        PhaseSelection.MemberModeChanged -= OnModeChanged;
        GalvoFen.Services.ProjectContext.CurrentChanged -= OnProjectChanged;
        HookVm(null);
        HookBrowser(false);
        ElementView.Instance.SelectionChanged -= OnElementSel;
        if (Host is { } th) th.IsVisibleChanged -= OnHostVisibleChanged;
        if (_core != null)
        {
            // Detaching can throw once the WebView is gone, so the error is ignored and the
            // reference dropped anyway.
            try { _core.WebMessageReceived -= OnWebMessage; } catch { /* webview đã drop */ }
            _core = null;
        }
        _timer.Stop();
    }

    private void OnPhaseChanged()
    {
        // The cache is cleared at once, but the refresh is posted, so it runs after the store
        // change has finished.
        ClearCache();
        Dispatcher.BeginInvoke(new System.Action(RequestRefresh));
    }

    private void OnModeChanged() =>
        Dispatcher.BeginInvoke(new System.Action(RequestRefresh));

    private void OnProjectChanged(object? sender, System.EventArgs e)
    {
        ClearCache();
        Dispatcher.BeginInvoke(new System.Action(RequestRefresh));
    }

    private void HookVm(PropertyVM? vm)
    {
        // Same instance: nothing to rewire.
        if (ReferenceEquals(vm, _pvm)) return;
        if (_pvm != null) _pvm.PropertyChanged -= OnVmChanged;
        _pvm = vm;
        // Subscribing only when loaded keeps a DataContext change from attaching a handler that
        // OnUnloaded would not remove.
        if (_pvm != null && IsLoaded) _pvm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PropertyVM.SelectionName)
            or nameof(PropertyVM.PropertyItemsSource) or nameof(PropertyVM.SelectionCount))
            RequestRefresh();
    }

    private void HookViewer()
    {
        CoreWebView2? core;
        // Reaching the core can throw while the viewer is starting or closing; any exception
        // counts as no core.
        try { core = IfcViewerPanel.Current?.Viewer?.CoreWebView2; }
        catch { core = null; }
        // Returns early for the same core, so calling this on every refresh is cheap.
        if (core == null || ReferenceEquals(core, _core)) return;
        // Moves the handler from the old core to the new one so an old viewer no longer triggers
        // refreshes.
        if (_core != null) { try { _core.WebMessageReceived -= OnWebMessage; } catch { } }
        core.WebMessageReceived += OnWebMessage;
        _core = core;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string m;
        // A message whose JSON cannot be read is ignored.
        try { m = e.WebMessageAsJson ?? ""; } catch { return; }
        // Plain substring tests on the raw JSON without parsing, so any message containing one of
        // these tokens triggers a refresh.
        if (m.Contains("elementSelected", System.StringComparison.Ordinal)
            || m.Contains("animSiteSelected", System.StringComparison.Ordinal)
            || m.Contains("animSiteRouteSelected", System.StringComparison.Ordinal)
            || m.Contains("animSiteRoadSelected", System.StringComparison.Ordinal)
            || m.Contains("terrainShoreSel", System.StringComparison.Ordinal))
            RequestRefresh();
    }

    // --- Refresh -----------------------------------------------------------------

    /// <summary>Gọi mỗi lần có thể đổi lựa chọn. Dồn nửa nhịp (160 ms), rồi mới
    /// chạy truy vấn 3D. Host đã ẩn thì chỉ đánh dấu rồi lùi.</summary>
    private void RequestRefresh()
    {
        // Calls before loading are dropped outright, not marked pending; OnLoaded refreshes
        // anyway.
        if (!IsLoaded) return;
        var host = Host;
        if (host != null && !host.IsVisible)
        {
            // The host-visible handler will restart the refresh when the host is shown again.
            _pending = true;
            return;
        }
        _pending = false;
        // Restarting the timer means a burst of calls gives one refresh about 160 ms after the
        // last call.
        _timer.Stop();
        _timer.Start();
    }

    private void Hide()
    {
        // Emptying the rows makes a later Apply return at once.
        _rows = [];
        Visibility = Visibility.Collapsed;
    }

    private async Task RefreshAsync()
    {
        // Claims a sequence number before awaiting; an edit or newer refresh that starts meanwhile
        // makes this result stale.
        int seq = ++_seq;
        try
        {
            // Without a project the row is hidden.
            if (!Svc.HasProject) { Hide(); return; }
            HookViewer();

            PhaseSelection.Result sel = await PhaseSelection.ReadAsync(false);
            // A newer refresh or an edit began during the await, so this result is dropped.
            if (seq != _seq) return;
            if (sel.IsEmpty) { Hide(); return; }

            bool member = PhaseSelection.MemberMode;
            List<string> keys = sel.Keys(member);
            // Keys depend on member mode: the same selection can give different keys per mode.
            Fill(sel, keys, member);
            Visibility = Visibility.Visible;
        }
        catch (System.Exception) { Hide(); }
    }

    /// <summary>Nạp combo và ghi chú theo vùng chọn. Chỉ đọc, không ghi.</summary>
    private void Fill(PhaseSelection.Result sel, List<string> keys, bool member)
    {
        // The cache is rebuilt if any part is null or older than 3 s; selections at 0 s and 2 s
        // reuse it, one at 3.5 s rebuilds it.
        var now = DateTime.UtcNow;
        if (_cProject == null || _cWindows == null || _cIndex == null || _cLinked == null
            || (now - _cAt).TotalSeconds > CacheTtlSeconds)
        {
            // With no master project an empty GanttProject is used, giving no windows and no
            // links.
            var project = Svc.MasterProject(out var timeLiner) ?? new GanttProject();
            _cProject = project;
            _cWindows = Svc.Windows(project);
            _cIndex = Svc.BuildIndex(project, timeLiner);
            _cLinked = Svc.ScheduleKeys(project);
            _cAt = now;
        }

        var p = _cProject;
        var wins = _cWindows;
        // _windows always follows the cached windows used for this Fill.
        _windows = wins;
        var index = _cIndex;
        var linked = _cLinked;
        // Overrides are re-read from the store on every Fill, not cached; a later entry with the
        // same key replaces an earlier one, and empty keys are skipped.
        var byKey = new Dictionary<string, PhaseElementOverride>(System.StringComparer.Ordinal);
        foreach (var o in Svc.Store.Overrides)
            if (!string.IsNullOrEmpty(o.Key)) byKey[o.Key] = o;

        var rows = new List<Row>();
        foreach (var k in keys)
        {
            // Linked means the key is in the schedule-key set built from the project.
            var row = new Row { Key = k, Linked = linked.Contains(k) };
            // A linked key counts as overridden only if its override has at least one non-empty
            // phase; an all-empty entry falls through to the schedule.
            if (row.Linked && byKey.TryGetValue(k, out var ov)
                && (!string.IsNullOrEmpty(ov.CreatedPhaseId) || !string.IsNullOrEmpty(ov.DemolishedPhaseId)))
            {
                row.Overridden = true;
                row.Created = string.IsNullOrEmpty(ov.CreatedPhaseId) ? null : ov.CreatedPhaseId;
                row.Demolished = string.IsNullOrEmpty(ov.DemolishedPhaseId) ? null : ov.DemolishedPhaseId;
                rows.Add(row);
                continue;
            }

            // Phần chưa gán riêng thì theo nhóm của nó.
            string from = k;
            // A key inherits from its group only if it is unlinked, has a group other than itself,
            // and has no override entry of its own, not even an empty one.
            string? group = GalvoFen.Terrain.TerrainTaskLinks.GroupOf(k);
            if (!row.Linked && group != null && group != k && !byKey.ContainsKey(k))
            {
                from = group;
                row.Inherit = true;
            }

            // If the source key (the group, when inheriting) is linked, phases come from its
            // lifecycle spans; spans stay null when the index lacks the key, and PhasesOf receives
            // that null.
            if (linked.Contains(from))
            {
                index.Elements.TryGetValue(from, out var spans);
                (row.Created, row.Demolished) = PhaseService.PhasesOf(spans, _windows);
            }
            else if (byKey.TryGetValue(from, out var own))
            {
                // Otherwise the key's own override supplies the phases; with neither source both
                // stay null, shown as unassigned.
                row.Created = string.IsNullOrEmpty(own.CreatedPhaseId) ? null : own.CreatedPhaseId;
                row.Demolished = string.IsNullOrEmpty(own.DemolishedPhaseId) ? null : own.DemolishedPhaseId;
            }
            rows.Add(row);
        }
        _rows = rows;

        _loading = true;
        try
        {
            // Cờ Mode chỉ hiện khi vùng chọn có địa hình.
            RowMode.Visibility = (sel.HasTerrain) ? Visibility.Visible : Visibility.Collapsed;
            // Index 1 is member mode, matching CbbMode_SelectionChanged.
            CbbMode.SelectedIndex = member ? 1 : 0;
            bool sync = Svc.Store.Settings.SyncAttach;
            ChkSync.IsChecked = sync;
            int n = _rows.Count;
            // Windows marked existing are not offered; the fixed "existing" entry stands for them.
            var ids = wins.Where(w => !w.IsExisting).Select(w => new Opt
            {
                Id = w.Id,
                Label = string.IsNullOrWhiteSpace(w.Code) ? w.Name : $"{w.Code} {w.Name}",
                // Thụt theo cấp giai đoạn.
                Indent = PhaseView3D.Indent(w.Level),
            }).ToList();

            // want counts linked rows and splits counts overridden ones; comparing each to n tells
            // whether all, some or none are in that state.
            int want = _rows.Count(r => r.Linked);
            int splits = _rows.Count(r => r.Overridden);
            // Linked rows without an override vote for the "" schedule entry, other rows for their
            // own id; two rows voting "" and "p1" give null, which selects the Mixed entry.
            string? cAll = Same(_rows.Select(r => r.Linked && !r.Overridden ? "" : (r.Created ?? "")));
            // As above, but linked rows vote for Sched, since the demolished combo's schedule
            // entry uses that id and "" there means no demolition.
            string? dAll = Same(_rows.Select(r => r.Linked && !r.Overridden ? Sched : (r.Demolished ?? "")));
            var tail = PhaseService.LastLeaf(wins)?.Name;
            // When nothing is linked, the "" entry is labelled by the store's rule for unlinked
            // elements.
            string none = Svc.Store.Settings.Unlinked switch
            {
                UnlinkedRule.Existing => "Chưa gán (như Hiện trạng)",
                UnlinkedRule.Hidden => "Chưa gán (ẩn khi xem giai đoạn)",
                _ => string.IsNullOrWhiteSpace(tail)
                    ? "Chưa gán (như giai đoạn cuối)"
                    : $"Chưa gán (như giai đoạn cuối: {tail})",
            };

            // Hố đào: tạo = đào, phá = lấp.
            bool pit = _rows.Count > 0 && _rows.All(r => r.Key.StartsWith("pit:", System.StringComparison.Ordinal));
            // When every key starts with "pit:" the two phases are shown as excavation and
            // backfill.
            LblCreated.Text = pit ? "Giai đoạn đào" : "Giai đoạn tạo";
            LblCreated.ToolTip = pit ? "Giai đoạn khối đất trong hố bị phá, tức là đào. Đợt đào gán riêng ở cửa sổ Địa hình, bước 6." : "Giai đoạn cấu kiện được thi công";
            LblDemo.Text = pit ? "Giai đoạn lấp" : "Giai đoạn phá";
            LblDemo.ToolTip = pit ? "Giai đoạn lấp hố trở lại (hố có cao độ lấp)" : "Giai đoạn cấu kiện bị tháo, phá dỡ";
            if (pit) none = "Chưa gán (theo đợt đào, công tác)";

            string created = "", demolished = "";
            // The schedule phase is named in labels only when every row is linked and none
            // overridden; if the rows disagree that part of the label stays empty.
            if (want == n && splits == 0)
            {
                var cs = _rows.Select(r => r.Created ?? "").Distinct().ToList();
                var ds = _rows.Select(r => r.Demolished ?? "").Distinct().ToList();
                if (cs.Count == 1) created = PhaseLabel(cs[0]);
                // An empty demolished id gets the "no demolition" label rather than an empty
                // string.
                if (ds.Count == 1) demolished = ds[0].Length == 0 ? "không phá" : PhaseLabel(ds[0]);
            }

            // The "" entry reads as unassigned when no row is linked, as schedule (with phase
            // name) when all are, and as schedule-or-unassigned when mixed.
            string schedLabel = want == 0 ? none
                : want == n ? "Theo tiến độ" + (created.Length > 0 ? $": {created}" : "")
                : "Theo tiến độ hoặc chưa gán";

            var createdItems = new List<Opt>();
            // The Mixed entry is listed, and then first, only when the rows disagree.
            if (cAll == null) createdItems.Add(new Opt { Id = Mixed, Label = "(nhiều giá trị)" });
            createdItems.Add(new Opt { Id = "", Label = schedLabel });
            createdItems.Add(new Opt { Id = "existing", Label = "Hiện trạng" });
            createdItems.AddRange(ids);
            CbbCreated.ItemsSource = createdItems;
            // If the common id is not in the list, the first item is selected instead, which is
            // the "" entry unless Mixed is listed.
            CbbCreated.SelectedItem = createdItems
                                          .FirstOrDefault(o => o.Id == (cAll ?? Mixed))
                                      ?? createdItems[0];

            var demoItems = new List<Opt>();
            if (dAll == null) demoItems.Add(new Opt { Id = Mixed, Label = "(nhiều giá trị)" });
            // The schedule entry is offered only when at least one row is linked.
            if (want > 0) demoItems.Add(new Opt { Id = Sched, Label = want == n ? "Theo tiến độ" + (demolished.Length > 0 ? $": {demolished}" : "") : "Theo tiến độ hoặc không" });
            demoItems.Add(new Opt { Id = "", Label = "Không" });
            demoItems.AddRange(ids);
            CbbDemo.ItemsSource = demoItems;
            CbbDemo.SelectedItem = demoItems.FirstOrDefault(o => o.Id == (dAll ?? Mixed)) ?? demoItems[0];

            bool any = ids.Count > 0;
            // With no non-existing phases both combos are disabled and the note tells how to
            // create phases.
            CbbCreated.IsEnabled = CbbDemo.IsEnabled = any;

            string note;
            if (!any)
                note = "Dự án chưa có giai đoạn. Bấm Giai đoạn... để tạo, rồi chọn ở đây.";
            else if (sync)
            {
                // Effective keys make inheriting rows look up the tasks linked to their group.
                string names = TaskNames(_rows.Select(EffKey).ToList(), p);
                // Terrain-only selections get their own sync wording about excavation and
                // backfill.
                bool terrainOnly = _rows.Count > 0 && _rows.All(r =>
                    PhaseTaskSync.KindOf(r.Key) == PhaseTaskSync.KeyKind.Terrain);
                note = terrainOnly
                    ? "Đang đồng bộ: giai đoạn tạo gắn vào công tác lắp (hố đào: đào), giai đoạn phá vào công tác tháo (hố đào: lấp) của giai đoạn đó"
                      + (names.Length > 0 ? $" (hiện gắn: {names})" : "")
                      + ". Chỗ đã gắn công tác khác ở TimeLiner hoặc cửa sổ Địa hình giữ nguyên."
                    : want == n
                        ? "Đang đồng bộ: giai đoạn chọn ở đây được Attach vào công tác của giai đoạn"
                          + (names.Length > 0 ? $" (hiện gắn: {names})" : "")
                          + ". Chọn Theo tiến độ để thôi gán tay."
                        : "Đang đồng bộ: chọn giai đoạn là Attach cấu kiện vào công tác của giai đoạn đó (công tác lấy mốc, hoặc công tác tự tạo trong nhóm Giai đoạn).";
            }
            else if (want == n)
            {
                // The override note distinguishes all rows overridden, some overridden with a
                // count, and none overridden, which names the linked tasks.
                if (splits == n)
                    note = "Đang ghi đè giai đoạn khác tiến độ (4D vẫn theo công tác). Chọn Theo tiến độ để bỏ ghi đè.";
                else if (splits > 0)
                    note = $"{splits:N0}/{n:N0} cấu kiện đang ghi đè giai đoạn (4D vẫn theo công tác). Chọn Theo tiến độ để bỏ ghi đè.";
                else
                {
                    var names = TaskNames(_rows.Select(EffKey).ToList(), p);
                    note = "Đã gắn tiến độ" + (names.Length > 0 ? $": {names}" : "") + ". "
                           + "Đổi giai đoạn ở đây chỉ áp cho các khung nhìn theo giai đoạn, 4D vẫn theo công tác.";
                }
            }
            else if (want > 0)
                note = $"{want:N0}/{n:N0} cấu kiện đã gắn tiến độ: đổi giai đoạn ở đây là ghi đè cho chúng, 4D vẫn theo công tác.";
            else if (_rows.All(r => r.Inherit)) note = "Đang theo nhóm (cả tường cừ, hệ kingpost, tầng chống). Chọn giai đoạn ở đây là gán riêng phần đang chọn.";
            // Dòng "Chưa gán" trong combo đã nói đủ, nên không thêm ghi chú.
            else note = "";

            // Chữ dài bị cắt ở XAML; đầy đủ nằm ở tooltip.
            TxtNote.Text = note;
            // Tooltip only when there is a note, so an empty one shows no empty tooltip.
            TxtNote.ToolTip = note.Length > 0 ? note : null;
            RowNote.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Empty id gives "", the existing id its fixed label, and an id not among the windows also "".
    /// </summary>
    private string PhaseLabel(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        if (id == "existing") return "Hiện trạng";
        var w = _windows.FirstOrDefault(x => x.Id == id);
        if (w == null) return "";
        // Code and name joined with a space, or the name alone when the code is blank.
        return string.IsNullOrWhiteSpace(w.Code) ? (w.Name ?? "") : $"{w.Code} {w.Name}";
    }

    /// <summary>Khoá thật sự mang giai đoạn: phần theo nhóm thì là khoá nhóm.</summary>
    private static string EffKey(Row r) =>
        !r.Inherit ? r.Key : (GalvoFen.Terrain.TerrainTaskLinks.GroupOf(r.Key) ?? r.Key);

    /// <summary>
    /// Returns null as soon as two values differ, else the common value; an empty sequence gives
    /// "". Example: "a","a" gives "a"; "a","b" gives null.
    /// </summary>
    private static string? Same(IEnumerable<string> values)
    {
        string? one = null;
        foreach (var v in values)
        {
            if (one == null) one = v;
            else if (v != one) return null;
        }
        return one ?? "";
    }

    /// <summary>Tên các công tác đang gắn các khoá này (tối đa hai tên, còn lại đếm).</summary>
    private static string TaskNames(List<string> keys, GanttProject project)
    {
        // Keys are matched ordinally against each link source.
        var wanted = new HashSet<string>(keys, System.StringComparer.Ordinal);
        var ids = new HashSet<string>(System.StringComparer.Ordinal);
        // First source: tasks whose linked element ids contain any wanted key.
        foreach (var t in project.Tasks)
            if (t.Id != null && t.LinkedIfcIds != null && t.LinkedIfcIds.Any(wanted.Contains))
                ids.Add(t.Id);

        // A null master definition id becomes "", which is passed to every source below.
        string def = Svc.MasterDefinitionId() ?? "";
        // Four further sources map task ids to linked keys; a failure in any of them is swallowed
        // in CollectTasks and only that source is skipped.
        CollectTasks(ids, wanted, () => GalvoFen.Anim4D.SiteTaskLinks.KeysByTask(def));
        CollectTasks(ids, wanted, () => GalvoFen.Terrain.TerrainTaskLinks.KeysByTask(def));
        CollectTasks(ids, wanted, () => PhaseService.TerrainKeysByTask(def));
        CollectTasks(ids, wanted, () => ElementTaskLinks.KeysByTask(def));

        // Names follow project task order, with blanks and duplicates removed; task ids not found
        // in the project add nothing.
        var names = project.Tasks
            .Where(t => t.Id != null && ids.Contains(t.Id))
            .Select(t => t.Name ?? "")
            .Where(s => s.Length > 0)
            .Distinct()
            .ToList();
        if (names.Count == 0) return "";
        // Example: names A, B, C, D give "A; B (+2)".
        return string.Join("; ", names.Take(2)) + (names.Count > 2 ? $" (+{names.Count - 2})" : "");
    }

    /// <summary>
    /// Calls the source inside the try, so an error while building or enumerating it is caught;
    /// tasks added before the error are kept.
    /// </summary>
    private static void CollectTasks(HashSet<string> ids, HashSet<string> wanted,
        Func<IEnumerable<KeyValuePair<string, HashSet<string>>>> source)
    {
        try
        {
            foreach (var (task, linkedKeys) in source())
                if (linkedKeys.Any(wanted.Contains)) ids.Add(task);
        }
        catch { /* nguồn liên kết chưa sẵn */ }
    }

    // --- Sửa -----------------------------------------------------------------------

    private void CbbCreated_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised by Fill, a cleared selection, and the Mixed entry.
        if (_loading || CbbCreated.SelectedItem is not Opt o || o.Id == Mixed) return;
        // The edit runs fire-and-forget; ApplyAsync catches its own exceptions.
        _ = ApplyAsync(true, o.Id);
    }

    private void CbbDemo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CbbDemo.SelectedItem is not Opt o || o.Id == Mixed) return;
        _ = ApplyAsync(false, o.Id);
    }

    private void CbbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Only stores the mode; the combos are reloaded through the mode-change handler or the
        // next refresh.
        PhaseSelection.MemberMode = CbbMode.SelectedIndex == 1;
    }

    private void ChkSync_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        bool on = ChkSync.IsChecked == true;
        // Nothing happens without a project or when the setting already matches.
        if (!Svc.HasProject || Svc.Store.Settings.SyncAttach == on) return;
        // A non-empty message from SetEnabled is reported to the user.
        string? msg = PhaseTaskSync.SetEnabled(on);
        if (!string.IsNullOrEmpty(msg)) GalvoFen.Services.Bim3dUndoService.Report(msg);
        // Turning sync on or off can change task links, so the cache is dropped before refreshing.
        ClearCache();
        RequestRefresh();
    }

    /// <summary>Thứ tự giai đoạn; Hiện trạng và rỗng là 0, không có là -1.</summary>
    private int OrderOf(string id)
    {
        // Empty and existing share order 0 with the first window; an unknown id gives -1.
        if (string.IsNullOrEmpty(id) || id == "existing") return 0;
        return _windows.FindIndex(w => w.Id == id);
    }

    private async Task ApplyAsync(bool created, string id)
    {
        try
        {
            // Stops a pending debounce and claims a new sequence number, so a refresh already in
            // flight drops its result.
            _timer.Stop();
            int seq = ++_seq;
            PhaseSelection.Result sel = await PhaseSelection.ReadAsync(false);
            // A newer edit or refresh started during the read, so this edit is dropped.
            if (seq != _seq) return;
            if (sel.IsEmpty) { Hide(); return; }

            bool member = PhaseSelection.MemberMode;
            List<string> keys = sel.Keys(member);
            // Rows from the last Fill may lag behind the real selection if the debounce had not
            // fired yet.
            var cur = new HashSet<string>(_rows.Select(r => r.Key), System.StringComparer.Ordinal);
            // Vùng chọn đã đổi mà refresh chưa kịp chạy: nạp lại trước khi ghi.
            if (keys.Count != cur.Count || keys.Any(k => !cur.Contains(k)))
                Fill(sel, keys, member);
            // Any exception in reading or applying is swallowed and nothing is reported.
            Apply(created, id);
        }
        catch (System.Exception) { }
    }

    /// <summary>Giai đoạn mới có làm phá trước tạo không.</summary>
    private bool Conflicts(PhaseElementOverride? o, bool created, string target, int order)
    {
        // An empty target (clearing) or an absent override never conflicts.
        if (target.Length == 0 || o == null) return false;
        // Setting created conflicts with a known demolished phase ordered earlier; with windows A,
        // B, C, demolished B (1) and created C (2), 1 < 2 conflicts.
        if (created)
            return !string.IsNullOrEmpty(o.DemolishedPhaseId)
                   && OrderOf(o.DemolishedPhaseId) >= 0 && OrderOf(o.DemolishedPhaseId) < order;
        // Setting demolished conflicts when the existing created phase is ordered after the new
        // one.
        return !string.IsNullOrEmpty(o.CreatedPhaseId) && OrderOf(o.CreatedPhaseId) > order;
    }

    private void Apply(bool created, string id)
    {
        // Works on a copy so the loop is not affected if _rows is replaced.
        var rows = _rows.ToList();
        if (rows.Count == 0) return;

        // The live override list is changed in place and then saved.
        var list = Svc.Store.Overrides;
        var byKey = new Dictionary<string, PhaseElementOverride>(System.StringComparer.Ordinal);
        foreach (var o in list)
            if (!string.IsNullOrEmpty(o.Key)) byKey[o.Key] = o;

        // "@" hoặc Tạo = rỗng trên phần đã gắn tiến độ: bỏ ghi đè.
        bool reset = id == Sched || (created && id.Length == 0);
        string target = id == Sched ? "" : id;
        int changed = 0, skipped = 0, cleared = 0;
        // Computed once, since every row gets the same target.
        int order = OrderOf(target);

        foreach (var row in rows)
        {
            byKey.TryGetValue(row.Key, out var ov);
            if (row.Linked)
            {
                // A reset removes the whole override, both phases, whichever combo was used.
                if (reset)
                {
                    if (ov != null)
                    {
                        list.Remove(ov);
                        byKey.Remove(row.Key);
                        cleared++;
                    }
                    continue;
                }

                bool fresh = false;
                if (ov == null)
                {
                    // A new override for a linked row starts from the schedule-derived phases, so
                    // the other field keeps the value shown.
                    ov = new PhaseElementOverride
                    {
                        Key = row.Key,
                        CreatedPhaseId = row.Created ?? "",
                        DemolishedPhaseId = row.Demolished ?? "",
                    };
                    list.Add(ov);
                    byKey[row.Key] = ov;
                    fresh = true;
                }

                if (Conflicts(ov, created, target, order))
                {
                    skipped++;
                    // A new override that conflicts is removed again, so no entry is left behind.
                    if (fresh)
                    {
                        list.Remove(ov);
                        byKey.Remove(row.Key);
                    }
                }
                else
                {
                    if (created) ov.CreatedPhaseId = target;
                    else ov.DemolishedPhaseId = target;
                    changed++;
                }
                continue;
            }

            // An inheriting row with no entry of its own is split from its group: it copies the
            // group's override, or else the row's shown phases.
            if (ov == null && row.Inherit)
            {
                // Tách khỏi nhóm: chép giai đoạn của nhóm trước khi gán riêng.
                byKey.TryGetValue(EffKey(row), out var grp);
                ov = new PhaseElementOverride
                {
                    Key = row.Key,
                    CreatedPhaseId = grp?.CreatedPhaseId ?? row.Created ?? "",
                    DemolishedPhaseId = grp?.DemolishedPhaseId ?? row.Demolished ?? "",
                };
                list.Add(ov);
                byKey[row.Key] = ov;
            }

            if (Conflicts(ov, created, target, order))
            {
                skipped++;
                continue;
            }

            if (ov == null)
            {
                // An unlinked row with no override that is being cleared is already unassigned, so
                // it counts as changed without writing anything.
                if (target.Length == 0)
                {
                    changed++;
                    continue;
                }
                ov = new PhaseElementOverride { Key = row.Key };
                list.Add(ov);
                byKey[row.Key] = ov;
            }
            if (created) ov.CreatedPhaseId = target;
            else ov.DemolishedPhaseId = target;
            changed++;
        }

        var keys = new HashSet<string>(rows.Select(r => r.Key), System.StringComparer.Ordinal);
        // Entries for the selected keys left with both phases empty are removed, so clearing
        // leaves no empty entries.
        list.RemoveAll(o => keys.Contains(o.Key)
                            && string.IsNullOrEmpty(o.CreatedPhaseId)
                            && string.IsNullOrEmpty(o.DemolishedPhaseId));
        Svc.Save();

        var parts = new List<string>();
        // The changed part shows whenever something changed or nothing was cleared, so a pure
        // reset reports only the cleared count.
        if (changed > 0 || cleared == 0)
            parts.Add($"đã đổi giai đoạn {(created ? "tạo" : "phá")} của {changed:N0} cấu kiện");
        if (cleared > 0)
            parts.Add($"đặt lại {cleared:N0} cấu kiện về theo tiến độ");
        if (skipped > 0)
            parts.Add($"{skipped:N0} cấu kiện bỏ qua vì giai đoạn phá trước giai đoạn tạo");
        string msg = string.Join("; ", parts) + ".";
        // The message is joined from parts and its first letter upper-cased before reporting.
        GalvoFen.Services.Bim3dUndoService.Report(char.ToUpper(msg[0]) + msg[1..]);
    }

    private void BtnManage_Click(object sender, RoutedEventArgs e) =>
        PhaseWIN.ShowFor(Window.GetWindow(this));

    /// <summary>
    /// Combo item; ToString returns Label so the combo shows it as text, and Indent gives the
    /// indent for the phase level.
    /// </summary>
    public sealed class Opt
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        /// <summary>
        /// The default indent is level 0, used by the fixed entries.
        /// </summary>
        public Thickness Indent { get; init; } = PhaseView3D.Indent(0);

        public override string ToString() => Label;
    }

    /// <summary>
    /// Per-key state built in Fill and read by the labels and by Apply.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Key is in the project's schedule-key set.
        /// </summary>
        public bool Linked;
        /// <summary>
        /// Linked and has an override with at least one non-empty phase.
        /// </summary>
        public bool Overridden;
        /// <summary>
        /// Phases come from the key's group because it has no entry of its own.
        /// </summary>
        public bool Inherit;
        /// <summary>
        /// Null means unassigned; Fill and Apply turn it into "" where an id string is needed.
        /// </summary>
        public string? Created;
        public string? Demolished;
        /// <summary>
        /// Selection key, compared ordinally with override keys.
        /// </summary>
        public string Key = "";
    }
}
