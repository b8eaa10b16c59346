/*
 * Answers schedule requests from the plan web view. Handle parses the message on the calling
 * thread, then queues work on the WPF dispatcher, where RespondAsync builds the table under a
 * one-at-a-time gate and passes it to sheetSchedSet along with the request id. BuildAsync loads
 * the schedule through ScheduleUCVM and turns its columns, grouped or flat rows and optional grand
 * total into JSON. Along the way it drops rows that fail the model and visible-element filters.
 * Each web view that has asked is held by a weak reference, so NotifyChanged, which a phase change
 * also fires after the first request, can tell all live ones to refresh.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Data;
using GalvoFen.Phasing;
using GalvoFen.Services;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Schedules;

/// <summary>
/// Bảng thống kê (quantity schedule) nhúng trong bản vẽ. Web mặt bằng gửi { type:"sheetSched"|"sheetSchedOpenWpf",
/// req, src (= id bảng), only?, sh?, ph?, ifc? }; WPF dựng dữ liệu mô hình (như tab Quantity, tôn trọng filter,
/// giai đoạn, nhóm) rồi trả về window.bim4d.planMode.sheetSchedSet(req, data). sheetSchedOpenWpf mở bảng
/// trong tab Quantity.
/// </summary>
internal static class SheetScheduleBridge
{
    /// <summary>
    /// Lets one BuildAsync run at a time, so concurrent requests from several sheets load their
    /// view models one after another; it is released before the reply script runs.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Used only to upper-case schedule titles with Vietnamese casing rules.
    /// </summary>
    private static readonly CultureInfo Vi = new("vi-VN");

    /// <summary>
    /// Returns the string value of property k, or null when e is not an object, the property is
    /// absent, or its value is not a JSON string; numbers are not converted.
    /// </summary>
    private static string? Str(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static void Handle(CoreWebView2? core, string type, JsonElement msg)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running application or no web view, the message is dropped and no reply is sent.
        if (core is null || dispatcher is null) return;
        var src = Str(msg, "src");
        if (string.IsNullOrWhiteSpace(src)) return;
        // An open request needs only src and gets no reply; every other type is treated as a build
        // request.
        if (type == "sheetSchedOpenWpf")
        {
            dispatcher.BeginInvoke(new Action(() => OpenWpf(src)));
            return;
        }
        var req = Str(msg, "req") ?? "";
        HashSet<string>? only = null;
        // A missing or non-array only leaves the set null, which turns model filtering off
        // entirely.
        if (msg.TryGetProperty("only", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // Only non-empty string entries are kept; an empty array means no modelled Beltarix model
            // passes.
            only = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in arr.EnumerateArray())
                if (it.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(it.GetString()))
                    only.Add(it.GetString()!);
        }
        var sheetId = Str(msg, "sh") ?? "";
        var phMode = Str(msg, "ph") ?? "sheet"; // "sheet" | "sched"
        Dictionary<string, List<int>>? ifc = null;
        // Maps a file key to element local ids. Non-integer or out-of-range numbers are skipped,
        // and a non-array value gives that file an empty list, so the file still counts as listed.
        if (msg.TryGetProperty("ifc", out var im) && im.ValueKind == JsonValueKind.Object)
        {
            ifc = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            foreach (var mp in im.EnumerateObject())
            {
                var ids = new List<int>();
                if (mp.Value.ValueKind == JsonValueKind.Array)
                    foreach (var v in mp.Value.EnumerateArray())
                        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x)) ids.Add(x);
                ifc[mp.Name] = ids;
            }
        }
        // The phase-change subscription is made on the first build request, not at startup.
        HookPhase();
        // The build is queued on the UI thread because it creates a view model; the returned task
        // is not awaited here.
        dispatcher.BeginInvoke(new Action(() => { _ = RespondAsync(core, req, src, only, sheetId, phMode, ifc); }));
    }

    private static bool _phaseHooked;

    /// <summary>Đổi giai đoạn → báo mọi tờ đang mở làm mới bảng thống kê (chỉ đăng ký một lần).</summary>
    private static void HookPhase()
    {
        // The flag is set before subscribing and is never reset, so only the first call tries to
        // subscribe.
        if (_phaseHooked) return;
        _phaseHooked = true;
        try
        {
            PhaseService.Instance.Changed += () =>
            {
                var dp = System.Windows.Application.Current?.Dispatcher;
                // A phase change sends an empty id to every remembered web view at background
                // priority, after pending UI work.
                dp?.BeginInvoke(new Action(() => NotifyChanged(null)),
                    System.Windows.Threading.DispatcherPriority.Background);
            };
        }
        catch (Exception) { }
    }

    private static SchedulePhaseSel? SheetPhase(string sheetId, string phMode)
    {
        // Null makes the footer text credit the schedule rather than the sheet. A sheet selection
        // is returned only in sheet mode, with a sheet id, when the view stored under "sheet:"
        // plus that id has a PhaseId; lookup errors also give null.
        if (phMode == "sched" || string.IsNullOrEmpty(sheetId)) return null; // sched: phase của bảng
        try
        {
            var s = PhaseViews2D.Get("sheet:" + sheetId);
            return s != null && !string.IsNullOrEmpty(s.PhaseId) ? new SchedulePhaseSel(s.PhaseId, s.FilterId) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Cấu kiện hiện trong khung nhìn (theo file → localId) quy về nhãn mô hình; null = không lọc.
    /// </summary>
    private static HashSet<string>? IfcLabels(Dictionary<string, List<int>>? ifc)
    {
        // Null means the message had no ifc object, so no visible-element filter applies.
        if (ifc == null) return null;
        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var psets = PsetsDataService.Instance;
            var map = psets.GetLocalToExprMap();
            int matched = 0;
            foreach (var kv in ifc)
            {
                // Files that are not loaded are skipped, and ids with no entry in the
                // local-to-express map are dropped.
                if (!psets.HasModel(kv.Key)) continue;
                matched++;
                foreach (var loc in kv.Value)
                {
                    int gid = psets.EncodeGlobalId(kv.Key, loc);
                    // Labels are stored as invariant-culture integers because Passes compares them
                    // with the row's EntityLabel text.
                    if (map.TryGetValue(gid, out var le)) set.Add(le.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            // An empty ifc object gets past this check, because both counts are zero. An empty set
            // is returned, so every non-Beltarix row with an integer label is filtered out.
            if (matched == 0 && ifc.Count > 0) return null; // không file nào trong danh sách đang mở: không lọc
        }
        catch (Exception) { return null; }
        return set;
    }

    private static readonly List<WeakReference<CoreWebView2>> Cores = new();

    /// <summary>
    /// Prunes dead references, then adds the web view only if that same instance is not already
    /// tracked, so repeated requests from one sheet keep a single entry.
    /// </summary>
    private static void Remember(CoreWebView2 core)
    {
        lock (Cores)
        {
            Cores.RemoveAll(w => !w.TryGetTarget(out _));
            if (!Cores.Any(w => w.TryGetTarget(out var c) && ReferenceEquals(c, core)))
                Cores.Add(new WeakReference<CoreWebView2>(core));
        }
    }

    /// <summary>Báo mọi tờ đang mở rằng bảng thống kê <paramref name="id"/> đã đổi.</summary>
    public static void NotifyChanged(string? id)
    {
        List<CoreWebView2> targets;
        lock (Cores)
        {
            Cores.RemoveAll(w => !w.TryGetTarget(out _));
            // Live targets are copied under the lock and scripted outside it, so a slow or failing
            // script never holds up Remember.
            targets = Cores.Select(w => w.TryGetTarget(out var c) ? c : null).Where(c => c != null).ToList()!;
        }
        // The id is JSON-serialized into a quoted, escaped JS string, and the guard chain turns
        // the call into a no-op on pages without sheetSchedDirty.
        var js = "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetSchedDirty && window.bim4d.planMode.sheetSchedDirty("
                 + JsonSerializer.Serialize(id ?? "") + ")";
        foreach (var c in targets)
            try { _ = c.ExecuteScriptAsync(js); } catch (Exception) { }
    }

    private static async Task RespondAsync(CoreWebView2 core, string req, string src, HashSet<string>? only,
        string sheetId = "", string phMode = "sheet", Dictionary<string, List<int>>? ifc = null)
    {
        // The web view is remembered before the gate is awaited, so it receives change notices
        // even if this build fails.
        Remember(core);
        await Gate.WaitAsync();
        JsonObject data;
        // Any exception from building becomes an empty table whose message carries the exception
        // text, and the gate is released either way.
        try { data = await BuildAsync(src, only, SheetPhase(sheetId, phMode), IfcLabels(ifc)); }
        catch (Exception ex) { data = Empty("Không đọc được bảng thống kê: " + ex.Message); }
        finally { Gate.Release(); }
        try
        {
            // req is echoed so the web side can match this reply to its request; script errors are
            // ignored.
            await core.ExecuteScriptAsync(
                "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetSchedSet && window.bim4d.planMode.sheetSchedSet("
                + JsonSerializer.Serialize(req) + "," + data.ToJsonString() + ")");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Error and no-data replies keep the shape of a real table: one blank column of width 1, no
    /// rows, and the reason in empty.
    /// </summary>
    private static JsonObject Empty(string why) => new()
    {
        ["title"] = "",
        ["cols"] = new JsonArray(new JsonObject { ["t"] = "", ["w"] = 1 }),
        ["rows"] = new JsonArray(),
        ["notes"] = new JsonArray(),
        ["empty"] = why,
    };

    /// <summary>Chuỗi kéo-thả bảng thống kê vào tờ: chỉ gửi id.</summary>
    public static string DragKind(QuantityScheduleDefinition d) => "wsc:" + d.Id;

    /// <summary>src → định nghĩa bảng thống kê; "galvofen-*" lấy từ BeltarixScheduleCatalog.</summary>
    private static QuantityScheduleDefinition? DefOf(string src)
    {
        // The "galvofen-" prefix is stripped the same way here and in the fallback below, so both
        // pass the same key to the catalog.
        if (src.StartsWith("galvofen-", StringComparison.Ordinal) && BeltarixScheduleCatalog.Has(src["galvofen-".Length..]))
            return BeltarixScheduleCatalog.GetOrCreate(src["galvofen-".Length..]);
        // Project definitions are matched by exact Id. A prefixed src that failed the catalog
        // check above still reaches GetOrCreate here, so it can yield a definition even when Has
        // is false.
        var d = ScheduleService.Instance.Definitions.FirstOrDefault(d => d.Id == src);
        if (d == null && src.StartsWith("galvofen-", StringComparison.Ordinal))
            d = BeltarixScheduleCatalog.GetOrCreate(src["galvofen-".Length..]);
        return d;
    }

    /// <summary>Mở bảng thống kê trong tab Quantity.</summary>
    private static void OpenWpf(string src)
    {
        try
        {
            // Unlike DefOf, there is no GetOrCreate fallback here: if TryOpen fails and no project
            // definition has this Id, nothing opens and no message is shown.
            if (src.StartsWith("galvofen-", StringComparison.Ordinal) && BeltarixScheduleCatalog.TryOpen(src["galvofen-".Length..]))
                return;
            var d = ScheduleService.Instance.Definitions.FirstOrDefault(d => d.Id == src);
            if (d != null) ProjectBrowserUC.OpenQuantitySchedule(d);
        }
        catch (Exception) { }
    }

    public static async Task<JsonObject> BuildAsync(string src, HashSet<string>? only,
        SchedulePhaseSel? phase = null, HashSet<string>? ifc = null)
    {
        // A missing definition, or one without columns, returns an Empty table with a user-facing
        // hint instead of throwing.
        var def = DefOf(src);
        if (def == null)
            return Empty("Bảng thống kê này không còn trong dự án: chọn bảng, tick Bảng tự tính của tờ hoặc xoá bảng.");

        var vm = new ScheduleUCVM(def, phase);
        // Data is loaded before headers, sum fields, grouping and the collection view are read
        // from the view model.
        await vm.LoadDataAsync();
        var keys = ScheduleViewSettings.GetColumnKeys(def);
        if (keys.Count == 0) return Empty("Bảng thống kê chưa có cột: mở bảng thống kê, Edit để thêm cột.");

        var cols = new JsonArray();
        // Right-aligned columns are treated as numeric, so merged rows leave them blank when their
        // values differ.
        var num = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in keys)
        {
            var fmt = def.ColumnFormats.TryGetValue(k, out var colFmt) ? colFmt : null;
            var col = new JsonObject
            {
                ["t"] = vm.GetColumnHeader(k),
                ["w"] = fmt != null && fmt.Width > 0 ? fmt.Width : 110,
            };
            if (fmt?.Alignment == "Right")
            {
                col["a"] = "r";
                num.Add(k);
            }
            else if (fmt?.Alignment == "Center")
                col["a"] = "c";
            cols.Add(col);
        }

        // Cột đầu là "Type Mark": căn giữa và đánh dấu ring cho mọi hàng.
        var ring = keys[0] == "Type Mark";
        if (ring && cols[0] is JsonObject first) first["a"] = "c";
        // Columns named as active sum fields are totalled both in merged rows and in the
        // grand-total row.
        var sums = new HashSet<string>(vm.ActiveSumFields.Select(s => s.FieldName), StringComparer.Ordinal);

        var rowsJ = new JsonArray();
        // Collects every source row that reached the output, whether merged or not; it drives the
        // grand total and the no-data message.
        var all = new List<QuantityRow>();
        var depth = vm.ExpandedDepth; // nhóm sâu hơn cấp này gộp thành một hàng
        // Grouped output is used only when the view has at least one group; otherwise the visible
        // rows are emitted flat after filtering.
        if (vm.HasGrouping && vm.View is { Groups: { Count: > 0 } groups })
        {
            foreach (var g in groups.OfType<CollectionViewGroup>())
                EmitGroup(g, 0);
        }
        else
            foreach (var r in vm.GetVisibleRows().Where(Passes))
            {
                rowsJ.Add(Row(r));
                all.Add(r);
            }
        if (def.GrandTotalsEff && sums.Count > 0 && all.Count > 0)
        {
            // Tổng cuối bảng: hàng riêng (t = true), chỉ cộng các cột tính tổng.
            var tc = new JsonArray();
            // The first cell always shows the total label, even when the first column is summed;
            // other non-summed cells stay blank.
            for (var i = 0; i < keys.Count; i++)
                tc.Add(i == 0 ? "TỔNG" : sums.Contains(keys[i]) ? SumText(all, keys[i]) : "");
            rowsJ.Add(new JsonObject { ["t"] = true, ["c"] = tc });
        }
        return new JsonObject
        {
            ["title"] = (def.Name ?? "").ToUpper(Vi),
            ["cols"] = cols,
            ["rows"] = rowsJ,
            ["notes"] = new JsonArray(),
            ["empty"] = all.Count == 0
                ? "Không có đối tượng nào thoả Filter, giai đoạn của bảng thống kê trên khung nhìn bảng theo." : "",
            ["src"] = def.Id,
            ["phase"] = vm.HasPhase
                ? "Số liệu tính theo " + vm.PhaseSummaryText.Replace("Giai đoạn ", "giai đoạn ") + (phase != null ? " của tờ." : " của bảng thống kê.")
                : "Số liệu không theo giai đoạn (mọi cấu kiện).",
        };

        bool Passes(QuantityRow r)
        {
            if (!int.TryParse(r.EntityLabel, NumberStyles.Integer, CultureInfo.InvariantCulture, out var label))
                return true;
            // Rows whose label is not an integer always pass. Beltarix ids are filtered by model key,
            // and the rest by the visible-element set.
            if (PsetsDataService.IsBeltarixId(label))
            {
                if (only == null) return true;
                var modelKey = BeltarixModelService.Instance.KeyOf(label);
                // A Beltarix row whose model key is unknown passes; with only holding "A", a row
                // from model "B" is dropped.
                return modelKey == null || only.Contains(modelKey);
            }
            return ifc == null || ifc.Contains(r.EntityLabel);
        }

        string SumText(IEnumerable<QuantityRow> rows, string field)
        {
            // Cells that TryParseNumber rejects, such as blanks, add nothing. For example, values
            // 2.5, blank and 3 total 5.5, and the column unit follows FormatNumber's text after a
            // space when one is set.
            double total = 0d;
            foreach (var row in rows)
                if (ScheduleViewSettings.TryParseNumber(row.GetRaw(field), out var value))
                    total += value;
            var unit = def.ColumnFormats.TryGetValue(field, out var sumFmt) ? sumFmt.Unit : "";
            var text = ScheduleViewSettings.FormatNumber(total);
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }

        JsonObject Row(QuantityRow r)
        {
            var cells = new JsonArray();
            foreach (var key in keys)
                cells.Add(r[key] ?? "");
            var o = new JsonObject { ["c"] = cells };
            if (ring) o["ring"] = true;
            return o;
        }

        JsonObject MergedRow(List<QuantityRow> rows)
        {
            var cells = new JsonArray();
            foreach (var key in keys)
            {
                if (sums.Contains(key))
                    cells.Add(SumText(rows, key));
                else
                {
                    // Non-summed cells collapse to their distinct non-empty values. A single value
                    // shows as is, and text values A, B, A give "A, B". Six distinct values show
                    // the first four followed by "...". A numeric column with differing values is
                    // left blank.
                    var vals = rows.Select(r => r[key] ?? "").Where(v => v.Length > 0).Distinct().ToList();
                    cells.Add(vals.Count == 0 ? ""
                        : vals.Count == 1 ? vals[0]
                        : num.Contains(key) ? ""
                        : string.Join(", ", vals.Take(4)) + (vals.Count > 4 ? "..." : ""));
                }
            }
            var o = new JsonObject { ["c"] = cells };
            if (ring) o["ring"] = true;
            return o;
        }

        // With depth 1, each top-level group emits a header row, then its direct rows one by one,
        // then each sub-group as one merged row; with depth 0, every top-level group becomes a
        // single merged row.
        void EmitGroup(CollectionViewGroup g, int level)
        {
            var rows = new List<QuantityRow>();
            CollectRows(g, rows);
            // Because the whole subtree is filtered first, a group whose rows all fail the filters
            // emits neither a header nor a merged row.
            rows = rows.Where(Passes).ToList();
            if (rows.Count == 0) return;
            if (level >= depth)
            {
                rowsJ.Add(MergedRow(rows));
                all.AddRange(rows);
                return;
            }
            rowsJ.Add(new JsonObject
            {
                ["g"] = true,
                ["c"] = new JsonArray(JsonValue.Create(g.Name?.ToString() ?? "")),
            });
            // Items keep the view's order. Sub-groups recurse one level deeper, and direct rows
            // are checked with Passes again, since the filtered list above serves only the empty
            // test and merging.
            foreach (var item in g.Items)
            {
                if (item is CollectionViewGroup sub)
                    EmitGroup(sub, level + 1);
                else if (item is QuantityRow row && Passes(row))
                {
                    rowsJ.Add(Row(row));
                    all.Add(row);
                }
            }
        }
    }

    /// <summary>
    /// Flattens a group depth-first into the list, keeping item order; items that are neither rows
    /// nor groups are ignored.
    /// </summary>
    internal static void CollectRows(CollectionViewGroup g, List<QuantityRow> into)
    {
        foreach (var item in g.Items)
        {
            if (item is QuantityRow r)
                into.Add(r);
            else if (item is CollectionViewGroup sub)
                CollectRows(sub, into);
        }
    }
}
