/*
 * Manages plan views and drawing sheets by calling functions under window.bim4d.planMode in the
 * WebView2 page and parsing their JSON replies. View renames are checked locally for empty or
 * clashing names before the script is called. After each change, the matching cached lists are
 * refreshed and the sheet list is reloaded. ApplySheetList turns the script's sheet array into
 * PlanViewDef entries and a map from view id to sheet label. It compares signatures so that Sheets
 * and the schedule tabs are only republished when something changed, and it does that publishing
 * on the UI dispatcher.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Plan;

public static partial class PlanViewService
{
    /// <summary>
    /// Returns a label for the kind of view that already uses the trimmed name, or null if none
    /// does. The comparison is exact and case-sensitive. Elevation is tested before section, so a
    /// def that is both is only checked against Elevations. Plan-like views only clash with views
    /// of the same ViewType, so a floor plan and a ceiling plan may share a name.
    /// </summary>
    private static string? SameName(PlanViewDef def, string name)
    {
        if (def.IsElevation)
        {
            return Elevations.Any(x => x.Name.Trim() == name) ? "mặt đứng" : null;
        }
        if (def.IsSection)
        {
            return Sections.Any(x => x.Name.Trim() == name) ? "mặt cắt" : null;
        }
        if (def.IsCallout)
        {
            return Callouts.Any(x => x.Name.Trim() == name) ? "chi tiết" : null;
        }
        // A null ViewType is treated as "" on both sides, so views without a type are compared
        // with each other.
        string vt = def.ViewType ?? "";
        bool clash = Plans.Concat(ArchPlans).Concat(CeilPlans).Concat(Children)
            .Any(x => (x.ViewType ?? "") == vt && x.Name.Trim() == name);
        return clash ? "view" : null;
    }

    /// <summary>
    /// Returns Ok with a null Reason when nothing needs to change. A sheet or null def fails with
    /// no message. This method is not for sheets; RenameSheetAsync is.
    /// </summary>
    public static async Task<(bool Ok, string? Reason)> RenameViewAsync(PlanViewDef def, string name)
    {
        EnsureWatching();
        if (def == null || def.IsSheet)
        {
            return (false, null);
        }
        name = (name ?? "").Trim();
        // Sections, but not elevations, drop a leading section prefix typed by the user, so "Mặt
        // cắt A-A" is stored as "A-A". Substring(8) assumes the eight characters of that prefix,
        // and the rest is trimmed again.
        if (def.IsSection && !def.IsElevation && name.StartsWith("Mặt cắt ", StringComparison.CurrentCultureIgnoreCase))
        {
            name = name.Substring(8).Trim();
        }
        if (name.Length == 0)
        {
            return (false, "Tên không được để trống.");
        }
        // An unchanged name succeeds here. SameName does not exclude def itself, so without this
        // check, keeping the current name would be reported as a clash.
        if (name == (def.Name ?? "").Trim())
        {
            return (true, null);
        }
        string? clash = SameName(def, name);
        if (clash != null)
        {
            return (false, $"Đã có {clash} tên \"{name}\". Chọn tên khác.");
        }
        if (Core == null)
        {
            return (false, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
        }
        HookMessages();
        // The script expression returns null if viewSetName is not defined yet, and that null
        // takes the non-object failure branch below. Every argument is JSON-serialized so that
        // quotes in names stay valid JavaScript.
        JsonElement? r = Result(await CallAsync(
            "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.viewSetName ? " +
            $"window.bim4d.planMode.viewSetName({JsonSerializer.Serialize(ProjectKey())},{JsonSerializer.Serialize(def.Key)},{JsonSerializer.Serialize(name)}) : null", 20000));
        if (!(r is { ValueKind: JsonValueKind.Object } ok))
        {
            return (false, "Không đổi được tên. Hãy đợi mô hình nạp xong rồi thử lại.");
        }
        // The reply must carry ok set to literal true. Otherwise the script's reason string is
        // shown, or a generic failure message if it gives none.
        if (!ok.TryGetProperty("ok", out var o) || o.ValueKind != JsonValueKind.True)
        {
            string? why = ok.TryGetProperty("reason", out var rsn) && rsn.ValueKind == JsonValueKind.String ? rsn.GetString() : "Không đổi được tên.";
            return (false, why);
        }
        // Only the cache for def's own kind is reloaded, in the same IsChild, IsSection, IsCallout
        // order used to classify it.
        if (def.IsChild)
        {
            await RefreshChildrenAsync();
        }
        else if (def.IsSection)
        {
            await RefreshSectionsAsync();
        }
        else if (def.IsCallout)
        {
            await RefreshCalloutsAsync();
        }
        else
        {
            await RefreshViewNamesAsync();
        }
        // Every signature ApplySheetList computes is empty or starts with "sheet:", so this
        // sentinel can never equal one. The next run of ApplySheetList therefore republishes
        // Sheets even when no sheet itself changed.
        _sheetsSig = "\u0001";
        await RefreshSheetsAsync();
        RetitleTab(def.Key);
        return (true, null);
    }

    /// <summary>
    /// Returns the count the script reports in "n", or 0 for a non-child def or a reply without a
    /// numeric n.
    /// </summary>
    public static async Task<int> DeleteChildAsync(PlanViewDef def)
    {
        if (def == null || !def.IsChild)
        {
            return 0;
        }
        // Open tabs for the child and its direct Kids are closed before the delete, so that no tab
        // is left showing a view that no longer exists.
        foreach (string key in new[] { def.Key }.Concat(def.Kids.Select(x => x.Key)))
        {
            if (_tabs.TryGetValue(key, out PlanViewTabUC? open) && !open.IsClosed)
            {
                CloseTab(open);
            }
        }
        JsonElement? r = Result(await CallAsync(
            $"window.bim4d.planMode.viewDelete({JsonSerializer.Serialize(ProjectKey())},{JsonSerializer.Serialize(def.Key[3..])})", 20000));
        await RefreshChildrenAsync();
        _sheetsSig = "\u0001";
        await RefreshSheetsAsync();
        return r is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
    }

    /// <summary>
    /// Ignores anything but a JSON array, and then leaves _sheetsLoaded unchanged.
    /// </summary>
    private static void ApplySheetList(JsonElement lst)
    {
        if (lst.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        _sheetsLoaded = true;
        List<PlanViewDef> list = new();
        Dictionary<string, string> refs = new(StringComparer.Ordinal);
        Dictionary<string, List<string>> placed = new();
        foreach (JsonElement s in lst.EnumerateArray())
        {
            // Entries with a missing or empty id are dropped. They get no PlanViewDef and add
            // nothing to refs.
            string id = s.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            if (id.Length == 0)
            {
                continue;
            }
            PlanViewDef def = new()
            {
                Key = "sheet:" + id,
                Name = s.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                Number = s.TryGetProperty("number", out var nb) ? nb.GetString() ?? "" : "",
                SiteType = s.TryGetProperty("site", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "" : ""
            };
            list.Add(def);
            if (s.TryGetProperty("views", out var vws) && vws.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement v in vws.EnumerateArray())
                {
                    if (v.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    string? vid = v.GetString();
                    // The first sheet listing a view wins. If view v1 is on sheet A101 and later
                    // on A102, refs holds v1=A101. The label is the sheet number, or the name when
                    // the number is empty.
                    if (!string.IsNullOrEmpty(vid) && !refs.ContainsKey(vid))
                    {
                        refs[vid] = def.Number.Length > 0 ? def.Number : def.Name;
                    }
                }
            }
            if (s.TryGetProperty("views", out var vw) && vw.ValueKind == JsonValueKind.Array)
            {
                // Per-sheet placements keep every string view id, unlike refs, which keeps one
                // sheet per view. Sheets without a views array get no entry here.
                placed[id] = vw.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString() ?? "").Where(x => x.Length > 0).ToList();
            }
        }
        NoteSheetViews(placed);
        // Keys are sorted ordinally, so the signature does not depend on dictionary order. The
        // schedule tabs are rebuilt only when a view's sheet label actually changes.
        string refsSig = string.Join("|", refs.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        if (refsSig != _sheetRefsSig)
        {
            _sheetRefsSig = refsSig;
            _sheetRefs = refs;
            Dispatcher? dl = Application.Current?.Dispatcher;
            if (dl != null && !dl.CheckAccess())
            {
                // RefreshSchedTabs is queued on the UI thread when called from another thread, and
                // run inline otherwise.
                dl.BeginInvoke(RefreshSchedTabs);
            }
            else
            {
                RefreshSchedTabs();
            }
        }
        // This signature keeps the script's sheet order. Reordering sheets therefore counts as a
        // change, but a change in placed views alone does not.
        string sig = string.Join("|", list.Select(p => p.Key + "=" + p.Number + "=" + p.Name + "=" + p.SiteType));
        if (sig == _sheetsSig)
        {
            return;
        }
        _sheetsSig = sig;
        Dispatcher? d = Application.Current?.Dispatcher;
        if (d != null && !d.CheckAccess())
        {
            // The new list is assigned on the UI dispatcher when off-thread, so anything bound to
            // Sheets is only updated from that thread.
            d.BeginInvoke(() => Sheets = list);
            return;
        }
        Sheets = list;
    }

    public static async Task<PlanViewDef?> CreateSheetAsync(string number, string name)
    {
        EnsureWatching();
        JsonElement? r = Result(await CallAsync(
            $"window.bim4d.planMode.sheetNew({JsonSerializer.Serialize(ProjectKey())},{JsonSerializer.Serialize(number)},{JsonSerializer.Serialize(name)})", 20000));
        // Returns null when the reply has no id. Otherwise the sheet list is reloaded so that the
        // new sheet can be found by SheetId and opened.
        if (!(r is { } ok && ok.TryGetProperty("id", out var idv)))
        {
            return null;
        }
        await RefreshSheetsAsync();
        PlanViewDef? def = Sheets.FirstOrDefault(p => p.SheetId == idv.GetString());
        if (def != null)
        {
            await OpenAsync(def);
        }
        return def;
    }

    /// <summary>
    /// Returns an empty list with empty Current and Paper when the reply is not an object. The set
    /// argument is sent as "" when null.
    /// </summary>
    public static async Task<(List<SheetTemplate> Items, string Current, string Paper)> SheetTemplatesAsync(string? set = null)
    {
        EnsureWatching();
        List<SheetTemplate> items = new();
        string cur = "";
        string paper = "";
        JsonElement? r = Result(await CallAsync(
            "window.bim4d.planMode.sheetTemplates(" + JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(set ?? "") + ")", 20000));
        if (r is { ValueKind: JsonValueKind.Object } o)
        {
            if (o.TryGetProperty("list", out var l) && l.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement t in l.EnumerateArray())
                {
                    string id = t.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : "";
                    if (id.Length == 0)
                    {
                        continue;
                    }
                    // Templates without a name use their id as the name. The dwg flag is set only
                    // by a literal JSON true.
                    items.Add(new SheetTemplate(id,
                        t.TryGetProperty("name", out var n2) && n2.ValueKind == JsonValueKind.String ? n2.GetString() ?? id : id,
                        t.TryGetProperty("group", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() ?? "" : "",
                        t.TryGetProperty("dwg", out var d2) && d2.ValueKind == JsonValueKind.True));
                }
            }
            if (o.TryGetProperty("current", out var c) && c.ValueKind == JsonValueKind.String)
            {
                cur = c.GetString() ?? "";
            }
            if (o.TryGetProperty("paper", out var p) && p.ValueKind == JsonValueKind.String)
            {
                paper = p.GetString() ?? "";
            }
        }
        return (items, cur, paper);
    }

    /// <summary>
    /// This call has a longer timeout than the others. The raw reply is checked for ok before
    /// Result unwraps it, because a failure carries its message in err.
    /// </summary>
    public static async Task<(int Created, int Updated, PlanViewDef? First, List<string> Skipped, string? Err)> CreateSiteSheetsAsync(object? spec)
    {
        EnsureWatching();
        if (Core == null)
        {
            return (0, 0, null, new(), "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
        }
        JsonElement? r = await CallAsync(
            "window.bim4d.planMode.sheetSiteCreate(" + JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(spec) + ")", 30000);
        if (!(r is { } o) || !o.TryGetProperty("ok", out var okp) || okp.ValueKind != JsonValueKind.True)
        {
            string err = r is { } e2 && e2.TryGetProperty("err", out var ep) ? ep.GetString() ?? "" : "";
            return (0, 0, null, new(), "Không tạo được bản vẽ" + (err.Length > 0 ? ": " + err : ". Hãy đợi mô hình nạp xong rồi thử lại."));
        }
        JsonElement? res = Result(r);
        List<string> skipped = new();
        // A created or updated sheet whose entry lacks an id is still counted. It just can't
        // become the first sheet returned.
        string? firstId = null, firstUp = null;
        int n = 0, up = 0;
        if (res is { ValueKind: JsonValueKind.Object } o2)
        {
            if (o2.TryGetProperty("created", out var cr) && cr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement c in cr.EnumerateArray())
                {
                    n++;
                    if (firstId == null && c.TryGetProperty("id", out var i))
                    {
                        firstId = i.GetString();
                    }
                }
            }
            if (o2.TryGetProperty("updated", out var up2) && up2.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement c in up2.EnumerateArray())
                {
                    up++;
                    if (firstUp == null && c.TryGetProperty("id", out var i))
                    {
                        firstUp = i.GetString();
                    }
                }
            }
            if (o2.TryGetProperty("skipped", out var sk) && sk.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement s in sk.EnumerateArray())
                {
                    string num = s.TryGetProperty("number", out var a) ? a.GetString() ?? "" : "";
                    string nm = s.TryGetProperty("name", out var b) ? b.GetString() ?? "" : "";
                    // Each skipped sheet is listed as "number - name", or as the name alone when
                    // it has no number.
                    skipped.Add((num.Length > 0 ? num + " - " : "") + nm);
                }
            }
        }
        _sheetsSig = "\u0001";
        await RefreshSheetsAsync();
        // The first created sheet is preferred. If nothing was created, the first updated sheet is
        // returned instead, and it is looked up only after the reload.
        firstId ??= firstUp;
        PlanViewDef? def = firstId == null ? null : Sheets.FirstOrDefault(p => p.SheetId == firstId);
        return (n, up, def, skipped, null);
    }

    /// <summary>
    /// Reason is null on success and otherwise the script's reason, falling back to the fail text.
    /// A non-object reply counts as failure and has no Kind.
    /// </summary>
    private static (bool Ok, string? Reason, string? Kind) SchedResult(JsonElement? r, string fail)
    {
        if (r is { } o && o.ValueKind == JsonValueKind.Object)
        {
            bool ok = o.TryGetProperty("ok", out var x) && x.ValueKind == JsonValueKind.True;
            string? why = o.TryGetProperty("reason", out var y) && y.ValueKind == JsonValueKind.String ? y.GetString() : null;
            string? kind = o.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            return (ok, ok ? null : (why ?? fail), kind);
        }
        return (false, fail, null);
    }

    private static (string? Kind, string? Create, string? Pk) SchedOpenArgs(JsonElement r)
    {
        return (JsonStr(r, "kind"), JsonStr(r, "create"), JsonStr(r, "pk"));
    }

    internal static async Task<(bool Ok, string? Reason, string? Kind)> SchedCopyAsync(string kind)
    {
        (CoreWebView2? wv, string key, string msg) = await SchedReadyAsync(false);
        if (wv == null)
        {
            return (false, msg, null);
        }
        return SchedResult(Result(await CallAsync(
            $"window.bim4d && window.bim4d.planMode && window.bim4d.planMode.schedCopy ? window.bim4d.planMode.schedCopy({JsonSerializer.Serialize(key)},{JsonSerializer.Serialize(kind)}) : null", 20000)), "Chưa nhân bản được.");
    }

    internal static async Task<(bool Ok, string? Reason)> SchedRemoveAsync(string kind)
    {
        (CoreWebView2? wv, string key, string msg) = await SchedReadyAsync(false);
        if (wv == null)
        {
            return (false, msg);
        }
        (bool ok, string? reason, _) = SchedResult(Result(await CallAsync(
            $"window.bim4d && window.bim4d.planMode && window.bim4d.planMode.schedRemove ? window.bim4d.planMode.schedRemove({JsonSerializer.Serialize(key)},{JsonSerializer.Serialize(kind)}) : null", 20000)), kind.StartsWith("u:", StringComparison.Ordinal) ? "Chưa xoá được mẫu." : "Chưa khôi phục được.");
        return (ok, reason);
    }

    /// <summary>
    /// The sheet list is reloaded whether or not the rename worked. Success means the script
    /// returned literal true.
    /// </summary>
    public static async Task<bool> RenameSheetAsync(PlanViewDef def, string number, string name)
    {
        if (!def.IsSheet)
        {
            return false;
        }
        JsonElement? r = Result(await CallAsync(
            $"window.bim4d.planMode.sheetRename({JsonSerializer.Serialize(ProjectKey())},{JsonSerializer.Serialize(def.SheetId)},{JsonSerializer.Serialize(number)},{JsonSerializer.Serialize(name)})", 20000));
        await RefreshSheetsAsync();
        return r is { ValueKind: JsonValueKind.True };
    }

    public static async Task<bool> DeleteSheetAsync(PlanViewDef def)
    {
        if (!def.IsSheet)
        {
            return false;
        }
        // An open tab for the sheet is closed before the delete call. It is closed even if the
        // delete then fails.
        if (_tabs.TryGetValue(def.Key, out PlanViewTabUC? t) && !t.IsClosed)
        {
            CloseTab(t);
        }
        JsonElement? r = Result(await CallAsync(
            $"window.bim4d.planMode.sheetDelete({JsonSerializer.Serialize(ProjectKey())},{JsonSerializer.Serialize(def.SheetId)})", 20000));
        await RefreshSheetsAsync();
        return r is { ValueKind: JsonValueKind.True };
    }
}
