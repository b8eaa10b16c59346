/*
 * Edits the project's phase list held by the phase service in a single reusable WPF window. Phases
 * form a tree, and each phase's end date comes either from a schedule task anchor or from a fixed
 * date. The window also keeps manual per-element overrides of the phase that creates an element
 * and the phase that demolishes it. Every edit changes Svc.Store in place, then SaveAndRefresh
 * persists it and rebuilds the grid rows from the windows the service computes, so _windows and
 * _rows reflect the latest Refresh. Manual assignment and the Revit IFC import both skip elements
 * the schedule already covers and keep demolition from coming before creation. The _ready and
 * _committing flags stop programmatic control updates and in-grid commits from re-entering the
 * save and refresh path.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Find;
using GalvoFen.Helps;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.TimeLiner;
using GalvoFen.ViewModels;
using Key = System.Windows.Input.Key;

namespace GalvoFen.Phasing;

/// <summary>
/// Cửa sổ Phasing: giai đoạn (cây, kiểu MS Project), nguồn ngày giai đoạn lấy từ tiến độ
/// hoặc ngày cố định, gán tay cấu kiện vào giai đoạn tạo, phá.
/// </summary>
public partial class PhaseWIN : Window
{
    /// <summary>
    /// The one open instance. ShowFor brings it forward instead of creating a second window, and
    /// Window_Closed clears it.
    /// </summary>
    private static PhaseWIN? _open;
    /// <summary>
    /// Bounds of the last window closed while not minimized. The field is static, so a window
    /// opened later in the same session reopens where the previous one was.
    /// </summary>
    private static Rect? _lastBounds;
    /// <summary>
    /// False while settings are being written into the controls, so their change handlers return
    /// early instead of writing the same values back to the store. Window_Loaded sets it to true
    /// after the first load.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while the code itself calls CommitEdit on the grid, so Window_Activated, CellEditEnding
    /// and their deferred work do not start a second commit or refresh in the middle of one.
    /// </summary>
    private bool _committing;

    private static PhaseService Svc => PhaseService.Instance;

    /// <summary>
    /// Rows bound to the grid, rebuilt as new objects on every Refresh from the visible windows
    /// only. Selection is therefore restored by id, not by reference.
    /// </summary>
    private List<PhaseRow> _rows = new();
    /// <summary>
    /// Full computed phase list in display order, including children hidden under collapsed
    /// parents. OrderOf, the date suggestions and ToggleAll read this list rather than _rows, so
    /// collapsing does not change a phase's rank.
    /// </summary>
    private List<PhaseWindow> _windows = new();

    // ===== Gán cấu kiện từ lựa chọn =====

    /// <summary>Tên thông số Phase Created, Phase Demolished của Revit trong IFC.</summary>
    private static readonly string[] RevitCreated = { "Phase Created", "PhaseCreated", "Giai đoạn tạo" };
    /// <summary>
    /// Matched after NormName, so case, diacritics, underscores and surrounding spaces in the IFC
    /// property name do not matter.
    /// </summary>
    private static readonly string[] RevitDemolished = { "Phase Demolished", "PhaseDemolished", "Giai đoạn phá" };

    /// <summary>Chìa của cấu kiện: mã số viết theo InvariantCulture.</summary>
    internal static string KeyOf(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Text for the manual-assignment column of one phase. It counts the overrides whose created id
    /// equals phaseId and those whose demolished id equals it. Example: 3 creations and 1
    /// demolition give "3 tạo, 1 phá", and a phase with neither gets an empty string, so its cell
    /// stays blank. Counts use the current culture's group separator.
    /// </summary>
    private static string ManualText(string phaseId)
    {
        List<PhaseElementOverride> ov = Svc.Store.Overrides;
        if (ov.Count == 0)
            return "";
        int created = ov.Count(o => o.CreatedPhaseId == phaseId);
        int demolished = ov.Count(o => o.DemolishedPhaseId == phaseId);
        List<string> parts = new();
        if (created > 0)
            parts.Add(created.ToString("N0", CultureInfo.CurrentCulture) + " tạo");
        if (demolished > 0)
            parts.Add(demolished.ToString("N0", CultureInfo.CurrentCulture) + " phá");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Keys of whatever is currently selected across the views, taken in PhaseSelection's member
    /// mode. Callers treat an empty list as nothing selected.
    /// </summary>
    private static async Task<List<string>> SelectedKeysAsync()
    {
        PhaseSelection.Result lines = await PhaseSelection.ReadAsync(true);
        return lines.Keys(PhaseSelection.MemberMode);
    }

    /// <summary>Giai đoạn được chọn trong bảng, hoặc null (kèm báo nếu chưa chọn dòng nào).</summary>
    private PhaseRow? AssignTarget()
    {
        if (GridPhases.SelectedItem is PhaseRow row)
            return row;
        BTMessage.Show("Chọn 1 giai đoạn trong bảng trước.",
            MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
        return null;
    }

    /// <summary>
    /// Rank of a phase within _windows, or -1 if the id is not there. The assign checks compare
    /// these ranks to decide whether a demolition phase comes before a creation phase.
    /// </summary>
    private int OrderOf(string id) => _windows.FindIndex(w => w.Id == id);

    private async void BtnAssignCreate_Click(object sender, RoutedEventArgs e)
        => await AssignAsync(created: true);

    private async void BtnAssignDemo_Click(object sender, RoutedEventArgs e)
        => await AssignAsync(created: false);

    /// <summary>
    /// Assigns the selected elements to the phase row chosen in the grid, as either their creating
    /// or their demolishing phase, then reports three counts: changed elements, elements skipped
    /// because the schedule drives them, and elements skipped for order.
    /// </summary>
    private async Task AssignAsync(bool created)
    {
        // Commits any typed cell edit first, so the row read below and the refresh afterwards both
        // see it.
        EndEdit();
        PhaseRow? row = AssignTarget();
        if (row == null)
            return;
        // The existing-condition phase can receive creations but not demolitions.
        if (!created && row.IsExisting)
        {
            BTMessage.Show("Không phá ở Hiện trạng. Chọn giai đoạn phá dỡ trong bảng.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        // Reading the selection is awaited, so the grid row chosen above stays the target even if
        // the selection changes meanwhile.
        List<string> keys = await SelectedKeysAsync();
        if (keys.Count == 0)
        {
            BTMessage.Show("Chưa chọn cấu kiện nào. Chọn trong 3D (Ctrl+bấm để chọn nhiều), Browser hoặc Find trước.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        // The key set of the master schedule. Any element in it is counted as already driven by
        // the schedule and is never given a manual override here.
        GanttProject project = Svc.MasterProject(out _);
        HashSet<string> linked = Svc.ScheduleKeys(project);
        List<PhaseElementOverride> ov = Svc.Store.Overrides;
        // Index of existing overrides by key, so each element updates its own record instead of
        // gaining a duplicate. If the store holds two records for one key, the later one wins.
        var byKey = new Dictionary<string, PhaseElementOverride>(StringComparer.Ordinal);
        foreach (PhaseElementOverride o in ov)
        {
            if (!string.IsNullOrEmpty(o.Key))
                byKey[o.Key] = o;
        }
        int changed = 0;
        int already = 0;
        int skipped = 0;
        // The target's rank. Each order check below compares another phase's rank against this
        // value.
        int order = OrderOf(row.Id);
        foreach (string k in keys)
        {
            if (linked.Contains(k))
            {
                // Tiến độ quyết định vòng đời: không ghi đè, không cho mâu thuẫn trong dữ liệu.
                already++;
                continue;
            }
            // o is null for an element with no override yet, and both order checks then pass.
            // Example: creating at rank 3 an element demolished at rank 1 is skipped. Creating and
            // demolishing in the same phase passes, because the comparison is strict. A demolished
            // id missing from _windows ranks -1 and does not block.
            byKey.TryGetValue(k, out PhaseElementOverride? o);
            // Không để giai đoạn phá đứng trước giai đoạn tạo.
            if (created && o != null && !string.IsNullOrEmpty(o.DemolishedPhaseId)
                && OrderOf(o.DemolishedPhaseId) is var di && di >= 0 && di < order)
            {
                skipped++;
                continue;
            }
            // Mirror of the check above. Demolishing at rank 2 an element created at rank 4 is
            // skipped. A created id missing from _windows ranks -1, which is never greater than
            // the target rank.
            if (!created && o != null && !string.IsNullOrEmpty(o.CreatedPhaseId)
                && OrderOf(o.CreatedPhaseId) is var ci && ci > order)
            {
                skipped++;
                continue;
            }
            // The record is created only after both checks pass, so skipped elements leave no
            // empty override behind.
            if (o == null)
            {
                o = new PhaseElementOverride { Key = k };
                ov.Add(o);
                byKey[k] = o;
            }
            if (created)
                o.CreatedPhaseId = row.Id;
            else
                o.DemolishedPhaseId = row.Id;
            // Elements that were already in this phase are rewritten and still counted as changed.
            changed++;
        }
        // Saves even when nothing changed, and keeps the target row selected after the rebuild.
        SaveAndRefresh(row.Id);
        string msg = $"{changed:N0} cấu kiện {(created ? "tạo" : "phá")} ở \"{row.Code} {row.Name}\".";
        if (already > 0)
            msg += $" {already:N0} cấu kiện đã gắn tiến độ nên bỏ qua (tiến độ quyết định).";
        if (skipped > 0)
            msg += $" {skipped:N0} cấu kiện bỏ qua vì giai đoạn phá trước giai đoạn tạo.";
        TxtStatus.Text = msg;
    }

    /// <summary>
    /// Removes every override for the selected elements, both the creation and the demolition
    /// assignment, whichever phase row is selected in the grid.
    /// </summary>
    private async void BtnAssignClear_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        List<string> keys = await SelectedKeysAsync();
        // Ordinal set, so duplicate keys in the selection count once and the RemoveAll lookup is a
        // hash test.
        var set = new HashSet<string>(keys, StringComparer.Ordinal);
        if (set.Count == 0)
        {
            BTMessage.Show("Chưa chọn cấu kiện nào.", MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        int removed = Svc.Store.Overrides.RemoveAll(o => set.Contains(o.Key));
        // Saves only when a record was actually removed. The status text reports either way.
        if (removed > 0)
            SaveAndRefresh();
        TxtStatus.Text = removed > 0
            ? $"Đã bỏ gán tay {removed:N0} cấu kiện."
            : "Cấu kiện đang chọn chưa gán tay.";
    }

    /// <summary>
    /// Selects in every view the elements manually assigned to the chosen phase, as either its
    /// creation or its demolition. It does not include elements the schedule links to that phase.
    /// </summary>
    private async void BtnAssignSelect_Click(object sender, RoutedEventArgs e)
    {
        PhaseRow? row = AssignTarget();
        if (row == null)
            return;
        List<string> keys = Svc.Store.Overrides.Where(o => o.CreatedPhaseId == row.Id
                || o.DemolishedPhaseId == row.Id)
            .Select(o => o.Key).ToList();
        if (keys.Count == 0)
        {
            TxtStatus.Text = "Giai đoạn này chưa có cấu kiện gán tay.";
            return;
        }
        try
        {
            // Purely numeric keys become element ids. Keys with a "site:" prefix fail to parse,
            // become -1 and are filtered out here, then are handled separately below.
            var ids = keys.Select(k => int.TryParse(k, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int n) ? n : -1).Where(n => n >= 0).ToList();
            MainWindow? main = MainWindow.Instance;
            // Pushes the ids to the main window selection, the browser and the viewer highlight in
            // turn. The viewer call is awaited, so the site and terrain selections follow it.
            if (main != null && ids.Count > 0)
            {
                main.SetSelectedElementsFromGlobalIds(ids);
                MainVM.Instance?.browserVM?.SetSelectedElements(ids);
                await main.SendIdsToViewerPublic("highlightIds", ids);
            }
            // Keys with the "site:" prefix lose the prefix and go to the site bridge as one JSON
            // array inside a script call with mode "set". Example: "site:ab" and "site:cd" give
            // selectMany(["ab","cd"],"set").
            List<string> sites = keys.Where(k => k.StartsWith("site:", StringComparison.Ordinal))
                .Select(k => k.Substring("site:".Length)).ToList();
            if (sites.Count > 0)
            {
                await SiteBridge.CallAsync("selectMany(" +
                    JsonSerializer.Serialize(sites) + ",\"set\")");
            }
            // The full key list is passed to the terrain links, which receive numeric and site
            // keys alike.
            await TerrainTaskLinks.SelectAsync(keys);
            TxtStatus.Text = $"Đã chọn {keys.Count:N0} cấu kiện gán tay ở \"{row.Code} {row.Name}\".";
        }
        catch
        {
        }
    }

    /// <summary>Chuẩn hoá tên để so: bỏ dấu, chữ thường, gạch dưới thành khoảng trắng.</summary>
    private static string NormName(string s)
        => FindEngine.RemoveDiacritics((s ?? "").Trim()).ToLowerInvariant().Replace("_", " ").Replace("  ", " ");

    /// <summary>
    /// True for the existing-condition phase names in English or Vietnamese after normalization.
    /// "Existing", "EXISTING", "Hiện trạng" and "hien_co" all match.
    /// </summary>
    private static bool IsExistingName(string s)
    {
        string n = NormName(s);
        return n == "existing" || n == "hien trang" || n == "hien co";
    }

    /// <summary>
    /// Thông số Phase Created, Phase Demolished của mô hình IFC đang mở. Thuộc tính có được khi
    /// xuất IFC từ Revit bật "Export Revit property sets". Trả danh mục, thuộc tính ứng với tên đã cho.
    /// </summary>
    private static List<(string Category, string Property)> RevitProps(
        List<FindCategoryInfo> cats, string[] names)
    {
        // The wanted names are normalized once, then each catalog property name is normalized and
        // compared. One parameter found under several categories yields one pair per category.
        HashSet<string> target = names.Select(NormName).ToHashSet();
        var hits = new List<(string, string)>();
        foreach (FindCategoryInfo cat in cats)
            foreach (FindPropertyInfo p in cat.Properties)
                if (target.Contains(NormName(p.Name)))
                    hits.Add((cat.Name, p.Name));
        return hits;
    }

    /// <summary>
    /// Mỗi giá trị khác trống của thông số, kèm mã cấu kiện có giá trị đó. Gộp theo tên giá trị
    /// không phân biệt hoa thường, vì cùng một giai đoạn thường viết lẫn lộn "Existing" với
    /// "EXISTING".
    /// </summary>
    private static async Task<Dictionary<string, List<int>>> RevitValuesAsync(
        List<(string Category, string Property)> props)
    {
        // Keys are compared case-insensitively in the current culture. The first spelling seen
        // becomes the key that later shows in the confirmation and as the new phase name.
        var res = new Dictionary<string, List<int>>(StringComparer.CurrentCultureIgnoreCase);
        foreach ((string cat, string prop) in props)
        {
            List<string> values;
            try
            {
                // At most 200 distinct values per property. A property whose values cannot be read
                // is skipped, so the rest of the import still runs.
                values = FindEngine.GetDistinctValues(cat, prop, 200);
            }
            catch (Exception)
            {
                continue;
            }
            foreach (string v in values)
            {
                // Blank values and "None" or "Không" in any case or accent mean no phase and are
                // skipped.
                string val = (v ?? "").Trim();
                string n = NormName(val);
                if (val.Length == 0 || n == "none" || n == "khong")
                    continue;
                // One query per value, collecting the ids whose property equals it. Queries that
                // error or match nothing are dropped, so a value with no elements never becomes a
                // phase.
                FindResult r = await FindEngine.EvaluateAsync(new FindQuery
                {
                    Conditions =
                    {
                        new FindCondition { Category = cat, Property = prop,
                            Operator = FindOperator.Equals, Value = val },
                    },
                });
                if (r.Error != null || r.Ids.Count == 0)
                    continue;
                // Values that differ only in case merge into one list. The same element can arrive
                // through two categories, which is why duplicates are removed at the end.
                if (!res.TryGetValue(val, out List<int>? dest))
                    res[val] = dest = new List<int>();
                dest.AddRange(r.Ids);
            }
        }
        // Iterates over a copy of the keys, because assigning res[k] while enumerating res.Keys
        // would throw.
        foreach (string k in res.Keys.ToList())
            res[k] = res[k].Distinct().ToList();
        return res;
    }

    /// <summary>
    /// Tạo giai đoạn theo Phase Created, Phase Demolished đọc từ IFC của Revit và gán tay
    /// cấu kiện chưa gắn tiến độ vào các giai đoạn đó.
    /// </summary>
    private async void BtnImportRevit_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        List<FindCategoryInfo> cats;
        try
        {
            // Catalog of the model's categories and properties. If it cannot be built, an error is
            // shown and nothing changes.
            cats = FindEngine.BuildCatalog();
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không đọc được thông số mô hình.\n\n" + ex.Message, ex,
                "Giai đoạn", this);
            return;
        }
        List<(string Category, string Property)> created = RevitProps(cats, RevitCreated);
        List<(string Category, string Property)> demolished = RevitProps(cats, RevitDemolished);
        // Neither parameter exists in the model, so the user is told how to export the model with
        // these properties and nothing is changed.
        if (created.Count == 0 && demolished.Count == 0)
        {
            BTMessage.Show(
                "Mô hình IFC đang mở không có thông số Phase Created, Phase Demolished.\n" +
                "Khi xuất IFC từ Revit, bật \"Export Revit property sets\" (Modify Setup, " +
                "tab Property Sets) rồi nạp lại mô hình.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        TxtStatus.Text = "Đang đọc Phase Created, Phase Demolished của mô hình...";
        // Creation values are read first, then demolition values. Both are needed before phase
        // names can be resolved.
        Dictionary<string, List<int>> madeAt = await RevitValuesAsync(created);
        Dictionary<string, List<int>> removedAt = await RevitValuesAsync(demolished);
        if (madeAt.Count == 0 && removedAt.Count == 0)
        {
            TxtStatus.Text = "Thông số Phase Created, Phase Demolished của mô hình đều trống.";
            return;
        }
        HashSet<string> linked = Svc.ScheduleKeys(Svc.MasterProject(out _));
        // Tên đã có (bỏ dấu, hoa thường) thì dùng lại giai đoạn đó, còn lại tạo giai đoạn mới.
        List<string> names = madeAt.Keys.Concat(removedAt.Keys)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        // Maps each IFC value to a phase id. An existing-condition name maps to the literal
        // "existing". A stored phase with the same normalized name maps to that phase. Any other
        // name is queued to become a new phase.
        var nameToPhase = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        var newNames = new List<string>();
        foreach (string n in names)
        {
            if (IsExistingName(n))
            {
                nameToPhase[n] = "existing";
                continue;
            }
            ProjectPhase? hit = Svc.Store.Phases.FirstOrDefault(p => NormName(p.Name) == NormName(n));
            if (hit != null)
                nameToPhase[n] = hit.Id;
            else
                newNames.Add(n);
        }
        // Counts in the preview exclude schedule-linked elements via Missing, so they show only
        // elements that will change.
        var lines = new List<string>();
        foreach (KeyValuePair<string, List<int>> kv in madeAt)
            lines.Add($"Tạo ở \"{kv.Key}\": {Missing(kv.Value):N0} cấu kiện");
        foreach (KeyValuePair<string, List<int>> kv in removedAt)
            lines.Add($"Phá ở \"{kv.Key}\": {Missing(kv.Value):N0} cấu kiện");
        // Distinct schedule-linked elements across both maps. They are reported as staying with
        // the schedule and are left untouched below.
        int set = madeAt.Values.Concat(removedAt.Values).SelectMany(l => l).Distinct()
            .Count(i => linked.Contains(KeyOf(i)));
        // Nothing in the store has changed before this point, so a cancel needs no rollback.
        if (!BTMessage.Confirm("Đọc từ IFC (Revit):\n" + string.Join("\n", lines) +
            (newNames.Count > 0
                ? "\n\nGiai đoạn mới sẽ tạo: " + string.Join(", ", newNames) + " (ngày cố định, sắp lại bằng Lên, Xuống)."
                : "") +
            (set > 0 ? $"\n\n{set:N0} cấu kiện đã gắn tiến độ giữ theo tiến độ." : "") +
            "\n\nGán tay cũ của các cấu kiện này sẽ thay. Tiếp tục?",
            "Đọc Phase từ IFC", this, MessageInfo.Question, false))
        {
            TxtStatus.Text = "Đã huỷ đọc Phase từ IFC.";
            return;
        }
        List<ProjectPhase> phases = Svc.Store.Phases;
        // Normalizes the tree before counting root phases, so the new codes continue the existing
        // numbering.
        PhaseTree.Normalize(phases);
        // New phases are dated 30 days apart, starting after the last window that has an end date,
        // or after today. Example: last end on the 1st and two new names gives the 31st and 30
        // days later, coded GĐ4 and GĐ5 when three root phases exist. They are appended at the
        // end, which is why the prompt mentions reordering.
        DateTime start = _windows.LastOrDefault(w => w.EndDate.HasValue)?.EndDate ?? DateTime.Today;
        DateTime next = start.Date;
        int n0 = phases.Count(p => string.IsNullOrEmpty(p.ParentId));
        foreach (string n in newNames)
        {
            n0++;
            next = next.AddDays(30);
            var ph = new ProjectPhase
            {
                Code = "GĐ" + n0.ToString(CultureInfo.InvariantCulture),
                Name = n,
                FixedDate = next,
            };
            phases.Add(ph);
            nameToPhase[n] = ph.Id;
        }
        List<PhaseElementOverride> ov = Svc.Store.Overrides;
        var byKey = new Dictionary<string, PhaseElementOverride>(StringComparer.Ordinal);
        foreach (PhaseElementOverride o in ov)
        {
            if (!string.IsNullOrEmpty(o.Key))
                byKey[o.Key] = o;
        }
        // Get-or-create for an override by key. A new record is added to the store and to the
        // index, so a later call for the same key reuses it.
        PhaseElementOverride ElOf(string k)
        {
            if (byKey.TryGetValue(k, out PhaseElementOverride? e))
                return e;
            e = new PhaseElementOverride { Key = k };
            ov.Add(e);
            byKey[k] = e;
            return e;
        }
        int madeCount = 0;
        int removedCount = 0;
        foreach (KeyValuePair<string, List<int>> kv in madeAt)
        {
            string pid = nameToPhase[kv.Key];
            foreach (int id in kv.Value)
            {
                string k = KeyOf(id);
                // Tiến độ quyết định vòng đời: bỏ qua cấu kiện đã gắn tiến độ.
                if (linked.Contains(k))
                    continue;
                PhaseElementOverride o = ElOf(k);
                o.CreatedPhaseId = pid;
                // A creation assignment clears any old demolition. The demolition loop runs
                // afterwards and sets it again wherever the IFC gives one, so swapping the two
                // loops would erase imported demolitions.
                o.DemolishedPhaseId = "";
                madeCount++;
            }
        }
        foreach (KeyValuePair<string, List<int>> kv in removedAt)
        {
            string pid = nameToPhase[kv.Key];
            // Demolition in the existing-condition phase is not recorded, matching the rule in
            // AssignAsync.
            if (pid == "existing")
                continue;
            foreach (int id in kv.Value)
            {
                string k = KeyOf(id);
                if (linked.Contains(k))
                    continue;
                ElOf(k).DemolishedPhaseId = pid;
                removedCount++;
            }
        }
        // Unlike AssignAsync, this import does not check whether demolition comes before creation.
        SaveAndRefresh();
        TxtStatus.Text = $"Đã đọc từ IFC: {madeCount:N0} cấu kiện có giai đoạn tạo, " +
            $"{removedCount:N0} cấu kiện có giai đoạn phá" +
            (newNames.Count > 0 ? $", tạo {newNames.Count} giai đoạn mới." : ".");
        // Local function used by the preview above. C# allows calling it before its declaration,
        // and it reads linked from the enclosing method.
        int Missing(List<int> ids) => ids.Count(i => !linked.Contains(KeyOf(i)));
    }

    public PhaseWIN()
    {
        InitializeComponent();
        // Runs on every construction, before any handler uses the phase-task sync.
        PhaseTaskSync.EnsureWired();
    }

    /// <summary>
    /// Opens the phasing window or brings the open one forward. A minimized instance is restored
    /// and activated instead of opening a second window.
    /// </summary>
    public static void ShowFor(Window owner)
    {
        if (_open != null)
        {
            if (!_open.IsVisible) _open.Show();
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        // A new window is refused when no project is open. A window that is already open is still
        // shown, because the check comes after the reuse branch.
        if (!Svc.HasProject)
        {
            BTMessage.Show("Chưa mở dự án. Mở hoặc tạo dự án trước.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        var win = new PhaseWIN();
        // The owner is set only if it is visible. Otherwise the window starts centered on the
        // screen.
        if (owner != null && owner.IsVisible)
            win.Owner = owner;
        else
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Saved bounds override the startup location. Saved width and height are applied only if
        // they are at least the window's minimums.
        if (_lastBounds is Rect b)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = b.Left;
            win.Top = b.Top;
            if (b.Width >= win.MinWidth)
                win.Width = b.Width;
            if (b.Height >= win.MinHeight)
                win.Height = b.Height;
        }
        // Recorded before Show, so a second ShowFor call during showing reuses this instance.
        _open = win;
        win.Show();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribes here and unsubscribes in Window_Closed, so a closed window is not held by the
        // service event. Exceptions from the service are ignored.
        try { TimeLinerService.Instance.DefinitionsChanged += OnDefinitionsChanged; } catch { }
        // Settings load while _ready is still false, so their change handlers skip saving. Only
        // afterwards does the first Refresh run.
        LoadSettings();
        _ready = true;
        Refresh();
    }

    /// <summary>
    /// Định nghĩa công tác đổi bên ngoài (tab TimeLiner...): nạp lại để tên giai đoạn và ngày
    /// gắn công tác theo kịp ngay giữa phiên.
    /// </summary>
    private void OnDefinitionsChanged()
    {
        // Deferred through the dispatcher at Background priority, so it runs on the UI thread
        // after pending work, whichever thread raised the event.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            LoadSettings();
            Refresh();
        }));
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        try { TimeLinerService.Instance.DefinitionsChanged -= OnDefinitionsChanged; } catch { }
        // A minimized close keeps the previous bounds, so a later window does not reopen at the
        // minimized position.
        if (WindowState != WindowState.Minimized) _lastBounds = new Rect(Left, Top, Width, Height);
        // Cleared only if this instance is the recorded one, so an older window closing late does
        // not reset _open.
        if (ReferenceEquals(_open, this))
            _open = null;
    }

    private void Window_Activated(object sender, EventArgs e)
    {
        // Recomputes on each activation so that changes made in other windows appear. It is
        // skipped while the user types in a cell or while a commit is running.
        if (_ready && !_committing && !IsEditing())
            Refresh();
    }

    /// <summary>Đang gõ trong ô của lưới hay ô ngày thì không Refresh đè lên.</summary>
    private bool IsEditing()
    {
        // Counts as editing only when the grid has a current column, holds keyboard focus, and the
        // focused element is a text box or a date picker. Merely selecting a cell does not count.
        bool cellEdit = GridPhases.CurrentCell.Column != null && GridPhases.IsKeyboardFocusWithin;
        return cellEdit && (Keyboard.FocusedElement is System.Windows.Controls.TextBox
            || Keyboard.FocusedElement is DatePicker);
    }

    private void LoadSettings()
    {
        // Restores the earlier flag instead of forcing true, so this works both at load, where it
        // stays false, and mid-session from OnDefinitionsChanged.
        bool was = _ready;
        _ready = false;
        List<SiteTaskDef> defs = SiteTasks.Definitions();
        CbbDef.ItemsSource = defs;
        string master = Svc.MasterDefinitionId();
        CbbDef.SelectedItem = defs.FirstOrDefault(d => d.Id == master);
        PhaseSettings s = Svc.Store.Settings;
        // Index 1 means UseActual is true. The combo items must stay in that order.
        CbbDate.SelectedIndex = s.UseActual ? 1 : 0;
        // The selected index equals the UnlinkedRule value, so the combo items must follow the
        // enum order.
        CbbUnlinked.SelectedIndex = (int)s.Unlinked;
        ChkSync.IsChecked = s.SyncAttach;
        _ready = was;
    }

    /// <summary>Bật, tắt gắn giai đoạn vào công tác.</summary>
    private void ChkSync_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the change Refresh makes when it syncs the checkbox to the stored setting.
        if (!_ready)
            return;
        bool on = ChkSync.IsChecked == true;
        if (Svc.Store.Settings.SyncAttach == on)
            return;
        // A non-empty result names an activity that is reported to the undo service. An empty
        // result reports nothing.
        string activity = PhaseTaskSync.SetEnabled(on);
        if (!string.IsNullOrEmpty(activity))
            Bim3dUndoService.Report(activity);
        Refresh();
    }

    /// <summary>Đổi tiến độ nguồn: lưu ngay.</summary>
    private void CbbDef_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores load-time changes and empty selections. The stored id is compared below, so
        // reselecting the same schedule does not save.
        if (!_ready || CbbDef.SelectedItem is not SiteTaskDef d)
            return;
        if (Svc.Store.Settings.TimeLinerId == d.Id)
            return;
        Svc.Store.Settings.TimeLinerId = d.Id;
        SaveAndRefresh();
    }

    private void CbbSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
            return;
        PhaseSettings s = Svc.Store.Settings;
        s.UseActual = CbbDate.SelectedIndex == 1;
        int u = CbbUnlinked.SelectedIndex;
        // An index outside 0 to 2, such as -1 when nothing is selected, falls back to rule 2.
        s.Unlinked = (UnlinkedRule)(u >= 0 && u <= 2 ? CbbUnlinked.SelectedIndex : 2);
        SaveAndRefresh();
    }

    /// <summary>
    /// Rebuilds the rows and the status line from the service, then reselects selectId. A null
    /// selectId keeps the current row, while an empty string selects nothing.
    /// </summary>
    private void Refresh(string? selectId = null)
    {
        selectId ??= (GridPhases.SelectedItem as PhaseRow)?.Id;
        try
        {
            // Writes the stored value into the checkbox with _ready off, so ChkSync_Changed does
            // not treat it as a user change.
            if (ChkSync.IsChecked != Svc.Store.Settings.SyncAttach)
            {
                bool w = _ready;
                _ready = false;
                try { ChkSync.IsChecked = Svc.Store.Settings.SyncAttach; }
                finally { _ready = w; }
            }
            GanttProject? project = Svc.MasterProject(out TimeLinerVM? vm);
            List<PhaseWindow> windows = Svc.Windows(project);
            // An empty project stands in when there is no schedule. A null index leaves each row's
            // count null.
            ElementLifecycleIndex? index = Svc.BuildIndex(project ?? new GanttProject(), vm);
            // Chi phí tự ước của giai đoạn; không tính được thì hàm trả null.
            Func<PhaseWindow, double>? cost = Svc.CostCalculator(project);
            _windows = windows;
            ExpandTo(windows, selectId);
            // Only rows that are not hidden under a collapsed parent are created. Each row gets
            // its count, collapsed flag, manual text and cost, with the cost blank for the
            // existing-condition phase or when no calculator is available.
            _rows = Visible(windows).Select(w => new PhaseRow(w,
                index != null ? Svc.Count(index, w) : null, _collapsed.Contains(w.Id))
            {
                ManualText = ManualText(w.Id),
                CostText = cost != null && !w.IsExisting ? FormatCost(cost(w)) : "",
            }).ToList();
            GridPhases.ItemsSource = _rows;
            PhaseRow? sel = _rows.FirstOrDefault(r => r.Id == selectId);
            if (sel != null)
            {
                GridPhases.SelectedItem = sel;
                GridPhases.ScrollIntoView(sel);
            }
            // One window is excluded from the count, matching the status text "after existing".
            // lif counts phases that are neither the existing one nor a parent, and the detail
            // count shows only when it differs.
            int count = windows.Count - 1;
            int lif = windows.Count(w => !w.IsExisting && !w.IsParent);
            int lost = windows.Count(w => w.AnchorLost);
            int outOrder = windows.Count(w => w.OutOfOrder);
            string? modelName = (CbbDef.SelectedItem as SiteTaskDef)?.Name;
            TxtStatus.Text = (project != null
                ? $"{count} giai đoạn sau Hiện trạng"
                  + (lif != count ? $" ({lif} giai đoạn chi tiết)" : "")
                  + $". Tiến độ {modelName}: "
                  + $"{index?.TaskCount ?? 0:N0} công tác, {index?.Elements.Count ?? 0:N0} cấu kiện gắn tiến độ."
                : "Dự án chưa có tiến độ (tab 4D, TimeLiner). Giai đoạn chỉ đặt được theo ngày cố định.")
                + (lost > 0 ? $" {lost} mốc mất công tác neo (chữ đỏ)." : "")
                + (outOrder > 0 ? $" {outOrder} giai đoạn có mốc sớm hơn giai đoạn trước (chữ đỏ, bấm Xếp theo ngày)." : "");
        }
        catch (Exception ex)
        {
            // A failure only sets the status text, and the grid keeps the rows from the last
            // successful refresh.
            TxtStatus.Text = "Không tính được giai đoạn: " + ex.Message;
        }
    }

    /// <summary>Id các giai đoạn cha đang thu gọn.</summary>
    private static readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);

    /// <summary>
    /// Yields the windows to show, in order. Example: a collapsed parent at level 0 sets hideBelow
    /// to 0, so the following level 1 and 2 windows are skipped until one at level 0 or below
    /// resets it. The existing-condition window is always shown. _collapsed is static, so collapsed
    /// parents stay collapsed across windows in the session.
    /// </summary>
    private static IEnumerable<PhaseWindow> Visible(List<PhaseWindow> windows)
    {
        int hideBelow = int.MaxValue;
        foreach (PhaseWindow w in windows)
        {
            if (!w.IsExisting && w.Level > hideBelow)
                continue;
            hideBelow = int.MaxValue;
            yield return w;
            if (w.IsParent && _collapsed.Contains(w.Id))
                hideBelow = w.Level;
        }
    }

    /// <summary>Mở các giai đoạn cha bao quanh dòng vừa chọn để nó luôn hiện ra được.</summary>
    private static void ExpandTo(List<PhaseWindow> windows, string? id)
    {
        // Walks back from the selected window. Each earlier window with a lower level is an
        // ancestor and is expanded, and the level then tightens to it. Example: selecting at level
        // 2 expands the nearest earlier level 1 window, then the nearest earlier level 0 window.
        if (string.IsNullOrEmpty(id) || _collapsed.Count == 0)
            return;
        int index = windows.FindIndex(w => w.Id == id);
        if (index < 0)
            return;
        int level = windows[index].Level;
        for (int i = index - 1; i >= 0 && level > 0; i--)
        {
            if (windows[i].IsExisting || windows[i].Level >= level)
                continue;
            _collapsed.Remove(windows[i].Id);
            level = windows[i].Level;
        }
    }

    /// <summary>Bấm mũi tên của dòng cha thu gọn hoặc mở rộng.</summary>
    private void Toggle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only parent rows toggle. The event is marked handled so the click does not also start a
        // cell edit or change the selection.
        if ((sender as FrameworkElement)?.DataContext is not PhaseRow row || !row.IsParent)
            return;
        e.Handled = true;
        EndEdit();
        // Remove returns false when the parent was not collapsed, and it is then added, so one
        // call toggles the state.
        if (!_collapsed.Remove(row.Id))
            _collapsed.Add(row.Id);
        Refresh(row.Id);
    }

    /// <summary>
    /// Bấm mũi tên ở tiêu đề cột thu gọn hoặc mở rộng mọi giai đoạn cha. Còn giai đoạn cha nào
    /// đang mở thì thu gọn hết; tất cả đã thu gọn thì mở rộng hết.
    /// </summary>
    private void ToggleAll_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        EndEdit();
        // Reads parents from _windows, so parents hidden inside collapsed branches are included
        // too.
        List<string> parents = _windows.Where(w => w.IsParent).Select(w => w.Id).ToList();
        if (parents.Count == 0)
            return;
        bool anyOpen = parents.Any(id => !_collapsed.Contains(id));
        if (anyOpen)
        {
            foreach (string id in parents)
                _collapsed.Add(id);
        }
        else
        {
            _collapsed.Clear();
        }
        // Giai đoạn đang chọn có thể vừa bị gập mất.
        PhaseRow? sel = SelectedPhase();
        // A level-0 selection stays visible after collapsing, so it is kept. Otherwise an empty
        // string, not null, is passed, so Refresh does not fall back to the row that may now be
        // hidden.
        Refresh(sel != null && sel.Window.Level == 0 ? sel.Id : "");
    }

    private void BtnFilters_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        try
        {
            // Modal and owned by this window. Any failure opening it is shown to the user instead
            // of propagating.
            var wnd = new PhaseFilterWIN { Owner = this };
            wnd.ShowDialog();
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không mở được bộ lọc giai đoạn.\n\n" + ex.Message,
                ex, "Giai đoạn", this);
        }
    }

    /// <summary>
    /// Persists the store and then refreshes even if saving failed, so the grid shows the in-memory
    /// state that the error message refers to.
    /// </summary>
    private void SaveAndRefresh(string? selectId = null)
    {
        try
        {
            Svc.Save();
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không ghi được giai đoạn vào dự án.\n\n" + ex.Message, ex, "Giai đoạn", this);
        }
        Refresh(selectId);
    }

    // ===== Bảng phân cấp =====

    private void GridPhases_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Cancels edits the model does not allow, before the editor opens.
        if (e.Row.Item is not PhaseRow row)
            return;
        // Giai đoạn Hiện trạng không sửa được.
        if (row.IsExisting)
        {
            e.Cancel = true;
            return;
        }
        // Giai đoạn cha không có ngày riêng: ngày lấy theo giai đoạn con.
        if (row.IsParent && e.Column.Header is string h
            && (h == "Lệch (ngày)" || h == "Đến ngày"))
        {
            // Matched on the header text, so renaming those columns would quietly allow date edits
            // on parents.
            e.Cancel = true;
        }
    }

    private void GridPhases_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Reacts to real commits only. Cancelled edits and the commit started below do not trigger
        // it.
        if (e.EditAction != DataGridEditAction.Commit || _committing)
            return;
        string? id = (e.Row.Item as PhaseRow)?.Id;
        // Deferred so the current cell edit finishes before the whole row is committed and saved.
        // _committing is checked again inside, because CommitEdit raises this event again and an
        // earlier deferred call may already be running.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_committing)
                return;
            _committing = true;
            try { GridPhases.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            finally { _committing = false; }
            SaveAndRefresh(id);
        }));
    }

    /// <summary>Chi phí tự ước hiển thị trên dòng giai đoạn; dưới 0,5 thì để trống.</summary>
    private static string FormatCost(double v)
        => v >= 0.5 ? Math.Round(v).ToString("N0", CultureInfo.CurrentCulture) : "";

    /// <summary>Dòng đang chọn, nếu là giai đoạn thường (không phải Hiện trạng).</summary>
    private PhaseRow? SelectedPhase()
    {
        // Null for no selection and for the existing-condition row, so the structural commands
        // leave that row alone.
        return GridPhases.SelectedItem is PhaseRow { IsExisting: false } row ? row : null;
    }

    /// <summary>
    /// Commits a pending cell edit before a command reads or changes the store. _committing stops
    /// the activation refresh and the deferred save from running in the middle of it.
    /// </summary>
    private void EndEdit()
    {
        // Chỉ khi đang sửa ô trong bảng.
        if (!IsEditing())
            return;
        _committing = true;
        try
        {
            GridPhases.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch
        {
        }
        finally
        {
            _committing = false;
        }
    }

    /// <summary>
    /// Adds a sibling right after the selected phase and its whole subtree, or a new root phase at
    /// the end when nothing is selected.
    /// </summary>
    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        List<ProjectPhase> phases = Svc.Store.Phases;
        PhaseTree.Normalize(phases);
        PhaseRow? sel = SelectedPhase();
        string parentId = sel?.Phase?.ParentId ?? "";
        int index = phases.Count;
        // Base date is the selected phase's end, otherwise the last window with an end date,
        // otherwise today. The default date is 30 days later.
        DateTime baseDate = sel?.Window.EndDate ?? _windows.LastOrDefault(w => w.EndDate.HasValue)?.EndDate ?? DateTime.Today;
        DateTime fixedDate = baseDate.Date.AddDays(30);
        if (sel?.Phase != null)
        {
            (int start, int count) = PhaseTree.Block(phases, sel.Phase);
            // Position just past the selected phase's block, so the new phase does not split the
            // selection's children.
            index = start + count;
            // Gợi ý một nửa khoảng tới giai đoạn kế tiếp cùng cấp, để giai đoạn chèn vào vẫn trong trật tự.
            DateTime? nextEnd = _windows.Skip(index + 1)
                .FirstOrDefault(w => !w.IsParent && w.EndDate.HasValue && w.EndDate!.Value.Date > baseDate.Date)?.EndDate;
            // Halves the gap to the next later leaf. Example: base on day 0 and next end on day 20
            // gives day 10. A one-day gap gives day 1 through the Max.
            if (nextEnd.HasValue)
                fixedDate = baseDate.Date.AddDays(Math.Max(1, (nextEnd.Value.Date - baseDate.Date).Days / 2));
        }
        ProjectPhase? parent = phases.FirstOrDefault(p => p.Id == parentId);
        // The code numbers the new phase after its siblings. Example: with two root phases the new
        // one is GĐ3, named "Giai đoạn 3". Under parent GĐ2 with two children it is GĐ2.3, named
        // "Giai đoạn 2.3".
        int siblings = phases.Count(p => p.ParentId == parentId) + 1;
        string code = parent == null ? "GĐ" + siblings : parent.Code + "." + siblings;
        var np = new ProjectPhase
        {
            Code = code,
            Name = "Giai đoạn " + (parent == null ? siblings.ToString(CultureInfo.InvariantCulture) : code.Replace("GĐ", "")),
            ParentId = parentId,
            FixedDate = fixedDate,
        };
        // Math.Min keeps the insert in range if the computed index passes the end.
        phases.Insert(Math.Min(index, phases.Count), np);
        SaveAndRefresh(np.Id);
    }

    /// <summary>
    /// Anchors the selected leaf phase's end date to a schedule task the user picks. With no
    /// selection, it creates a new root phase named after that task.
    /// </summary>
    private void BtnAnchor_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        PhaseRow? sel = SelectedPhase();
        // Parent phases take their date from their children, so they cannot be anchored.
        if (sel != null && sel.IsParent)
        {
            BTMessage.Show("Giai đoạn có giai đoạn con lấy ngày theo các giai đoạn con.\n"
                + "Chọn 1 giai đoạn con, hoặc bỏ chọn để thêm giai đoạn mới.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        var wnd = new SiteTaskPickWIN(Svc.MasterDefinitionId()) { Owner = this };
        // A cancelled or empty pick leaves everything unchanged.
        if (wnd.ShowDialog() != true || wnd.Result == null)
            return;
        SitePickedTask t = wnd.Result;
        List<ProjectPhase> phases = Svc.Store.Phases;
        ProjectPhase ph;
        if (sel?.Phase != null)
        {
            ph = sel.Phase;
        }
        else
        {
            // Chưa chọn giai đoạn: thêm 1 giai đoạn mới ở cấp gốc, tên lấy theo mốc đã chọn.
            PhaseTree.Normalize(phases);
            int n = phases.Count(p => string.IsNullOrEmpty(p.ParentId)) + 1;
            ph = new ProjectPhase { Code = "GĐ" + n, Name = StripWhich(t.TaskName) };
            int at = phases.Count;
            // Chèn trước giai đoạn cấp gốc đầu tiên có ngày muộn hơn ngày mốc vừa chọn.
            foreach (PhaseWindow w in _windows)
            {
                // Inserts before the first root window that ends after the picked task date. If
                // that phase is missing from the list, IndexOf returns -1 and the new phase is
                // appended.
                if (w.Phase == null || w.Level != 0 || !w.EndDate.HasValue || w.EndDate.Value.Date <= t.Date.Date)
                    continue;
                at = phases.IndexOf(w.Phase);
                break;
            }
            phases.Insert(at < 0 ? phases.Count : at, ph);
        }
        // The anchor replaces any fixed date and resets the offset. CachedEnd takes the task date,
        // so the row has a date before the next recompute.
        ph.AnchorRef = t.TaskRef;
        ph.OffsetDays = 0;
        ph.FixedDate = null;
        ph.CachedEnd = t.Date;
        ph.AnchorLabel = t.TaskName;
        SaveAndRefresh(ph.Id);
    }

    /// <summary>
    /// Tên giai đoạn lấy từ nhãn mốc: bỏ phần trong ngoặc ở cuối và mã số ở đầu, giữ tên công việc.
    /// </summary>
    private static string StripWhich(string? label)
    {
        // Example: "1.2.3 Đổ móng (finish)" loses " (finish)" and then the numeric prefix, giving
        // "Đổ móng". A parenthesis at position 0 is not cut, and a first word with letters such as
        // "A1 Móng" is kept.
        string l = label ?? "";
        int paren = l.LastIndexOf(" (", StringComparison.Ordinal);
        if (paren > 0)
            l = l.Substring(0, paren);
        int space = l.IndexOf(' ');
        if (space > 0 && l.Substring(0, space).All(c => char.IsDigit(c) || c == '.'))
            l = l.Substring(space + 1);
        return l.Trim();
    }

    /// <summary>Công tác của tiến độ kèm cấp, cờ mốc và ngày kết thúc, để tạo giai đoạn theo cấu trúc tiến độ.</summary>
    private static List<PhaseSourceTask> SourceTasks(string defId)
    {
        // Milestone ids come from the master project. If reading it fails, the set stays empty and
        // no task is flagged as a milestone.
        var milestones = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            GanttProject? project = Svc.MasterProject(out _);
            if (project != null)
            {
                foreach (GanttTask t in project.Tasks)
                {
                    if (t.IsMilestone && !string.IsNullOrEmpty(t.Id))
                        milestones.Add(t.Id);
                }
            }
        }
        catch (Exception)
        {
        }
        // Ids that PhaseTaskSync reports as automatic are left out. Each task carries a reference
        // and a label for its finish date, which becomes the phase end.
        return SiteTasks.Load(defId)
            .Where(t => !PhaseTaskSync.IsAutoId(t.Id))
            .Select(t => new PhaseSourceTask(t.Id, t.Name, t.Level,
                milestones.Contains(t.Id), t.Finish, SiteTasks.MakeRef(defId, t.Id, "finish"),
                SiteTasks.Label(t, "finish")))
            .ToList();
    }

    /// <summary>Tạo giai đoạn từ cấu trúc tiến độ chủ đạo, chọn cấp chi tiết trong menu.</summary>
    private void BtnFromWbs_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        string? defId = Svc.MasterDefinitionId();
        if (defId == null)
        {
            BTMessage.Show("Dự án chưa có tiến độ (tab 4D, TimeLiner).",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        List<PhaseSourceTask> src = SourceTasks(defId);
        // Depth 0 means the schedule has no usable tasks, so no menu is built.
        int depth = PhaseTree.SourceDepth(src);
        if (depth == 0)
        {
            BTMessage.Show("Tiến độ chủ đạo chưa có công tác để tạo giai đoạn.\nThêm giai đoạn bằng nút Thêm hoặc Lấy mốc từ công tác.",
                MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = BtnFromWbs, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (TryFindResource("BeltarixContextMenu") is Style style)
            menu.Style = style;
        var mis = TryFindResource("BeltarixMenuItem") as Style;
        void AddItem(string header, string tip, int d)
        {
            var mi = new MenuItem { Header = header, ToolTip = tip };
            if (mis != null)
                mi.Style = mis;
            mi.Click += (_, _) => CreateFromSchedule(src, d, header);
            menu.Items.Add(mi);
        }
        AddItem("Chỉ giai đoạn chính (cấp 1)", "Mỗi nhóm công tác cấp 1 thành 1 giai đoạn, mốc cuối là ngày kết thúc nhóm", 1);
        // Menu levels for a depth of 4: level 1, levels 2 and 3, then full detail at 4. Depth 1
        // offers only the first item.
        for (int d = 2; d < depth; d++)
            AddItem($"Chi tiết tới cấp {d}", $"Nhóm, công tác tới cấp {d} thành giai đoạn con nằm trong giai đoạn của nhóm cha", d);
        if (depth > 1)
            AddItem("Chi tiết như tiến độ (tới từng công tác)", "Mọi nhóm, mọi công tác thành giai đoạn (bỏ mốc tiến độ), dùng cho bản vẽ trình tự thi công", depth);
        // The sync items appear only when phases already exist, because they add to an existing
        // tree.
        if (Svc.Store.Phases.Count > 0)
        {
            menu.Items.Add(new Separator());
            var add = new MenuItem
            {
                Header = "Bổ sung công tác mới của tiến độ (giữ giai đoạn đã có)",
                ToolTip = "Thêm giai đoạn cho các nhóm, công tác mới của tiến độ, đúng chỗ trong cây và thứ tự ngày. Giai đoạn đã có (tên, ký hiệu), gán tay của cấu kiện giữ nguyên.",
            };
            if (mis != null) add.Style = mis;
            add.Click += (_, _) => SyncNow();
            menu.Items.Add(add);
            var auto = new MenuItem
            {
                Header = (Svc.Store.Settings.ScheduleSync ? "✓ " : "") +
                    "Tự bổ sung khi tiến độ thêm công tác",
                ToolTip = "Bật: thêm công tác vào tiến độ (tab 4D) là giai đoạn tự thêm theo cấp chi tiết đã tạo. Bấm để " +
                    (Svc.Store.Settings.ScheduleSync ? "tắt." : "bật."),
            };
            if (mis != null) auto.Style = mis;
            auto.Click += (_, _) =>
            {
                // Flips the automatic sync setting and saves. The menu is rebuilt on the next
                // click, so the check mark follows.
                Svc.Store.Settings.ScheduleSync = !Svc.Store.Settings.ScheduleSync;
                SaveAndRefresh((GridPhases.SelectedItem as PhaseRow)?.Id);
            };
            menu.Items.Add(auto);
        }
        menu.IsOpen = true;
    }

    private void CreateFromSchedule(List<PhaseSourceTask> src, int depth, string label)
    {
        // Builds the phases at the chosen depth. Nothing happens if the schedule yields none.
        List<ProjectPhase> created = PhaseTree.FromSchedule(src, depth);
        if (created.Count == 0)
            return;
        List<ProjectPhase> phases = Svc.Store.Phases;
        // Asks for confirmation only when existing phases would be replaced. Overrides are kept,
        // so their phase ids may no longer match a phase.
        if (phases.Count > 0
            && !BTMessage.Confirm($"Thay {phases.Count} giai đoạn hiện có bằng {created.Count} giai đoạn: {label}?",
                "Tạo từ tiến độ", this, MessageInfo.Question, true))
        {
            return;
        }
        phases.Clear();
        phases.AddRange(created);
        // Full depth is stored as 99, the value SyncNow's message reads as following the schedule
        // fully.
        Svc.Store.Settings.ScheduleDepth = depth >= PhaseTree.SourceDepth(src) ? 99 : depth;
        // Bật luôn tự bổ sung giai đoạn khi tiến độ thêm công tác.
        Svc.Store.Settings.ScheduleSync = true;
        SaveAndRefresh(created[0].Id);
    }

    /// <summary>Thêm giai đoạn cho công tác tiến độ mới theo cấp chi tiết đã tạo, không động tới giai đoạn đang có.</summary>
    private void SyncNow()
    {
        // Adds phases for schedule tasks that are not yet represented, at the stored depth, and
        // reports them.
        EndEdit();
        (int added, int depth, List<ProjectPhase> items) = PhaseScheduleSync.Now(Svc);
        // Selects the first added phase, otherwise keeps the current row.
        string? select = items.FirstOrDefault()?.Id ?? (GridPhases.SelectedItem as PhaseRow)?.Id;
        SaveAndRefresh(select);
        string depthLabel = depth >= 99 ? "như tiến độ" : "tới cấp " + depth.ToString(CultureInfo.InvariantCulture);
        // Lists at most 14 added phases and marks any further ones with an ellipsis.
        BTMessage.Show(added > 0
            ? $"Đã thêm {added} giai đoạn cho công tác mới của tiến độ (chi tiết {depthLabel}):\n"
              + string.Join("\n", items.Take(14).Select(p => p.Code + "  " + p.Name))
              + (added > 14 ? "\n..." : "")
              + "\n\nGiai đoạn đã có và gán tay của cấu kiện giữ nguyên. Từ nay tiến độ thêm công tác thì giai đoạn tự thêm."
            : $"Giai đoạn đã đủ theo tiến độ (chi tiết {depthLabel}), không có công tác mới.",
            MessageInfo.Information, MessageButtons.OK, "Giai đoạn");
    }

    /// <summary>
    /// Deletes the selected phase together with its whole subtree, after confirmation. Overrides
    /// that point to the deleted phases are not touched.
    /// </summary>
    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        PhaseRow? sel = SelectedPhase();
        if (sel?.Phase == null)
            return;
        List<ProjectPhase> phases = Svc.Store.Phases;
        PhaseTree.Normalize(phases);
        (int start, int count) = PhaseTree.Block(phases, sel.Phase);
        if (start < 0)
            return;
        if (!BTMessage.Confirm(count > 1
            ? $"Xoá giai đoạn \"{sel.Code} {sel.Name}\" và {count - 1} giai đoạn con?"
            : $"Xoá giai đoạn \"{sel.Code} {sel.Name}\"?", "Giai đoạn", this, MessageInfo.Question, true))
        {
            return;
        }
        // The next selection is the phase after the block, otherwise the one before it, otherwise
        // nothing.
        string? next = start + count < phases.Count ? phases[start + count].Id
            : (start > 0 ? phases[start - 1].Id : null);
        phases.RemoveRange(start, count);
        SaveAndRefresh(next);
    }

    /// <summary>
    /// Applies a tree operation to the selected phase. It saves only if the operation reports a
    /// change, and keeps that phase selected.
    /// </summary>
    private void Move(Func<List<ProjectPhase>, ProjectPhase, bool> op)
    {
        PhaseRow? sel = SelectedPhase();
        if (sel?.Phase == null)
            return;
        EndEdit();
        List<ProjectPhase> phases = Svc.Store.Phases;
        PhaseTree.Normalize(phases);
        // Stops if the row's phase object is no longer in the store's list.
        if (!phases.Contains(sel.Phase) || !op(phases, sel.Phase))
            return;
        SaveAndRefresh(sel.Phase.Id);
    }

    private void BtnUp_Click(object sender, RoutedEventArgs e) => Move(PhaseTree.MoveUp);

    private void BtnDown_Click(object sender, RoutedEventArgs e) => Move(PhaseTree.MoveDown);

    private void BtnIndent_Click(object sender, RoutedEventArgs e) => Move(PhaseTree.Indent);

    private void BtnOutdent_Click(object sender, RoutedEventArgs e) => Move(PhaseTree.Outdent);

    private void BtnSort_Click(object sender, RoutedEventArgs e)
    {
        EndEdit();
        string? sel = SelectedPhase()?.Id;
        // The selection is captured by id before sorting, so the same phase stays selected after
        // the reorder.
        Svc.SortByDate();
        SaveAndRefresh(sel);
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the controls from the store first, so the settings are updated as well as the
        // grid.
        LoadSettings();
        Refresh();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Đổi tên giai đoạn đang chọn tại chỗ.</summary>
    private void MnuRename_Click(object sender, RoutedEventArgs e) => GridRename.Begin(GridPhases);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys go to the combo box while its list is open, so the arrows and Escape keep their
        // combo meaning there.
        if (Keyboard.FocusedElement is ComboBoxItem
            || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true })
        {
            return;
        }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+Shift with an arrow moves, indents or outdents the selected phase, but not while a
        // cell is being edited.
        if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Shift) && !IsEditing())
        {
            Func<List<ProjectPhase>, ProjectPhase, bool>? op = key switch
            {
                Key.Up => PhaseTree.MoveUp,
                Key.Down => PhaseTree.MoveDown,
                Key.Right => PhaseTree.Indent,
                Key.Left => PhaseTree.Outdent,
                _ => null,
            };
            if (op != null)
            {
                e.Handled = true;
                Move(op);
                return;
            }
        }
        // Escape closes the window and Delete deletes the selected phase, through the same
        // confirmation as the button. Both are ignored while a cell is being edited.
        if (e.Key == Key.Escape && !IsEditing())
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.Key == Key.Delete && !IsEditing() && SelectedPhase() != null)
        {
            e.Handled = true;
            BtnDelete_Click(this, new RoutedEventArgs());
        }
    }
}
