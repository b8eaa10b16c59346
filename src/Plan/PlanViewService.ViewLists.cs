/*
 * Keeps the plan-view lists in step with a script running in a WebView. The refresh methods
 * evaluate calls on window.bim4d.planMode with the project key and parse the JSON replies into
 * PlanViewDef entries. The Apply methods build a signature string and skip data that has not
 * changed. Off the dispatcher thread they post the final apply with BeginInvoke. DistributeKids
 * and RefreshTypedPlans place Children under their roots or into ArchPlans/CeilPlans, then
 * ApplySheetRefs sets sheet references and raises ViewsRebuilt. Create, duplicate and rename calls
 * send a command and then reload Children, so the views they return come from the refreshed list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Plan
{
    public static partial class PlanViewService
    {
        /// <summary>Nạp NGAY danh sách callout qua WebView.</summary>
        public static async Task RefreshCalloutsAsync()
        {
            // The script expression yields null when planMode or callouts is not defined, and any
            // exception is swallowed, so a failed refresh leaves Callouts as they were.
            try
            {
                var el = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.callouts ? window.bim4d.planMode.callouts(" +
                                                System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + ") : null", 20000));
                if (el != null) ApplyCalloutList(el.Value);
            }
            catch (Exception) { }
        }

        /// <summary>Áp dữ liệu callout (mảng JSON) lên Callouts.</summary>
        private static void ApplyCalloutList(JsonElement lst)
        {
            // A non-array reply returns before _calloutsLoaded is set, so the flag turns true only
            // once a real array arrives; an empty array still counts and yields an empty list.
            if (lst.ValueKind != JsonValueKind.Array) return;
            _calloutsLoaded = true;
            var list = new List<PlanViewDef>();
            foreach (var e in lst.EnumerateArray())
            {
                // Entries without a string id are dropped. The "co:" prefix keeps callout keys
                // apart from the dv:, sec: and lv: keys used elsewhere. Scale defaults to 50 and
                // is rounded, so 19.6 becomes 20.
                string id = e.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
                if (id.Length == 0) continue;
                list.Add(new PlanViewDef
                {
                    Key = "co:" + id,
                    Name = e.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "",
                    Parent = e.TryGetProperty("parent", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "",
                    Scale = e.TryGetProperty("scale", out var s) && s.ValueKind == JsonValueKind.Number ? (int)Math.Round(s.GetDouble()) : 50,
                });
            }
            // The signature lists key, name, scale and parent in reply order; id "a", name "D1",
            // scale 20, parent "lv:1" gives "co:a=D1@20<lv:1". Reordered entries therefore count
            // as a change.
            string sig = string.Join("|", list.Select(p => p.Key + "=" + p.Name + "@" + p.Scale + "<" + p.Parent));
            if (sig == _calloutsSig) return;          // không đổi → bỏ qua (vd. FileWatcher trùng)
            // The signature is stored before the list is applied, so an identical reply arriving
            // while the apply is still queued is already skipped.
            _calloutsSig = sig;
            var dd = Application.Current?.Dispatcher;
            // Off the UI thread the apply is queued and this method returns before Callouts
            // change; the closure captures the freshly built local list.
            if (dd != null && !dd.CheckAccess()) { dd.BeginInvoke(new Action(() => ApplyCallout(list))); return; }
            ApplyCallout(list);
        }

        /// <summary>
        /// Gốc thật của key xuyên qua chuỗi view nhân bản — Gốc ← Nhân bản ← Nhân bản con.
        /// Nhãn cây phải lấy lv/sec từ GỐC, không từ cha trực tiếp.
        /// </summary>
        internal static string RootOf(string key)
        {
            // A null key is treated as empty and comes back as "".
            string k = key ?? "";
            // Walks up at most four parent links, and only while the current key is a dv: key. For
            // example, dv:c → dv:b → lv:2 returns lv:2. It stops early at a key not found in
            // Children or at an empty Parent. The cap also ends the walk if parents form a cycle.
            for (int i = 0; i < 4 && k.StartsWith("dv:", StringComparison.Ordinal); i++)
            {
                var ch = Children.FirstOrDefault(x => x.Key == k);
                if (ch == null || ch.Parent.Length == 0) break;
                k = ch.Parent;
            }
            return k;
        }

        /// <summary>
        /// Tên hiển thị của một view: top/lv:id → tên tuỳ chỉnh hoặc tên mặc định, sec:id → tên mặt cắt / mặt đứng.
        /// Gọi động để phản ánh đổi tên
        /// mà không cần rebuild cây.
        /// </summary>
        internal static string ViewName(string key)
        {
            key = key ?? "";
            // Custom names win for top and lv: keys. Otherwise "lv:3" falls back to "Mặt bằng 3",
            // the text after the prefix.
            if (key == "top") return CustomName("top") ?? "Mặt bằng tổng";
            if (key.StartsWith("lv:", StringComparison.Ordinal)) return CustomName(key) ?? "Mặt bằng " + key.Substring(3);
            if (key.StartsWith("sec:", StringComparison.Ordinal))
            {
                // Plain sections are named from Sections; elevation keys go through SecOrElev and
                // fall back to "Mặt đứng".
                if (!IsElevKey(key)) return "Mặt cắt " + Sections.FirstOrDefault(s => s.Key == key)?.Name;
                var w = SecOrElev(key);
                return w?.Name ?? "Mặt đứng";
            }
            if (key.StartsWith("dv:", StringComparison.Ordinal)) return Children.FirstOrDefault(s => s.Key == key)?.Name ?? "View nhân bản";
            if (key.StartsWith("co:", StringComparison.Ordinal)) return Callouts.FirstOrDefault(s => s.Key == key)?.Name ?? "Chi tiết";
            // A key with no known prefix is returned unchanged as its own display name.
            return key;
        }

        /// <summary>Danh sách Mặt bằng kèm view nhân bản độc lập — cho TreeView.</summary>
        private static List<PlanViewDef> WithIndependents(List<PlanViewDef> list)
        {
            // View nhân bản độc lập nằm ngay sau view cha.
            if (Children.Count == 0) return list;
            // When Children is empty the same list instance is returned rather than a copy, so
            // callers must not assume a new list.
            var outp = new List<PlanViewDef>();
            foreach (var p in list)
            {
                outp.Add(p);
                // Only non-child entries are expanded; a child already in the list gets no entries
                // after it.
                if (!p.IsChild)
                {
                    // Typed independents (non-empty ViewType such as "ar" or "rc") are left out
                    // here, because RefreshTypedPlans puts them in ArchPlans and CeilPlans.
                    outp.AddRange(Children.Where(c => c.Independent && c.Parent == p.Key && c.ViewType.Length == 0)
                                          .OrderBy(c => c.Name, StringComparer.CurrentCulture));
                }
            }
            return outp;
        }

        /// <summary>
        /// Chia Children (view nhân bản không độc lập) vào Kids của từng view gốc
        /// cho Mặt bằng + Mặt cắt + Mặt đứng.
        /// </summary>
        private static void DistributeKids()
        {
            foreach (var g in Plans.Concat(Sections).Concat(Elevations).Concat(ArchPlans).Concat(CeilPlans))
            {
                // Matches on the exact Parent key, so each root collects only the non-independent
                // views duplicated directly from it, sorted by name in the current culture.
                var mine = Children.Where(c => !c.Independent && c.Parent == g.Key).OrderBy(c => c.Name, StringComparer.CurrentCulture).ToList();
                // When Kids already holds the same objects in the same order, it is not cleared
                // and refilled. ApplySheetRefs still runs afterwards, so ViewsRebuilt fires even
                // if nothing moved.
                if (g.Kids.Count == mine.Count && g.Kids.Zip(mine).All(z => ReferenceEquals(z.First, z.Second))) continue;
                g.Kids.Clear();
                foreach (var k in mine) g.Kids.Add(k);
            }
            ApplySheetRefs();
        }

        /// <summary>Gán SheetRef cho từng view rồi báo dựng lại cây.</summary>
        private static void ApplySheetRefs()
        {
            // Every view in these collections is reset to "" when _sheetRefs has no entry, so
            // stale references are cleared. Typed plans are reached through Children.
            foreach (var v in Plans.Concat(Sections).Concat(Elevations).Concat(Callouts).Concat(Children))
                v.SheetRef = _sheetRefs.TryGetValue(v.Key, out var s) ? s : "";
            // A throwing handler is swallowed so the refresh itself completes, but handlers after
            // it in the invocation list are not run.
            try { ViewsRebuilt?.Invoke(); } catch { }
        }

        /// <summary>Báo cây view cần dựng lại.</summary>
        public static event Action? ViewsRebuilt;

        public static async Task RefreshChildrenAsync()
        {
            try
            {
                // Same guarded call pattern as callouts, using planMode.children and the project
                // key.
                var el = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.children ? window.bim4d.planMode.children(" +
                                                System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + ") : null", 20000));
                if (el != null) ApplyChildList(el.Value);
            }
            catch (Exception) { }
        }

        private static void ApplyChildList(JsonElement lst)
        {
            // As with callouts, _childrenLoaded is set only for an array reply.
            if (lst.ValueKind != JsonValueKind.Array) return;
            _childrenLoaded = true;
            var list = new List<PlanViewDef>();
            foreach (var e in lst.EnumerateArray())
            {
                string id = e.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
                if (id.Length == 0) continue;
                list.Add(new PlanViewDef
                {
                    Key = "dv:" + id,
                    Name = e.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "",
                    Parent = e.TryGetProperty("parent", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "",
                    Independent = e.TryGetProperty("ind", out var d) && d.ValueKind == JsonValueKind.True,
                    ViewType = e.TryGetProperty("vt", out var vt) && vt.ValueKind == JsonValueKind.String ? vt.GetString()! : "",
                });
            }
            // Independence and view type are part of the signature, so "dv:x=Copy<lv:1" turning
            // independent as an "ar" plan becomes "dv:x=Copy<lv:1iar" and is applied.
            string sig = string.Join("|", list.Select(p => p.Key + "=" + p.Name + "<" + p.Parent + (p.Independent ? "i" : "") + p.ViewType));
            if (sig == _childrenSig) return;
            _childrenSig = sig;
            var dd = Application.Current?.Dispatcher;
            if (dd != null && !dd.CheckAccess()) { dd.BeginInvoke(new Action(() => ApplyChild(list))); return; }
            ApplyChild(list);
        }

        /// <summary>Tách view nhân bản độc lập theo loại — Kiến trúc ("ar") và Trần ("rc").</summary>
        private static void RefreshTypedPlans()
        {
            void fill(ObservableCollection<PlanViewDef> col, string vt)
            {
                // Orders by the elevation of the plan that RootOf resolves; a view whose root is
                // not in Plans sorts last through double.MaxValue. Name breaks ties, so roots at
                // elevations 0 and 3.2 list the 0 one first.
                var mine = Children.Where(c => c.Independent && c.ViewType == vt)
                                   .OrderBy(c => Plans.FirstOrDefault(p => p.Key == RootOf(c.Key))?.Elevation ?? double.MaxValue)
                                   .ThenBy(c => c.Name, StringComparer.CurrentCulture).ToList();
                // An unchanged collection, checked by object identity and order, is left alone.
                if (col.Count == mine.Count && col.Zip(mine).All(z => ReferenceEquals(z.First, z.Second))) return;
                col.Clear();
                foreach (var m in mine) col.Add(m);
            }
            fill(ArchPlans, "ar");
            fill(CeilPlans, "rc");
        }

        /// <summary>
        /// Tạo mặt bằng độc lập theo loại ("ar" / "rc") cho các level.
        /// Trả về view mới tạo, view đã có sẵn (khi bỏ qua) và lý do lỗi nếu có.
        /// </summary>
        public static async Task<(List<PlanViewDef>, List<PlanViewDef>, string?)> CreateTypedPlansAsync(string vt, IEnumerable<string> levels, bool skipExisting)
        {
            EnsureWatching();
            var made = new List<string>();
            var existing = new List<PlanViewDef>();
            // The view type is validated before Core is checked, so an invalid type reports that
            // error even when the 3D view is not ready.
            if (vt != "ar" && vt != "rc") return (new List<PlanViewDef>(), existing, "Loại mặt bằng không đúng.");
            if (Core == null) return (new List<PlanViewDef>(), existing, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            HookMessages();
            // Children are reloaded first so that both the taken-name set and the skipExisting
            // check see the current views.
            await RefreshChildrenAsync();
            string? reason = null;
            // The set holds every name of this view type, independent or not, compared ignoring
            // case.
            var names = new HashSet<string>(Children.Where(c => c.ViewType == vt).Select(c => c.Name), StringComparer.CurrentCultureIgnoreCase);
            foreach (var lv in levels)
            {
                if (string.IsNullOrEmpty(lv)) continue;
                if (skipExisting)
                {
                    // An existing plan counts only if it is independent, of the same type and has
                    // exactly this level key as Parent.
                    var have = Children.FirstOrDefault(c => c.Independent && c.ViewType == vt && c.Parent == lv);
                    if (have != null) { existing.Add(have); continue; }
                }
                // With baseName "1" and both "1" and "1 (2)" taken, the loop yields "1 (3)". The
                // name is reserved even if the script call below then fails.
                string baseName = lv.StartsWith("lv:", StringComparison.Ordinal) ? lv.Substring(3) : lv;
                string name = baseName;
                for (int n = 2; names.Contains(name); n++) name = baseName + " (" + n + ")";
                names.Add(name);
                // viewDup receives mode "ind" plus the view type, which marks the result as an
                // independent typed plan.
                var r = Result(await CallAsync("window.bim4d.planMode.viewDup(" + System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + "," +
                                               System.Text.Json.JsonSerializer.Serialize(lv) + ",\"ind\"," +
                                               System.Text.Json.JsonSerializer.Serialize(name) + "," +
                                               System.Text.Json.JsonSerializer.Serialize(vt) + ")", 20000));
                // Failures do not stop the loop; reason keeps only the last error seen.
                if (r is not { ValueKind: JsonValueKind.Object } o)
                {
                    reason = "Không tạo được mặt bằng. Hãy đợi mô hình nạp xong rồi thử lại.";
                    continue;
                }
                if (o.TryGetProperty("err", out var err) && err.ValueKind == JsonValueKind.String) { reason = err.GetString(); continue; }
                if (o.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String) made.Add(k.GetString() ?? "");
            }
            await RefreshChildrenAsync();
            // Returned keys are mapped back to the refreshed Children, and keys not found there
            // are dropped from the result.
            var created = made.Select(k => Children.FirstOrDefault(p => p.Key == k)).Where(p => p != null).Select(p => p!).ToList();
            return (created, existing, reason);
        }

        /// <summary>Nhân bản một view theo chế độ (mode); trả về view mới hoặc lý do lỗi.</summary>
        public static async Task<(PlanViewDef?, string?)> DuplicateViewAsync(PlanViewDef src, string mode, string? name = null)
        {
            EnsureWatching();
            // Sheets are rejected along with null sources.
            if (src == null || src.IsSheet) return (null, "Chọn 1 mặt bằng, mặt cắt để nhân bản.");
            if (Core == null) return (null, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            var r = Result(await CallAsync("window.bim4d.planMode.viewDup(" + System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + "," +
                                           System.Text.Json.JsonSerializer.Serialize(src.Key) + "," +
                                           System.Text.Json.JsonSerializer.Serialize(mode) + "," +
                                           System.Text.Json.JsonSerializer.Serialize(name ?? "") + ")", 20000));
            if (r is not { ValueKind: JsonValueKind.Object } o)
                return (null, "Không nhân bản được view. Hãy đợi mô hình nạp xong rồi thử lại.");
            if (o.TryGetProperty("err", out var err) && err.ValueKind == JsonValueKind.String) return (null, err.GetString());
            // A reply with no string "key" gives an empty key. The lookup then finds nothing, and
            // the method returns (null, null).
            string key = o.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "";
            await RefreshChildrenAsync();
            return (Children.FirstOrDefault(p => p.Key == key), null);
        }

        /// <summary>Đổi tên một view nhân bản.</summary>
        public static async Task<bool> RenameChildAsync(PlanViewDef def, string name)
        {
            // Substring(3) strips "dv:", so this relies on IsChild meaning a dv: key.
            if (def == null || !def.IsChild || string.IsNullOrWhiteSpace(name)) return false;
            var r = Result(await CallAsync("window.bim4d.planMode.viewRename(" + System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + "," +
                                           System.Text.Json.JsonSerializer.Serialize(def.Key.Substring(3)) + "," +
                                           System.Text.Json.JsonSerializer.Serialize(name.Trim()) + ")", 20000));
            // Children are reloaded whether or not the rename succeeded.
            await RefreshChildrenAsync();
            // An open tab is not retitled here; the change is only traced.
            if (_tabs.TryGetValue(def.Key, out var tab) && !tab.IsClosed)
                Trace("Đổi tên view " + def.Key + ": tiêu đề tab giữ tới khi mở lại");
            // Success means the script returned the JSON literal true; any other value, or no
            // value, is false.
            return r.HasValue && r.Value.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Bỏ tiền tố tự sinh ("Trần - " / "Kiến trúc - ") khỏi tên mặt bằng độc lập theo loại.
        /// Trả về (số đổi được, số lỗi).
        /// </summary>
        public static async Task<(int, int)> StripAutoPrefixAsync(string vt)
        {
            // Any type other than "rc" or "ar" returns (0, 0) without calling the script.
            string prefix = vt == "rc" ? "Trần - " : vt == "ar" ? "Kiến trúc - " : "";
            if (prefix.Length == 0) return (0, 0);
            await RefreshChildrenAsync();
            var todo = Children.Where(c => c.ViewType == vt && c.Independent && c.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Names of the views being renamed are excluded from the set, so the stripped names
            // can take their place. "Trần - Tầng 1" becomes "Tầng 1", or "Tầng 1 (2)" if another
            // view already holds "Tầng 1".
            var names = new HashSet<string>(Children.Where(c => c.ViewType == vt && !todo.Contains(c)).Select(c => (c.Name ?? "").Trim()),
                                            StringComparer.CurrentCultureIgnoreCase);
            int done = 0, failed = 0;
            foreach (var v in todo)
            {
                string baseName = v.Name.Substring(prefix.Length).Trim();
                // A name that is only the prefix would be left empty, so it is counted as a
                // failure instead of being renamed.
                if (baseName.Length == 0) { failed++; continue; }
                string name = baseName;
                for (int n = 2; names.Contains(name); n++) name = baseName + " (" + n + ")";
                names.Add(name);
                // Success is read from Item1 of the RenameViewAsync result.
                if ((await RenameViewAsync(v, name)).Item1) done++;
                else failed++;
            }
            return (done, failed);
        }

        /// <summary>Tên tuỳ chỉnh của view (top / lv:id), null nếu không có.</summary>
        internal static string? CustomName(string key)
        {
            // A null key, a missing entry or a whitespace-only name all return null, so ViewName
            // falls back to the default text.
            if (key == null || !_viewNames.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s)) return null;
            return s;
        }

        /// <summary>Nạp tên tuỳ chỉnh của các view qua WebView.</summary>
        public static async Task RefreshViewNamesAsync()
        {
            try
            {
                var el = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.viewNames ? window.bim4d.planMode.viewNames(" +
                                                System.Text.Json.JsonSerializer.Serialize(ProjectKey()) + ") : null", 20000));
                if (el != null) ApplyViewNames(el.Value);
            }
            catch (Exception) { }
        }

        /// <summary>Áp tên tuỳ chỉnh (đối tượng JSON key → tên) cho top và lv:*.</summary>
        private static void ApplyViewNames(JsonElement o)
        {
            // A reply that is not a JSON object is ignored, leaving the current names in place.
            if (o.ValueKind != JsonValueKind.Object) return;
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in o.EnumerateObject())
            {
                if (e.Value.ValueKind != JsonValueKind.String) continue;
                string v = (e.Value.GetString() ?? "").Trim();
                // Only "top" and "lv:" keys with non-empty trimmed string values are kept;
                // everything else is dropped.
                if (v.Length > 0 && (e.Name == "top" || e.Name.StartsWith("lv:", StringComparison.Ordinal))) m[e.Name] = v;
            }
            var dd = Application.Current?.Dispatcher;
            // A new map is built and applied on every call; unlike the lists, there is no
            // signature check here.
            if (dd != null && !dd.CheckAccess()) { dd.BeginInvoke(new Action(() => ApplyViewNameMap(m))); return; }
            ApplyViewNameMap(m);
        }

        private static PlanViewDef? FindView(string key)
        {
            // Collections are searched in this order and the first key match wins.
            return Plans.Concat(ArchPlans).Concat(CeilPlans).Concat(Sections).Concat(Elevations).Concat(Callouts).Concat(Children)
                        .FirstOrDefault(p => p.Key == key);
        }

        /// <summary>Cập nhật tiêu đề tab đang mở của view.</summary>
        private static void RetitleTab(string key)
        {
            // Returns without action when the key has no tab or its tab is closed, and also when
            // the key matches no view.
            if (!_tabs.TryGetValue(key, out var tab) || tab.IsClosed) return;
            var def = FindView(key);
            if (def != null) tab.OnRenamed(def);
        }
    }
}
