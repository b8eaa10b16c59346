/*
 * Builds the rows of a property panel for the 3D view, plan and section tabs, drawing sheets,
 * perspective tabs and a manage branch of plan settings. Each public entry point returns a Result
 * that holds a kind, name, scope tag, optional note and a list of ViewPropRow. Editable rows get a
 * Commit callback through Cm. Live values come from JavaScript run in a WebView (the main core,
 * the tab's page or a perspective host) that returns a JSON string, and failures fall back to
 * default or saved values. Commits either send script back to the same page or call a service.
 * Phase and filter option lists are cached in static fields and cleared when PhaseService raises
 * Changed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Phasing;
using GalvoFen.Plan;
using GalvoFen.Views;
namespace GalvoFen.ViewProps
{
    // Nguồn thuộc tính cho bảng Thuộc tính cửa sổ: tab 3D, mặt bằng,
    // mặt cắt, tờ bản vẽ, phối cảnh.
    internal static class ViewPropsSource
    {
        // ---------------- Giai đoạn ----------------
        // Giữ cache hai danh sách, xoá khi PhaseService báo đổi.
        private static List<PhaseView3D.Item> _phaseItems, _filterItems;
        /// <summary>
        /// Guards the one-time Changed subscription. HookPhase runs on every list read, so without
        /// this flag each read would add one more handler. The flag is set before the try, so a
        /// subscription that throws is not retried.
        /// </summary>
        private static bool _phaseHooked;
        private static void HookPhase()
        {
            if (_phaseHooked) return;
            _phaseHooked = true;
            // The handler drops both caches, so the next PhaseItems or FilterItems call rebuilds
            // them from PhaseView3D. If subscribing throws, the caches are never invalidated.
            try { PhaseService.Instance.Changed += () => { _phaseItems = null; _filterItems = null; }; }
            catch { }
        }
        private static List<PhaseView3D.Item> PhaseItems()
        {
            HookPhase();
            // ??= stores the list only when the fetch returns. When it throws, the fallback list
            // is returned without being cached, so the next call tries the fetch again.
            try { return _phaseItems ??= PhaseView3D.Instance.PhaseItems(); }
            catch (Exception) { return new List<PhaseView3D.Item> { PhaseView3D.SimItem() }; }
        }
        private static List<PhaseView3D.Item> FilterItems()
        {
            HookPhase();
            // Same caching rule as PhaseItems, but a failure yields an empty list and is not
            // cached.
            try { return _filterItems ??= PhaseView3D.FilterItems(); }
            catch { return new List<PhaseView3D.Item>(); }
        }
        private static IEnumerable<ViewPropOpt> Opts(IEnumerable<PhaseView3D.Item> items)
            => items.Select(i => new ViewPropOpt { Value = i.Id ?? "", Label = i.Label ?? "", Indent = i.Indent });
        // Kết quả ExecuteScriptAsync là chuỗi JSON của một chuỗi: lấy chuỗi bên trong.
        private static string Js(string res)
        {
            // ExecuteScriptAsync returns the script result JSON-encoded, so a script that returns
            // a string gives a quoted JSON string and one that returns null gives "null". For
            // example the result "{\"on\":true}" with outer quotes unwraps to {"on":true}. Empty
            // input or "null" yields null, and a non-string result such as a number makes
            // Deserialize throw, which also yields null.
            if (string.IsNullOrEmpty(res) || res == "null") return null;
            try { return JsonSerializer.Deserialize<string>(res); }
            catch { return null; }
        }

        // ---------------- Khung nhìn 3D ----------------
        // Kiểu hiển thị, Visibility/Graphics, vật liệu dự án, môi trường
        // (mặt trời, thời tiết), phạm vi, giai đoạn, bộ lọc giai đoạn, cửa
        // sổ Giai đoạn. Giá trị đọc ở dạng JSON trả về bởi script.
        internal sealed class Result
        {
            /// <summary>
            /// Kind and Name label the view, and Scope tags the builder that produced the result
            /// ("3d", "plan", "persp" or "manage:" plus the kind). Note carries a message when rows
            /// could not be read or need an instruction.
            /// </summary>
            public string Kind = "", Name = "", Note = "", Scope = "";
            public List<ViewPropRow> Rows = new List<ViewPropRow>();
        }
        /// <summary>
        /// Vietnamese culture used for every formatted number here, so decimals use a comma: 2.5
        /// formatted with "0.#" gives "2,5".
        /// </summary>
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
        // Nhóm của nhánh Quản lý, không hiện lại ở bảng mặt bằng.
        internal static readonly string[] ManageGroups =
            { "Đường nét", "Vật liệu mặt cắt", "Hiển thị", "Bắt điểm", "Lưới", "Đưa điểm vào 3D", "Chuột" };
        /// <summary>
        /// Returns a JSON string with on and sh booleans from env.info().set, t as the time object
        /// or null, w as the weather object (empty if absent), and f4d. Any script error or a
        /// missing env API gives null. AddEnvRows reads on, sh, t and w from this shape.
        /// </summary>
        private const string EnvInfoJs =
            "(function(){ try { var e = window.bim4d && window.bim4d.env; if (!e || !e.info) return null; var i = e.info(); var s = i.set || {}; " +
            "return JSON.stringify({ on: !!s.on, sh: !!s.shadows, t: i.time || null, w: s.weather || {}, f4d: !!s.follow4d }); } catch (x) { return null; } })()";
        /// <summary>
        /// Returns section.state() as a JSON string, or null when the section API is missing or
        /// throws. AddSectionRows reads open, box.on and planes.x/y/z.on from it.
        /// </summary>
        private const string SecInfoJs =
            "(function(){ try { var s = window.bim4d && window.bim4d.section; " +
            "return s && s.state ? JSON.stringify(s.state()) : null; } catch (x) { return null; } })()";

        /// <summary>
        /// Rows are added in a fixed order: graphics, environment, scope, phase, then identity.
        /// Environment and section state each cost one script call on PlanViewService.Core. A null
        /// panel returns the result with only a note and no rows.
        /// </summary>
        public static async Task<Result> For3DAsync(IfcViewerPanel p)
        {
            var R = new Result { Kind = "Khung nhìn 3D", Name = "3D View", Scope = "3d" };
            var rows = R.Rows;
            if (p == null) { R.Note = "Vùng 3D chưa sẵn sàng."; return R; }
            // Kiểu hiển thị ngay trên bảng: chuyển Shaded/Realistic cho vật
            // liệu dự án, giống các nút trên thanh của cửa sổ 3D.
            rows.Add(Cm(ViewPropRow.Combo("Đồ hoạ", "vs", "Kiểu hiển thị",
                new[] { new ViewPropOpt { Value = "shaded", Label = "Shaded" }, new ViewPropOpt { Value = "realistic", Label = "Realistic" } },
                p.VisualStyleNow,
                "Kiểu hiển thị. Shaded: tô màu theo Đồ hoạ của vật liệu dự án. Realistic: theo Hình ảnh của vật liệu (ảnh màu, normal, độ nhám...)."),
                (r, v) => { p.SetVisualStyleFromProps((v as string) ?? "shaded"); return Task.CompletedTask; }));
            // Opens Visibility/Graphics for the "3d" view id through PlanViewService rather than
            // through the panel.
            rows.Add(Cm(ViewPropRow.Button("Đồ hoạ", "vg", "Visibility/Graphics", "Sửa...",
                "Ẩn hiện theo loại cấu kiện IFC, nhóm thiết bị GalvoFen của 3D View (VV)."),
                (r, v) => { PlanViewService.OpenVisibilityGraphics("3d"); return Task.CompletedTask; }));
            rows.Add(Cm(ViewPropRow.Button("Đồ hoạ", "mat", "Vật liệu của dự án", "Sửa...",
                "Bảng vật liệu của dự án: màu Shaded, mẫu bề mặt, mẫu mặt cắt, hình ảnh Realistic."),
                (r, v) => { p.OpenMaterialFromProps(); return Task.CompletedTask; }));
            // Môi trường: mặt trời, bầu trời theo vị trí công trình và giờ,
            // bóng đổ, thời tiết.
            JsonElement? env = null;
            // Any failure of the script call or the parse leaves env null, and AddEnvRows then
            // shows the switches as off with no time or weather rows.
            try
            {
                var core = PlanViewService.Core;
                if (core != null)
                {
                    var j1 = Js(await core.ExecuteScriptAsync(EnvInfoJs));
                    // Clone is required because the JsonDocument is disposed at the end of this
                    // using block, and an uncloned RootElement would point into released memory.
                    if (j1 != null) { using var d = JsonDocument.Parse(j1); env = d.RootElement.Clone(); }
                }
            }
            catch (Exception) { }
            // RunMainAsync sends the environment toggles to the main 3D WebView, and the open
            // delegate opens the panel's environment editor.
            AddEnvRows(rows, "Môi trường", env, RunMainAsync, () => p.OpenEnvFromProps());
            // Phạm vi: hộp cắt (Section Box) và mặt cắt của view.
            JsonElement? sec = null;
            try
            {
                var core = PlanViewService.Core;
                if (core != null)
                {
                    // Same read pattern as the environment: unwrap the JSON string, parse it, then
                    // clone before the document is disposed.
                    var j2 = Js(await core.ExecuteScriptAsync(SecInfoJs));
                    if (j2 != null) { using var d = JsonDocument.Parse(j2); sec = d.RootElement.Clone(); }
                }
            }
            catch (Exception) { }
            // Section commits also go through RunMainAsync, so they act on the main 3D page.
            AddSectionRows(rows, "Phạm vi", sec, RunMainAsync);
            var v3 = PhaseView3D.Instance;
            // The cached phase list can be stale if a phase was added without a Changed event. If
            // the current PhaseId is missing, the cache is dropped and reloaded once. If the id is
            // still missing after that, the combo is given an id that no option matches.
            var items = PhaseItems();
            // Giai đoạn đang chọn không có trong danh sách đã lưu: nạp lại danh sách.
            if (!items.Any(i => i.Id == v3.PhaseId)) { _phaseItems = null; items = PhaseItems(); }
            rows.Add(Cm(ViewPropRow.Combo("Giai đoạn", "phase", "Giai đoạn", Opts(items), v3.PhaseId,
                "Phase của 3D View: cấu kiện ẩn, hiện, tô màu theo trạng thái ở cuối giai đoạn. Theo mô phỏng 4D: như trước."),
                (r, v) => { PhaseView3D.Instance.SetPhase((v as string) ?? ""); return Task.CompletedTask; }));
            // The filter combo uses the shared FilterItems cache and is greyed out while
            // PhaseView3D reports IsActive false.
            var filterRow = Cm(ViewPropRow.Combo("Giai đoạn", "phaseFilter", "Bộ lọc giai đoạn", Opts(FilterItems()), v3.FilterId,
                "Phase Filter: mỗi trạng thái hiện màu gốc, tô màu, bóng mờ hoặc ẩn."),
                (r, v) => { PhaseView3D.Instance.SetFilter((v as string) ?? ""); return Task.CompletedTask; });
            filterRow.Disabled = !v3.IsActive;
            rows.Add(filterRow);
            // Opens the phase window owned by the application's main window, which may be null
            // when there is no current Application.
            rows.Add(Cm(ViewPropRow.Button("Giai đoạn", "phaseWin", "Quản lý giai đoạn", "Giai đoạn...",
                "Mở cửa sổ Giai đoạn: thêm, sắp xếp giai đoạn, bộ lọc, đồ hoạ."),
                (r, v) => { PhaseWIN.ShowFor(Application.Current?.MainWindow); return Task.CompletedTask; }));
            // Nhận dạng
            rows.Add(ViewPropRow.Info("Nhận dạng", "name", "Tên khung nhìn", "3D View", ""));
            // Identity rows are read-only Info rows with fixed text, because the 3D view has no
            // editable name here.
            rows.Add(ViewPropRow.Info("Nhận dạng", "kind", "Loại", "Khung nhìn 3D của mô hình", ""));
            return R;
        }

        // Phạm vi ở thuộc tính: hộp cắt và mặt cắt như ở nút Section trên thanh 3D.
        private static void AddSectionRows(List<ViewPropRow> rows, string g, JsonElement? sec, Func<string, Task> run)
        {
            // Everything defaults to off, so a null or non-object state gives the Section Box
            // unchecked, "Không" for planes and a disabled clear button.
            bool open = false, box = false;
            var planes = new List<string>();
            if (sec is JsonElement se && se.ValueKind == JsonValueKind.Object)
            {
                // Only a literal JSON true counts. Values such as 1 or "true" leave the flag off.
                if (se.TryGetProperty("open", out var o) && o.ValueKind == JsonValueKind.True) open = true;
                if (se.TryGetProperty("box", out var b) && b.ValueKind == JsonValueKind.Object
                    && b.TryGetProperty("on", out var bon) && bon.ValueKind == JsonValueKind.True) box = true;
                // Planes are checked in x, y, z order and added in upper case. With x and z on,
                // the info row reads "Mặt X, Z".
                if (se.TryGetProperty("planes", out var pl) && pl.ValueKind == JsonValueKind.Object)
                    foreach (var ax in new[] { "x", "y", "z" })
                        if (pl.TryGetProperty(ax, out var pa) && pa.ValueKind == JsonValueKind.Object
                            && pa.TryGetProperty("on", out var pon) && pon.ValueKind == JsonValueKind.True)
                            planes.Add(ax.ToUpperInvariant());
            }
            // Checking the box turns it on and opens the Section window. Unchecking only calls
            // box(false) and leaves the window and the planes as they are. Any non-bool value
            // counts as unchecked.
            rows.Add(Cm(ViewPropRow.Bool(g, "secBox", "Section Box", box,
                "Hộp cắt của view, lưu cùng view. Bật: mở cửa sổ Section, kéo mũi tên trên 6 mặt hộp để thu, nới; đóng cửa sổ vẫn giữ hộp cắt."),
                (r, v) => run((v is bool vb && vb)
                    ? "var s = window.bim4d && window.bim4d.section; if (s) { s.box(true); s.open(); }"
                    : "var s = window.bim4d && window.bim4d.section; if (s) s.box(false);")));
            rows.Add(ViewPropRow.Info(g, "secPlanes", "Mặt cắt (Section Plane)",
                planes.Count == 0 ? "Không" : "Mặt " + string.Join(", ", planes), ""));
            rows.Add(Cm(ViewPropRow.Button(g, "secEdit", "Hộp cắt, mặt cắt", "Sửa...",
                "Mở cửa sổ Section của view để chỉnh hộp cắt, mặt cắt (như nút Section trên thanh 3D)."),
                (r, v) => run("var s = window.bim4d && window.bim4d.section; if (s) s.open();")));
            // Clear calls section.close(), which is expected to remove both the box and the
            // planes.
            var clr = Cm(ViewPropRow.Button(g, "secClear", "Bỏ mặt cắt", "Bỏ",
                "Bỏ hết hộp cắt, mặt cắt của view."),
                (r, v) => run("var s = window.bim4d && window.bim4d.section; if (s) s.close();"));
            // The clear button is enabled only when the state reports open true.
            clr.Disabled = !open;
            rows.Add(clr);
        }
        // Phạm vi (hộp cắt, mặt cắt) lấy từ trạng thái section đã lưu của view,
        // đưa về cùng dạng với section.state() để AddSectionRows đọc.
        private static JsonElement? SecFromSaved(string json)
        {
            // Turns a saved section JSON into the state() shape so that AddSectionRows works the
            // same for a perspective that is still loading. Blank input, non-object JSON or a
            // parse error gives null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var d = JsonDocument.Parse(json);
                var e = d.RootElement;
                if (e.ValueKind != JsonValueKind.Object) return null;
                // The saved box counts as on when it has min and max arrays and its "on" flag is
                // either absent or anything other than false. So {"box":{"min":[..],"max":[..]}}
                // gives box true, and adding "on":false turns it off.
                bool box = e.TryGetProperty("box", out var b) && b.ValueKind == JsonValueKind.Object
                    && (!b.TryGetProperty("on", out var bon) || bon.ValueKind != JsonValueKind.False)
                    && b.TryGetProperty("min", out var bm) && bm.ValueKind == JsonValueKind.Array
                    && b.TryGetProperty("max", out var bx) && bx.ValueKind == JsonValueKind.Array;
                // A missing or non-object planes value leaves pl as default(JsonElement), whose
                // ValueKind is Undefined. The ax helper checks the kind first, so it returns false
                // instead of calling TryGetProperty on a non-object, which would throw.
                var pl = e.TryGetProperty("planes", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
                // A saved plane counts as on when its entry has an anchor array. No on flag is
                // consulted for planes.
                bool ax(string n) => pl.ValueKind == JsonValueKind.Object && pl.TryGetProperty(n, out var a)
                    && a.ValueKind == JsonValueKind.Object
                    && a.TryGetProperty("anchor", out var an) && an.ValueKind == JsonValueKind.Array;
                bool x = ax("x"), z = ax("z"), y = ax("y");
                // The result is serialized into a standalone element, so it stays valid after the
                // using disposes d. open is true if the box or any plane is present, which enables
                // the clear button.
                return JsonSerializer.SerializeToElement(new
                {
                    open = box || x || z || y,
                    box = new { on = box },
                    planes = new { x = new { on = x }, z = new { on = z }, y = new { on = y } }
                });
            }
            catch { return null; }
        }

        // Môi trường lấy từ thiết lập env đã lưu của view, đưa về cùng
        // dạng với EnvInfoJs để AddEnvRows đọc.
        private static JsonElement? EnvFromSaved(string json)
        {
            // Turns saved environment settings into the EnvInfoJs shape for AddEnvRows. Blank,
            // non-object or unparsable JSON gives null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var d = JsonDocument.Parse(json);
                var e = d.RootElement;
                if (e.ValueKind != JsonValueKind.Object) return null;
                bool on = e.TryGetProperty("on", out var on0) && on0.ValueKind == JsonValueKind.True;
                bool sh = e.TryGetProperty("shadows", out var sh0) && sh0.ValueKind == JsonValueKind.True;
                // A missing or non-numeric hour defaults to 9, which AddEnvRows shows as 09:00.
                double hour = e.TryGetProperty("hour", out var h) && h.ValueKind == JsonValueKind.Number ? h.GetDouble() : 9;
                var date = DateTime.Today;
                // The date must match yyyy-MM-dd exactly under the invariant culture. Anything
                // else keeps today's date, so the time row always has a year above zero and is
                // shown.
                if (e.TryGetProperty("date", out var ds) && ds.ValueKind == JsonValueKind.String
                    && DateTime.TryParseExact(ds.GetString(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var f2)) date = f2;
                // The cast to object lets the conditional combine a JsonElement with an anonymous
                // empty object. w is still tied to d, so it must be serialized inside this using
                // block, as the next statement does.
                var weather = e.TryGetProperty("weather", out var w) && w.ValueKind == JsonValueKind.Object ? (object)w : new { };
                return JsonSerializer.SerializeToElement(new
                {
                    on = on,
                    sh = sh,
                    t = new { y = date.Year, m = date.Month, d = date.Day, hour = hour },
                    w = weather
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs a command on the main 3D WebView. With no core it does nothing, and script
        /// exceptions are swallowed, so a commit never faults.
        /// </summary>
        private static async Task RunMainAsync(string js)
        {
            var core = PlanViewService.Core;
            if (core == null) return;
            try { await core.ExecuteScriptAsync(js); }
            catch (Exception) { }
        }
        /// <summary>
        /// The on and shadow switches send env.set through run. Time and weather are read-only rows
        /// shown only while the sun is on, and the last button calls open. A null or non-object env
        /// leaves both switches off and adds no info rows.
        /// </summary>
        private static void AddEnvRows(List<ViewPropRow> rows, string g, JsonElement? env,
            Func<string, Task> run, Action open)
        {
            // Bật/tắt mặt trời và bóng đổ qua env.set; thời điểm, thời tiết
            // là dòng đọc; nút Môi trường mở bảng chỉnh.
            bool on = false, sh = false;
            string when = "", wx = "";
            if (env is JsonElement e2 && e2.ValueKind == JsonValueKind.Object)
            {
                if (e2.TryGetProperty("on", out var o1) && o1.ValueKind == JsonValueKind.True) on = true;
                if (e2.TryGetProperty("sh", out var s1) && s1.ValueKind == JsonValueKind.True) sh = true;
                if (e2.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.Object)
                {
                    int yy = I(t, "y"), mm = I(t, "m"), dd = I(t, "d");
                    double hh = D(t, "hour");
                    // The fractional hour is split into hours and minutes: 14.5 gives 14 and 30.
                    int hourPart = (int)Math.Floor(hh), minPart = (int)Math.Round((hh - hourPart) * 60);
                    // Rounding can produce 60 minutes: 9.9999 rounds to 60 and carries to 10:00.
                    // The hour itself is not wrapped past 23.
                    if (minPart == 60) { hourPart += 1; minPart = 0; }
                    // Formatted as dd/MM/yyyy, HH:mm, with " (theo 4D)" appended when t.from4d is
                    // true. A year of 0 leaves the text empty, which hides the row.
                    if (yy > 0) when = $"{dd:00}/{mm:00}/{yy}, {hourPart:00}:{minPart:00}"
                        + (t.TryGetProperty("from4d", out var f4d) && f4d.ValueKind == JsonValueKind.True ? " (theo 4D)" : "");
                }
                if (e2.TryGetProperty("w", out var w) && w.ValueKind == JsonValueKind.Object)
                {
                    // Missing weather fields read as 0, so cloud, rain, visibility and wind all
                    // fall back to zero.
                    double cloud = D(w, "cloud"), rain = D(w, "rain"), fog = D(w, "fogVis"), wind = D(w, "windSpeed");
                    // Cloud is a fraction: 0.35 gives "Mây 35%". This part is always present.
                    var parts = new List<string> { "Mây " + (Math.Round(cloud * 100)).ToString(Vn) + "%" };
                    // Rain up to 0.001 is omitted. 0.9 and above reads as heavy, 0.5 and above as
                    // moderate, and anything else as light.
                    if (rain > 0.001) parts.Add(rain >= 0.9 ? "mưa to" : rain >= 0.5 ? "mưa vừa" : "mưa nhỏ");
                    // Visibility is given in metres. 2500 gives "2,5 km", 800 gives "800 m", and 0
                    // or less is omitted.
                    if (fog > 0) parts.Add("tầm nhìn " + (fog >= 1000 ? (fog / 1000).ToString("0.#", Vn) + " km" : fog.ToString("0", Vn) + " m"));
                    // Wind is always listed. For example 3.2 gives "gió 3,2 m/s".
                    parts.Add("gió " + wind.ToString("0.#", Vn) + " m/s");
                    wx = string.Join(", ", parts);
                }
            }
            // Any value other than bool true sends on: false.
            rows.Add(Cm(ViewPropRow.Bool(g, "envOn", "Mặt trời, bầu trời theo giờ", on,
                "Bật: ánh sáng, bầu trời theo vị trí công trình và giờ trong ngày. Tắt: ánh sáng thường."),
                (r, v) => run("window.bim4d && window.bim4d.env && window.bim4d.env.set({ on: " + ((v is bool vb && vb) ? "true" : "false") + " })")));
            // Bóng đổ chỉ sửa được khi bật mặt trời, bầu trời theo giờ.
            var shRow = Cm(ViewPropRow.Bool(g, "envSh", "Bóng đổ", sh,
                "Bóng đổ của mặt trời, đèn công trường (máy yếu có thể tắt cho nhẹ)."),
                (r, v) => run("window.bim4d && window.bim4d.env && window.bim4d.env.set({ shadows: " + ((v is bool vb && vb) ? "true" : "false") + " })"));
            // Shadows can be edited only while the sun switch was on when the rows were built.
            shRow.Disabled = !on;
            rows.Add(shRow);
            // Thời điểm, thời tiết chỉ hiện khi đang bật mặt trời, bầu trời theo giờ.
            if (on)
            {
                // Empty strings mean no time or weather was read, so those rows are skipped even
                // when the sun is on.
                if (when.Length > 0) rows.Add(ViewPropRow.Info(g, "envWhen", "Thời điểm", when, ""));
                if (wx.Length > 0) rows.Add(ViewPropRow.Info(g, "envWx", "Thời tiết", wx, ""));
            }
            // The button delegates to open: the panel's editor for the 3D tab, and a toggle script
            // on the host for a perspective.
            rows.Add(Cm(ViewPropRow.Button(g, "env", "Môi trường", "Sửa...",
                "Giờ, ngày, vị trí, thời tiết, mùa, âm thanh, chiếu sáng công trường."),
                (r, v) => { open(); return Task.CompletedTask; }));
        }
        /// <summary>
        /// TryGetInt32 fails for non-integers or out-of-range numbers, so a value like 2024.5 reads
        /// as 0.
        /// </summary>
        private static int I(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        /// <summary>
        /// Missing or non-numeric values read as 0.
        /// </summary>
        private static double D(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        // ---------------- Mặt bằng (gồm mặt cắt) ----------------
        // Tên gọi trên bảng thuộc tính: loại view quy ước ở PlanViewDef.
        private static string KindName(PlanViewDef d)
        {
            // The order of checks decides the label. Sheets win first, then architectural and
            // ceiling plans, then child views, where elevation-like is tested before section-like.
            // Plain elevations, sections, callouts and top plans follow, and anything left is a
            // floor plan.
            if (d.IsSheet) return "Tờ bản vẽ";
            if (d.IsArchPlan) return "Mặt bằng kiến trúc";
            if (d.IsCeilPlan) return "Mặt bằng trần";
            if (d.IsChild && d.IsElevationLike)
                return !d.Independent ? "Mặt đứng (view phụ thuộc)" : "Mặt đứng (bản sao độc lập)";
            if (d.IsChild)
                return !d.IsSectionLike
                    ? (!d.Independent ? "Mặt bằng (view phụ thuộc)" : "Mặt bằng (bản sao độc lập)")
                    : (!d.Independent ? "Mặt cắt (view phụ thuộc)" : "Mặt cắt (bản sao độc lập)");
            if (d.IsElevation) return "Mặt đứng";
            if (d.IsSection) return "Mặt cắt";
            if (d.IsCallout)
                return !d.ParentIsSection ? "Chi tiết (callout)"
                    : (!d.IsElevationLike ? "Chi tiết trên mặt cắt" : "Chi tiết trên mặt đứng");
            if (d.IsTop) return "Mặt bằng tổng";
            return "Mặt bằng tầng";
        }

        /// <summary>
        /// Sheets are handed off to ForSheetAsync. Other views combine the rows read from the page
        /// (minus the manage groups and matLib) with identity and phase rows built here. Sheets use
        /// Display as the name, while other views use Name.
        /// </summary>
        public static async Task<Result> ForPlanAsync(PlanViewTabUC uc)
        {
            var d = uc.Def;
            var R = new Result { Kind = KindName(d), Name = d.IsSheet ? d.Display : d.Name, Scope = "plan" };
            // Tờ bản vẽ xét trước mặt bằng/mặt cắt.
            if (d.IsSheet) return await ForSheetAsync(uc, R);
            bool sec = d.IsSectionLike;
            // Every row read here commits through SetPlanAsync.
            var uiRows = await ReadPlanRowsAsync(uc);
            // Nhóm Quản lý và dòng matLib hiện ở nhánh Quản lý, không lặp lại ở đây.
            var core = uiRows.Where(r => !ManageGroups.Contains(r.Group) && r.Key != "matLib").ToList();
            // The hint is set only when the page gave no rows, for example when the tab is not the
            // active plan. A closed tab gets an empty note.
            if (uiRows.Count == 0)
                R.Note = uc.IsClosed ? "" : "Bấm vào khung " + (sec ? "mặt cắt" : "mặt bằng") + " để làm việc trên view này, thuộc tính của view hiện ở đây.";
            // Nhận dạng (tên, cao độ, view gốc, tờ)
            var R0 = new List<ViewPropRow>();
            // The name row is editable. Its commit renames the view through RenameViewRowAsync
            // with the entered text, or an empty string for null.
            R0.Add(Cm(new ViewPropRow
            {
                Group = "Nhận dạng", Key = "name", Name = "Tên khung nhìn", Kind = "str", Text = d.Name,
                Tip = "Đổi tên view (F2). Mặt bằng tầng đổi tên view, không đổi tên tầng. Tab và khung nhìn trên tờ đổi theo."
            }, (r, v) => RenameViewRowAsync(uc, v as string ?? "")));
            // The elevation is shown only when it has a value, with an explicit sign and three
            // decimals: -1.5 gives "-1,500 m" and 0 gives "+0,000 m".
            if (d.Elevation is double el)
                R0.Add(ViewPropRow.Info("Nhận dạng", "elev", "Cao độ tầng",
                    (el >= 0 ? "+" : "-") + Math.Abs(el).ToString("N3", Vn) + " m", ""));
            // Only callouts and child views show a parent row.
            if (d.IsCallout || d.IsChild)
                R0.Add(ViewPropRow.Info("Nhận dạng", "parent", "View gốc", d.ParentName, ""));
            R0.Add(ViewPropRow.Info("Nhận dạng", "sheet", "Đặt trên tờ",
                string.IsNullOrEmpty(d.SheetRef) ? "Chưa đặt" : d.SheetRef,
                "Tờ bản vẽ đang đặt view này: mỗi view chỉ đặt trên 1 tờ."));
            // Giai đoạn (phase) theo view
            var items = uc.ViewPhaseItems();
            // An empty phase id is the option that follows the 3D View. In that case the filter
            // combo below is disabled.
            string p = uc.ViewPhaseId;
            R0.Add(Cm(ViewPropRow.Combo("Giai đoạn", "phase", "Giai đoạn", Opts(items), p,
                "Giai đoạn của view: Theo 3D View, hoặc 1 giai đoạn riêng."), (r, v) => { uc.SetViewPhase((v as string) ?? ""); return Task.CompletedTask; }));
            var filterRow = Cm(ViewPropRow.Combo("Giai đoạn", "phaseFilter", "Bộ lọc giai đoạn", Opts(FilterItems()), uc.ViewFilterId,
                "Phase Filter của view."), (r, v) => { uc.SetViewFilter((v as string) ?? ""); return Task.CompletedTask; });
            filterRow.Disabled = p.Length == 0;
            R0.Add(filterRow);
            // Page rows come first, followed by the identity and phase rows built here.
            R.Rows.AddRange(core);
            R.Rows.AddRange(R0);
            return R;
        }

        // Đọc các hàng thuộc tính từ trang mặt bằng (beltarixPlan.props); bỏ qua
        // hàng không có khoá.
        private static async Task<List<ViewPropRow>> ReadPlanRowsAsync(PlanViewTabUC uc)
        {
            // Asks the plan page's props function for its rows and sets each row's Commit to
            // SetPlanAsync. Script failure, a null result or a parse error gives an empty list,
            // and rows parsed before an exception are kept.
            var def = uc.Def;
            bool sec = def.IsSectionLike;
            // inh: view kế thừa thiết lập (mặt cắt, mặt bằng tổng, callout
            // trên mặt bằng tổng).
            bool inh = (def.IsSectionLike || def.IsTopLike || def.IsCallout
                && PlanViewService.RootOf(def.Parent) == "top");
            // Serialized to a JSON object literal such as {"sec":true,"inh":false} and passed
            // directly as the props argument.
            string sc = JsonSerializer.Serialize(new { sec, inh });
            // When a planMode API exists and reports it is not active, the script returns null, so
            // an inactive plan tab yields no rows.
            string o = "(function(){ var P = window.beltarixPlan; if (!P || !P.props) return null; " +
                "var pm = window.bim4d && window.bim4d.planMode; if (pm && pm.active && !pm.active()) return null; " +
                "return JSON.stringify(P.props(" + sc + ")); })()";
            var all = new List<ViewPropRow>();
            try
            {
                var j = Js(await uc.EvalPageAsync(o));
                if (j != null)
                {
                    using var d = JsonDocument.Parse(j);
                    if (d.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                        foreach (var rj in rows.EnumerateArray())
                        {
                            var r = ViewPropRow.FromJson(rj);
                            // Rows without a key cannot be sent back through the prop command, so
                            // they are dropped.
                            if (r == null || r.Key.Length == 0) continue;
                            // This replaces any Commit set by FromJson, so every edit goes to the
                            // page through cmd('prop').
                            r.Commit = (row, v) => SetPlanAsync(uc, row, v);
                            all.Add(r);
                        }
                }
            }
            catch (Exception) { }
            return all;
        }

        // Nhánh Quản lý: kind "style" gồm Đường nét, Vật liệu mặt cắt, Hiển
        // thị; còn lại gồm Bắt điểm, Lưới, Đưa điểm vào 3D, Chuột, Làm mới.
        public static async Task<Result> ForManageAsync(PlanViewTabUC uc, string kind)
        {
            // The scope tag carries the kind, so "style" and any other kind produce different
            // scopes. Every kind except "style" gets the second branch.
            var R = new Result { Kind = "Mặt bằng", Name = uc.Def.Name, Scope = "manage:" + kind };
            var all = await ReadPlanRowsAsync(uc);
            IEnumerable<ViewPropRow> InGroup(string g) => all.Where(r => r.Group == g);
            // With no rows read, only a note is returned.
            if (all.Count == 0)
            {
                R.Note = "Chưa đọc được thiết lập. Đợi mặt bằng nạp xong, thiết lập sẽ hiện ở đây.";
                return R;
            }
            if (kind == "style")
            {
                // Bỏ các hàng on/c/w của st.cut, st.see, st.over, st.under.
                R.Rows.AddRange(InGroup("Đường nét").Where(r => !System.Text.RegularExpressions.Regex.IsMatch(r.Key, @"^st\.(cut|see|over|under)\.(on|c|w)$")));
                // Dòng matLib đặt đầu nhóm Vật liệu mặt cắt.
                var matLib = all.FirstOrDefault(r => r.Key == "matLib");
                // The matLib row is copied into this group and placed before the group's own rows.
                if (matLib != null) R.Rows.Add(Regroup(matLib, "Vật liệu mặt cắt"));
                R.Rows.AddRange(InGroup("Vật liệu mặt cắt"));
                // The auto row is left out here and appears only in the other branch, under "Làm
                // mới".
                R.Rows.AddRange(InGroup("Hiển thị").Where(r => r.Key != "auto"));
            }
            else
            {
                R.Rows.AddRange(InGroup("Bắt điểm"));
                R.Rows.AddRange(InGroup("Lưới"));
                R.Rows.AddRange(InGroup("Đưa điểm vào 3D"));
                R.Rows.AddRange(InGroup("Chuột"));
                var auto = all.FirstOrDefault(r => r.Key == "auto");
                if (auto != null) R.Rows.Add(Regroup(auto, "Làm mới"));
            }
            return R;
        }
        /// <summary>
        /// Returns a copy with a new group and leaves the original untouched. Commit is kept, so an
        /// edit of the copy still reaches SetPlanAsync.
        /// </summary>
        private static ViewPropRow Regroup(ViewPropRow r, string group) => new ViewPropRow
        {
            Group = group, Key = r.Key, Name = r.Name, Kind = r.Kind, Unit = r.Unit, Tip = r.Tip, Hint = r.Hint,
            Commit = r.Commit, Disabled = r.Disabled, Text = r.Text, Check = r.Check, Options = r.Options, Selected = r.Selected
        };
        // Đổi tên view qua đúng PlanViewService.RenameViewAsync đang dùng ở Project Browser.
        private static async Task RenameViewRowAsync(PlanViewTabUC uc, string name)
        {
            // A failure message appears only when the rename reports not ok and gives a non-empty
            // error. Exceptions are swallowed, so the commit never faults.
            try
            {
                var (ok, err) = await PlanViewService.RenameViewAsync(uc.Def, name);
                if (!ok && !string.IsNullOrEmpty(err)) BTMessage.Show(err, MessageInfo.Information, MessageButtons.OK, "Đổi tên view");
            }
            catch (Exception) { }
        }
        // Gửi giá trị của hàng về trang mặt bằng (beltarixPlan.cmd 'prop').
        private static async Task SetPlanAsync(PlanViewTabUC uc, ViewPropRow row, object v)
        {
            // Bools stay JSON true or false, null stays null, and anything else is sent as its
            // ToString text, so numbers arrive at the page as strings.
            object val = v is bool bb ? bb : (v == null ? (object)null : v.ToString());
            // The payload is a single object, for example cmd('prop', {"key":"k","v":true}).
            string js = "window.beltarixPlan && window.beltarixPlan.cmd('prop', "
                + JsonSerializer.Serialize(new { key = row.Key, v = val }) + ")";
            try { await uc.EvalPageAsync(js); } catch (Exception) { }
        }

        // ---------------- Tờ bản vẽ ----------------
        // Hàng thuộc tính của tờ đọc từ BeltarixPlanSheet.wpfProps, thêm loại
        // bản vẽ công trường và giai đoạn của tờ.
        private static async Task<Result> ForSheetAsync(PlanViewTabUC uc, Result R)
        {
            // Reads rows from the sheet page's wpfProps, with commits going to SetSheetAsync. Site
            // type and phase rows are then appended. When no rows can be read, ForSheet builds the
            // fallback from Def.
            var core2 = new List<ViewPropRow>();
            try
            {
                var j = Js(await uc.EvalPageAsync(
                    "(function(){ var P = window.BeltarixPlanSheet; if (!P || !P.wpfProps) return null; return JSON.stringify(P.wpfProps()); })()"));
                if (j != null)
                {
                    using var d = JsonDocument.Parse(j);
                    if (d.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                        foreach (var rj in rows.EnumerateArray())
                        {
                            var r = ViewPropRow.FromJson(rj);
                            if (r == null || r.Key.Length == 0) continue;
                            r.Commit = (row, v) => SetSheetAsync(uc, row, v);
                            core2.Add(r);
                        }
                }
            }
            catch (Exception) { }
            // Phương án dự phòng khi tờ chưa nạp xong: thông tin chung tính
            // từ Def, sửa bằng dòng lệnh của tờ.
            if (core2.Count == 0) return ForSheet(uc, R);
            R.Rows.AddRange(core2);
            var def = uc.Def;
            // An empty SiteType means no site drawing type, so the row is skipped.
            if (def.SiteType.Length > 0)
                R.Rows.Add(ViewPropRow.Info("Nhận dạng", "site", "Loại bản vẽ công trường",
                    def.SiteTypeName, ""));
            AddSheetPhase(uc, R);
            R.Note = "Bấm chọn 1 khung nhìn trên tờ: thuộc tính khung nhìn hiện ở nhóm Khung nhìn đang chọn.";
            return R;
        }
        /// <summary>
        /// Adds the sheet's phase and filter combos. The filter is disabled while the phase id is
        /// empty, meaning the sheet follows the 3D View.
        /// </summary>
        private static void AddSheetPhase(PlanViewTabUC uc, Result R)
        {
            var items = uc.ViewPhaseItems();
            string p = uc.ViewPhaseId;
            R.Rows.Add(Cm(ViewPropRow.Combo("Giai đoạn", "phase", "Giai đoạn", Opts(items), p,
                "Giai đoạn của tờ: thiết bị, cừ, hệ chống, hố đào, cấu kiện trên tờ (cả ảnh 3D, khi xuất PDF) theo cuối giai đoạn."),
                (r, v) => { uc.SetViewPhase((v as string) ?? ""); return Task.CompletedTask; }));
            var fl = Cm(ViewPropRow.Combo("Giai đoạn", "phaseFilter", "Bộ lọc giai đoạn", Opts(FilterItems()), uc.ViewFilterId,
                "Phase Filter của tờ."), (r, v) => { uc.SetViewFilter((v as string) ?? ""); return Task.CompletedTask; });
            fl.Disabled = p.Length == 0;
            R.Rows.Add(fl);
        }
        private static async Task SetSheetAsync(PlanViewTabUC uc, ViewPropRow row, object v)
        {
            // Unlike SetPlanAsync, the key and value are separate arguments: wpfSet("key", value).
            // The value follows the same bool, null and string rule.
            object val = v is bool bb ? bb : (v == null ? (object)null : v.ToString());
            string js = "window.BeltarixPlanSheet && window.BeltarixPlanSheet.wpfSet("
                + JsonSerializer.Serialize(row.Key) + ", " + JsonSerializer.Serialize(val) + ")";
            try { await uc.EvalPageAsync(js); } catch (Exception) { }
        }
        // Phương án dự phòng: thông tin chung tính ngay từ Def.
        private static Result ForSheet(PlanViewTabUC uc, Result R)
        {
            // Built only from Def, so it needs no script. The sheet number and name are read-only
            // here.
            var d = uc.Def;
            R.Rows.Add(ViewPropRow.Info("Nhận dạng", "number", "Ký hiệu tờ", d.Number, ""));
            R.Rows.Add(ViewPropRow.Info("Nhận dạng", "name", "Tên tờ", d.Name, ""));
            if (d.SiteType.Length > 0)
                R.Rows.Add(ViewPropRow.Info("Nhận dạng", "site", "Loại bản vẽ công trường", d.SiteTypeName, ""));
            AddSheetPhase(uc, R);
            R.Note = "Bấm chọn 1 khung nhìn trên tờ để sửa khung nhìn đó ở cột phải của tờ.";
            return R;
        }

        // ---------------- Phối cảnh 3D (tab Persp3D) ----------------
        // Đồ hoạ (VV), Môi trường, Phạm vi, khoá góc nhìn, vùng cắt.
        // Script đọc và ghi WebView phối cảnh (host); lúc host còn nạp thì đọc từ thiết lập đã lưu của view.
        public static async Task<Result> ForPerspAsync(Persp3DTabUC uc)
        {
            // When a perspective has its own host that is not ready yet, values come from the
            // view's saved settings or the main core, and the editable rows are disabled.
            // Otherwise scripts go to the host, or to the main core when there is no host.
            var R = new Result { Kind = "Phối cảnh 3D", Name = uc.Def.Name, Scope = "persp" };
            // A null host means the perspective is shown on the main 3D view, as the kind row at
            // the end reports.
            var host = LiveViewService.HostOf(uc);
            bool loading = host != null && !host.Ready;
            // With a host, scripts run only once it is ready, and before that the result is null.
            // Without a host, scripts go to the main core, or give null if there is none.
            Func<string, Task<string>> eval = async js =>
            {
                if (host != null) return host.Ready ? await host.EvalAsync(js) : null;
                var core = PlanViewService.Core;
                return core == null ? null : await core.ExecuteScriptAsync(js);
            };
            JsonElement? env = null;
            try
            {
                // While loading, saved Env is preferred. If none is saved, the main core's live
                // environment is read instead, because the host cannot answer yet.
                if (loading && !string.IsNullOrWhiteSpace(uc.Def.Env))
                    env = EnvFromSaved(uc.Def.Env);
                else
                {
                    var j3 = loading
                        ? await (PlanViewService.Core?.ExecuteScriptAsync(EnvInfoJs) ?? Task.FromResult<string>(null))
                        : await eval(EnvInfoJs);
                    var j = Js(j3);
                    if (j != null) { using var d = JsonDocument.Parse(j); env = d.RootElement.Clone(); }
                }
            }
            catch (Exception) { }
            // Visibility/Graphics: ẩn hiện theo loại cấu kiện IFC và nhóm thiết bị GalvoFen.
            R.Rows.Add(Cm(ViewPropRow.Button("Đồ hoạ", "vg", "Visibility/Graphics", "Sửa...",
                "Ẩn hiện theo loại cấu kiện IFC, nhóm thiết bị GalvoFen của riêng phối cảnh này (VV)."),
                (r, v) => { PerspectiveService.OpenVg(uc.Def); return Task.CompletedTask; }));
            // Rows from this index onward (environment, scope, lock and crop) are the ones
            // disabled while loading. The Visibility/Graphics button and the identity rows stay
            // usable.
            int k0 = R.Rows.Count;
            AddEnvRows(R.Rows, "Môi trường", env, async js => { await eval(js); }, () =>
            {
                // The returned task is not awaited, so the toggle runs without blocking, and its
                // result and errors are ignored.
                eval("window.bim4d && window.bim4d.env && window.bim4d.env.togglePanel(true)");
            });
            // Phạm vi (hộp cắt, mặt cắt) như tab 3D.
            JsonElement? sec = null;
            try
            {
                // While loading, the saved Section JSON is used, and a blank value leaves sec
                // null.
                if (loading) sec = SecFromSaved(uc.Def.Section);
                else
                {
                    var j = Js(await eval(SecInfoJs));
                    if (j != null) { using var d = JsonDocument.Parse(j); sec = d.RootElement.Clone(); }
                }
            }
            catch (Exception) { }
            // Section commits go through eval, so while the host is not ready they return null
            // without effect, and those rows are disabled anyway.
            AddSectionRows(R.Rows, "Phạm vi", sec, async js => { await eval(js); });
            // Khoá góc nhìn (Lock View) và vùng cắt (Crop View).
            AddLockCropRows(R.Rows, "Phạm vi", uc);
            // Lúc phối cảnh đang nạp: khoá các hàng từ Môi trường trở đi.
            if (loading)
            {
                // Rows already disabled stay disabled. The loop only adds the loading lock.
                for (int i = k0; i < R.Rows.Count; i++) R.Rows[i].Disabled = true;
                R.Note = "Phối cảnh đang mở. Mở xong là sửa được các dòng bên dưới.";
            }
            // Nhận dạng như tab 3D.
            R.Rows.Add(ViewPropRow.Info("Nhận dạng", "name", "Tên phối cảnh", uc.Def.Name, ""));
            // The kind text tells whether the perspective has its own host or uses the main 3D
            // view.
            R.Rows.Add(ViewPropRow.Info("Nhận dạng", "kind", "Loại",
                host != null ? "Phối cảnh 3D (khung xem riêng)" : "Phối cảnh 3D (xem trên khung 3D View)", ""));
            return R;
        }
        // Khoá góc nhìn và vùng cắt của phối cảnh.
        private static void AddLockCropRows(List<ViewPropRow> rows, string g, Persp3DTabUC uc)
        {
            // All rows act on the same view definition. The aspect ratio is read once from the tab
            // and passed to every crop change.
            var def = uc.Def;
            rows.Add(Cm(ViewPropRow.Bool(g, "lockView", "Khoá góc nhìn (Lock View)", def.Locked,
                "Khoá góc nhìn. Bật: lưu góc nhìn đang có rồi khoá, không xoay, kéo, lại gần được, khung nhìn trên tờ đứng yên; lăn chuột vẫn phóng to, thu nhỏ khung xem như tờ bản vẽ. Tắt: mở khoá."),
                async (r, v) =>
                {
                    // Checking saves the current orientation and locks. Any other value, including
                    // null, unlocks.
                    if (v is bool bb && bb) await PerspectiveService.SaveOrientationAndLockAsync(def);
                    else await PerspectiveService.UnlockAsync(def);
                }));
            var rs = Cm(ViewPropRow.Button(g, "lockRestore", "Góc nhìn đã lưu", "Về và khoá",
                "Restore Orientation and Lock View: về góc nhìn đã lưu lúc khoá rồi khoá lại."),
                async (r, v) => await PerspectiveService.RestoreOrientationAndLockAsync(def));
            // Restore is offered only while the view is unlocked and a saved lock camera exists.
            rs.Disabled = def.Locked || string.IsNullOrWhiteSpace(def.LockCamera);
            rows.Add(rs);
            // Lấy cỡ khung nhìn trên tờ để hiện ngay ở dòng Cỡ trên giấy.
            bool has = PerspectiveService.CropInfo(def, out bool on, out bool show, out double pw, out double ph);
            // Tỉ lệ khung xem của tab, truyền cho SetCropFlags.
            double aspect = uc.ViewAspect;
            // When no crop information exists yet, the show flag is passed as true. Otherwise null
            // is passed, so only the crop flag changes.
            rows.Add(Cm(ViewPropRow.Bool(g, "cropView", "Cắt theo vùng (Crop View)", has && on,
                "Vùng cắt: chỉ vẽ, chỉ nạp phần trong vùng cắt (mô hình lớn nhẹ hơn), ở tab phối cảnh và khung nhìn trên tờ như nhau. Tắt: thấy cả khung hình gốc."),
                (r, v) => { PerspectiveService.SetCropFlags(def, (v is bool bb && bb), !has ? (bool?)true : null, aspect); return Task.CompletedTask; }));
            var rsh = Cm(ViewPropRow.Bool(g, "cropShow", "Hiện vùng cắt (Crop Region Visible)", has && show,
                "Hiện khung vùng cắt ở tab phối cảnh để kéo cạnh, góc thu, nới (không in ra)."),
                (r, v) => { PerspectiveService.SetCropFlags(def, null, v is bool bb && bb, aspect); return Task.CompletedTask; });
            // Toggling visibility needs existing crop information, so the row is disabled without
            // it.
            rsh.Disabled = !has;
            rows.Add(rsh);
            // The size is rounded to whole millimetres, so 180.4 by 120.6 shows as "180 x 121 mm".
            if (has)
                rows.Add(ViewPropRow.Info(g, "cropSize", "Cỡ trên giấy",
                    pw.ToString("0", Vn) + " x " + ph.ToString("0", Vn) + " mm",
                    "Cỡ khung nhìn của phối cảnh khi đặt lên tờ bản vẽ (rộng x cao). Đổi ở tờ: kéo ô vuông ở góc khung nhìn hoặc gõ Rộng, Cao."));
        }

        // ---------------- Phần chung ----------------
        private static ViewPropRow Cm(ViewPropRow r, Func<ViewPropRow, object, Task> f) { r.Commit = f; return r; }
    }
}
