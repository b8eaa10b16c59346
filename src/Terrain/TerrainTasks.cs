using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using GalvoFen.Services;
using GalvoFen.Anim4D;
using GalvoFen.Models;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Liên kết mũi thi công: tham chiếu mũi = "defId|taskId|kind". Số ngày bám mũi thi công —
    /// không nhập tay, không lệch và tự đổi khi đổi kế hoạch.
    /// </summary>
    public static class TerrainTasks
    {
        /// <summary>Dựng tham chiếu = "defId|taskId|span".</summary>
        public static string MakeRef(string defId, string taskId) => defId + "|" + taskId + "|span";

        /// <summary>Dựng tham chiếu = "defId|taskId|kind" — kind là nửa tham chiếu "span | start | after | finish".</summary>
        public static string MakeRef(string defId, string taskId, string kind) =>
            defId + "|" + taskId + "|" + (string.IsNullOrEmpty(kind) ? "span" : kind);

        /// <summary>Nửa tham chiếu "span | start | after | finish" của tham chiếu; tham chiếu cũ (2 khúc) = "span" — quay ra đúng hành vi cũ.</summary>
        public static string KindOf(string taskRef)
        {
            if (string.IsNullOrWhiteSpace(taskRef)) return "span";
            var parts = taskRef.Split('|');
            // Anything other than start, after or finish, including old two-part references and
            // unknown kinds, reads as "span".
            if (parts.Length >= 3 && parts[2] is "start" or "after" or "finish") return parts[2];
            return "span";
        }

        /// <summary>Khoảng ngày tham chiếu bám trên mũi — start="start": mép đầu thu về 1 ngày; after="after": ngày kế sau khi mũi kết thúc; finish="finish": mép cuối thu về 1 ngày; span: cả khoảng T1–T2.</summary>
        public static (double start, double finish) DatesOf(string taskRef, DateTime start, DateTime finish)
        {
            var s = start.Date.ToOADate();
            // The finish is clamped so it is never before the start. "after" is the day following
            // the clamped finish.
            var f = Math.Max(s, finish.Date.ToOADate());
            return KindOf(taskRef) switch { "start" => (s, s), "finish" => (f, f), "after" => (f + 1, f + 1), _ => (s, f) };
        }

        /// <summary>Nhãn mũi để hiển thị: có gì đánh dấu theo mốc thì thêm vào tên, không thì chỉ tên mũi.</summary>
        public static string LabelOf(string taskRef, SiteTaskRow t)
        {
            var n = Label(t);
            return KindOf(taskRef) switch { "start" => n + " (bắt đầu)", "after" => n + " (sau kết thúc)", "finish" => n + " (kết thúc)", _ => n };
        }

        /// <summary>defId trích từ tham chiếu; null nếu không có.</summary>
        public static string? DefOf(string? taskRef)
        {
            if (string.IsNullOrWhiteSpace(taskRef)) return null;
            var parts = taskRef.Split('|');
            return parts.Length >= 2 ? parts[0] : null;
        }

        /// <summary>Nhãn hiển thị của mũi: có WBS thì "WBS Tên", không thì chỉ "Tên".</summary>
        public static string Label(SiteTaskRow t)
        {
            return string.IsNullOrWhiteSpace(t.Wbs) ? t.Name : $"{t.Wbs} {t.Name}";
        }

        /// <summary>Mũi theo tham chiếu: nạp kế hoạch của def rồi khớp id. Không thấy → null. cache tùy chọn (defId→ds mũi), các vòng dùng chung nên không tải lại.</summary>
        public static SiteTaskRow? Find(string? taskRef, Dictionary<string, List<SiteTaskRow>>? cache = null)
        {
            if (string.IsNullOrWhiteSpace(taskRef)) return null;
            var parts = taskRef.Split('|');
            if (parts.Length < 2) return null;
            List<SiteTaskRow>? list = null;
            // Each def's plan is loaded at most once per shared cache. A load result is stored
            // even when no id matches, so later lookups in the same pass reuse it.
            if (cache != null && cache.TryGetValue(parts[0], out var cached)) list = cached;
            if (list == null)
            {
                list = SiteTasks.Load(parts[0]);
                if (cache != null) cache[parts[0]] = list;
            }
            return list.FirstOrDefault(x => x.Id == parts[1]);
        }

        /// <summary>Khoảng thi công từ mốc ngày (OADate, có thể rỗng) — dùng làm nhãn/cảnh báo trong editor. Tối thiểu 1 ngày.</summary>
        public static string Span(double? start, double? finish)
        {
            if (!(start is double s) || !double.IsFinite(s)) return "";
            var s0 = DateTime.FromOADate(s).Date;
            var f0 = finish is double f && double.IsFinite(f) && f >= s ? DateTime.FromOADate(f).Date : s0;
            // The +1 makes the count inclusive, so 01/03 to 03/03 gives 3 days. A finish before
            // the start, or a missing finish, collapses to one day.
            var days = (int)Math.Round((f0 - s0).TotalDays) + 1;
            return s0 == f0
                ? s0.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " (1 ngày)"
                : s0.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " tới " + f0.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + $" ({days} ngày)";
        }

        /// <summary>Chuẩn hoá tên/ngày khi gán liên kết — cả 3: tham chiếu, tên, span. Trở lại null khi bỏ liên kết.</summary>
        public static void NormalizeLink(string? r, string? n,
            double? s, double? f, out string? tr, out string? tn, out double? ts, out double? tf)
        {
            // A reference with fewer than two parts cannot be resolved by Find, so it is cleared
            // the same way as an empty one.
            if (string.IsNullOrWhiteSpace(r) || r.Split('|').Length < 2)
            { tr = null; tn = null; ts = null; tf = null; }
            else
            {
                tr = r;
                tn = string.IsNullOrWhiteSpace(n) ? null : n;
                ts = s is double a && double.IsFinite(a) ? a : null;
                // The finish is never earlier than the start. Without a valid start the finish is
                // dropped as well, even if one was given.
                tf = ts.HasValue && f is double b && double.IsFinite(b) ? Math.Max(b, ts.Value) : ts;
            }
        }

        /// <summary>Có gì cần refresh không — để khỏi đụng file, không mở Gantt, không quét sheet khi field rỗng.</summary>
        public static bool HasLinks(TerrainDoc doc)
            => doc != null && (
                doc.Pits.Any(p => p.TaskRef != null || p.FillTaskRef != null
                        || p.Shoring?.Levels.Any(l => l.HasLinks) == true
                        || p.Dig?.HasLinks == true || p.SheetTaskRef != null || p.SheetOutRef != null
                        || p.KpTaskRef != null || p.KpOutRef != null
                        || p.PartLinks?.Count > 0)
                || doc.Areas.Any(a => a.TaskRef != null)
                || doc.Walls.Any(w => w.SheetTaskRef != null || w.SheetOutRef != null || w.PartLinks?.Count > 0));

        /// <summary>Đồng bộ tên + khoảng thi công từ mũi liên kết — mũi có ở def tham chiếu, thiếu → giữ nguyên.</summary>
        public static bool Refresh(TerrainDoc doc)
        {
            // Returning early avoids any plan load when nothing in the document is linked.
            if (!HasLinks(doc)) return false;
            // One cache serves the whole pass, so every link to the same def reuses a single plan
            // load.
            var cache = new Dictionary<string, List<SiteTaskRow>>();
            bool changed = false;
            void Sync(string? r, ref string? name, ref double? s, ref double? f)
            {
                var t = Find(r, cache);
                // When the task is missing, the stored name and dates stay as they were rather
                // than being cleared.
                if (t == null) return;
                var (ds, df) = DatesOf(r, t.Start, t.Finish);
                var n = LabelOf(r, t);
                // The "changed" flag only turns true on a real difference, so the caller can avoid
                // marking the document dirty.
                if (s == ds && f == df && name == n) return; // mũi cùng mốc → nguyên, khỏi ghi/dirty
                s = ds; f = df; name = n; changed = true;
            }
            foreach (var p in doc.Pits)
            {
                if (p.TaskRef != null) { var name = p.TaskName; double? s = p.TaskStart, f = p.TaskFinish; Sync(p.TaskRef, ref name, ref s, ref f); p.TaskName = name; p.TaskStart = s; p.TaskFinish = f; }
                if (p.FillTaskRef != null) { var name = p.FillTaskName; double? s = p.FillStart, f = p.FillFinish; Sync(p.FillTaskRef, ref name, ref s, ref f); p.FillTaskName = name; p.FillStart = s; p.FillFinish = f; }
                foreach (var st in p.Dig?.Stages ?? new()) // đào tầng: mũi đào/đắp từng tầng đồng bộ ngày
                {
                    if (st.TaskRef != null) { var name = st.TaskName; double? s = st.TaskStart, f = st.TaskFinish; Sync(st.TaskRef, ref name, ref s, ref f); st.TaskName = name; st.TaskStart = s; st.TaskFinish = f; }
                    if (st.FillTaskRef != null) { var name = st.FillTaskName; double? s = st.FillStart, f = st.FillFinish; Sync(st.FillTaskRef, ref name, ref s, ref f); st.FillTaskName = name; st.FillStart = s; st.FillFinish = f; }
                }
                foreach (var lv in p.Shoring?.Levels ?? new()) // chống: mũi lắp/tháo từng tầng đồng bộ ngày
                {
                    if (lv.InstallTaskRef != null) { var name = lv.InstallTaskName; double? s = lv.InstallStart, f = lv.InstallFinish; Sync(lv.InstallTaskRef, ref name, ref s, ref f); lv.InstallTaskName = name; lv.InstallStart = s; lv.InstallFinish = f; }
                    if (lv.RemoveTaskRef != null) { var name = lv.RemoveTaskName; double? s = lv.RemoveStart, f = lv.RemoveFinish; Sync(lv.RemoveTaskRef, ref name, ref s, ref f); lv.RemoveTaskName = name; lv.RemoveStart = s; lv.RemoveFinish = f; }
                }
                if (p.SheetTaskRef != null) { var name = p.SheetTaskName; double? s = p.SheetStart, f = p.SheetFinish; Sync(p.SheetTaskRef, ref name, ref s, ref f); p.SheetTaskName = name; p.SheetStart = s; p.SheetFinish = f; }
                if (p.SheetOutRef != null) { var name = p.SheetOutName; double? s = p.SheetOutStart, f = p.SheetOutFinish; Sync(p.SheetOutRef, ref name, ref s, ref f); p.SheetOutName = name; p.SheetOutStart = s; p.SheetOutFinish = f; }
                if (p.KpTaskRef != null) { var name = p.KpTaskName; double? s = p.KpStart, f = p.KpFinish; Sync(p.KpTaskRef, ref name, ref s, ref f); p.KpTaskName = name; p.KpStart = s; p.KpFinish = f; }
                if (p.KpOutRef != null) { var name = p.KpOutName; double? s = p.KpOutStart, f = p.KpOutFinish; Sync(p.KpOutRef, ref name, ref s, ref f); p.KpOutName = name; p.KpOutStart = s; p.KpOutFinish = f; }
                foreach (var l in p.PartLinks ?? new()) // cấu kiện lẻ: mũi vào/ra từng thanh
                {
                    if (l.InRef != null) { var name = l.InName; double? s = l.InStart, f = l.InFinish; Sync(l.InRef, ref name, ref s, ref f); l.InName = name; l.InStart = s; l.InFinish = f; }
                    if (l.OutRef != null) { var name = l.OutName; double? s = l.OutStart, f = l.OutFinish; Sync(l.OutRef, ref name, ref s, ref f); l.OutName = name; l.OutStart = s; l.OutFinish = f; }
                }
            }
            foreach (var a in doc.Areas)
                if (a.TaskRef != null) { var name = a.TaskName; double? s = a.TaskStart, f = a.TaskFinish; Sync(a.TaskRef, ref name, ref s, ref f); a.TaskName = name; a.TaskStart = s; a.TaskFinish = f; }
            foreach (var w in doc.Walls) // tường: mũi vào/ra đồng bộ ngày hiển thị
            {
                if (w.SheetTaskRef != null) { var name = w.SheetTaskName; double? s = w.SheetStart, f = w.SheetFinish; Sync(w.SheetTaskRef, ref name, ref s, ref f); w.SheetTaskName = name; w.SheetStart = s; w.SheetFinish = f; }
                if (w.SheetOutRef != null) { var name = w.SheetOutName; double? s = w.SheetOutStart, f = w.SheetOutFinish; Sync(w.SheetOutRef, ref name, ref s, ref f); w.SheetOutName = name; w.SheetOutStart = s; w.SheetOutFinish = f; }
                foreach (var l in w.PartLinks ?? new()) // cấu kiện lẻ: mũi vào/ra từng thanh
                {
                    if (l.InRef != null) { var name = l.InName; double? s = l.InStart, f = l.InFinish; Sync(l.InRef, ref name, ref s, ref f); l.InName = name; l.InStart = s; l.InFinish = f; }
                    if (l.OutRef != null) { var name = l.OutName; double? s = l.OutStart, f = l.OutFinish; Sync(l.OutRef, ref name, ref s, ref f); l.OutName = name; l.OutStart = s; l.OutFinish = f; }
                }
            }
            return changed;
        }
    }

    /// <summary>Một khoảng thi công của tầng chống: lắp ở Install, tháo ở Remove.</summary>
    public sealed class TerrainShoreSpan
    {
        public double Z { get; init; }
        public double? InstallStart { get; init; }
        public double? InstallFinish { get; init; }
        public double? RemoveStart { get; init; }
        public double? RemoveFinish { get; init; }
        public bool InstallLinked { get; init; }
        public bool RemoveLinked { get; init; }
        /// <summary>
        /// Counts inclusive days from install start to removal finish, for example 100 to 104 gives
        /// 5. The result is null when either end is missing or removal comes before install.
        /// </summary>
        public double? Days => InstallStart is double a && RemoveFinish is double b && b >= a ? Math.Round(b - a) + 1 : null;
    }

    /// <summary>Khoảng thi công từng tầng chống — theo mũi liên kết, hoặc suy từ tiến độ đào/đắp của hố.</summary>
    public static class TerrainShoreTime
    {
        /// <summary>Ngày dùng tại p (0–1) trong khoảng [s;f] — p từ 0→ ngày đầu, 1→ cuối.</summary>
        public static double DayAt(double s, double f, double p) =>
            Math.Max(s, Math.Ceiling(s - 1 + Math.Clamp(p, 0, 1) * ((Math.Max(f, s) + 1) - s) - 1e-9));

        /// <summary>
        /// Every digit in the section string is joined and read as millimetres, then converted to
        /// metres, so "300" gives 0.3. When there are no digits, or they parse to 0, the height
        /// falls back to 0.4.
        /// </summary>
        public static double SecH(string? sec) => int.TryParse(new string((sec ?? "").Where(char.IsDigit).ToArray()), out var mm) && mm > 0 ? mm / 1000.0 : 0.4;

        /// <summary>Khoảng thi công từng tầng: lắp ở Install, tháo ở Remove. Thuộc mũi → theo liên kết; còn lại theo tiến độ đào/đắp.</summary>
        public static List<TerrainShoreSpan> Spans(TerrainPit p, TerrainPitInfo? info)
        {
            var spans = new List<TerrainShoreSpan>();
            var sh = p.Shoring; if (sh == null) return spans;
            foreach (var l in sh.Levels)
            {
                // Info levels are matched to model levels by elevation within 6 mm, not by index,
                // so the two lists may differ in order or count.
                var li = info?.Shoring?.Levels.FirstOrDefault(x => Math.Abs(x.Z - l.Z) < 0.006);
                var half = SecH(l.Sec) / 2;
                var iz = li?.Install ?? l.Z - half - sh.DigBelow;      // cao trình đào cần đạt trước khi lắp tầng
                var rz = li?.RemoveZ ?? l.Z - half;                   // đắp tới mức này thì tháo
                // A level counts as linked only when it has both a reference and a start date. A
                // reference without dates falls through to the derived dates.
                var installLinked = l.InstallTaskRef != null && l.InstallStart is double;
                var removeLinked = l.RemoveTaskRef != null && l.RemoveStart is double;
                var iStart = installLinked ? l.InstallStart : null;   // ngày không thuộc liên kết → rỗng, tự tính bên dưới
                // A linked task with no finish is treated as a one-day task on its start.
                var iFinish = installLinked ? l.InstallFinish ?? l.InstallStart : null;
                var rStart = removeLinked ? l.RemoveStart : null;
                var rFinish = removeLinked ? l.RemoveFinish ?? l.RemoveStart : null;
                if (!installLinked && p.TaskStart is double ts) // tầng không liên kết → ngày lúc mũi đào của hố chạm cao trình lắp
                {
                    var dayEnd = p.TaskFinish ?? ts;
                    var top = info?.Top ?? iz;
                    var dg = info?.Depth ?? 0;
                    // This is the fraction of the pit depth that must be dug before the install
                    // level is reached. For example, top 10, iz 7 and depth 6 give 0.5, so the
                    // level goes in halfway through the dig task. With no depth, p0 is 1.0 and the
                    // level lands on the dig finish day.
                    var p0 = dg > 1e-6 ? (top - iz) / dg : 1.0;
                    iStart = iFinish = DayAt(ts, dayEnd, p0);
                }
                // Removal is derived only when the fill rises above the bottom and the removal
                // level lies within the filled height. Otherwise the removal dates stay null.
                if (!removeLinked && p.FillStart is double fs && p.FillLevel is double L && L > p.Bottom + 1e-6 && rz <= L + 1e-6)
                {
                    // This is the fraction of the fill height reached at the removal level. For
                    // example, bottom 0, fill level 4 and rz 3 give 0.75 of the fill task.
                    var filled = DayAt(fs, p.FillFinish ?? fs, (rz - p.Bottom) / (L - p.Bottom)); // lúc đắp chạm mức tháo
                    rStart = rFinish = filled;
                }
                spans.Add(new TerrainShoreSpan { Z = l.Z, InstallStart = iStart, InstallFinish = iFinish ?? iStart, RemoveStart = rStart, RemoveFinish = rFinish ?? rStart, InstallLinked = installLinked, RemoveLinked = removeLinked });
            }
            return spans;
        }
    }

    /// <summary>Task Gantt đang liên kết vào đối tượng — dữ liệu sống từ Gantt.</summary>
    public sealed record TerrainLinkedTask(string Ref, string Label, DateTime Start, DateTime Finish);

    /// <summary>Task Gantt đang liên kết vào đối tượng — tra từ các id dạng "&lt;model&gt;:&lt;localId&gt;".</summary>
    public static class TerrainSlabTasks
    {
        public static List<TerrainLinkedTask> Find(IEnumerable<string>? ids)
        {
            var gids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in ids ?? Enumerable.Empty<string>())
            {
                int i = id?.LastIndexOf(':') ?? -1;
                // The "model" part before the last colon must be non-empty and the part after it
                // an integer. Ids that fail either check are skipped.
                if (i > 0 && int.TryParse(id![(i + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lid))
                    try { gids.Add(PsetsDataService.Instance.EncodeGlobalId(id![..i], lid).ToString(CultureInfo.InvariantCulture)); } catch (Exception) { }
            }
            var res = new List<TerrainLinkedTask>();
            if (gids.Count == 0) return res;
            // Any failure while scanning definitions stops the scan and returns whatever was
            // gathered up to that point.
            try
            {
                foreach (var d in TimeLinerService.Instance.Definitions)
                {
                    // An open, live project is preferred so unsaved edits show. Otherwise the
                    // saved plan is loaded.
                    var p = TimeLiner.TimeLinerVM.TryGetLive(d.Id)?.Project;
                    if (p == null)
                    {
                        var gp = new GanttProject();
                        if (TimeLinerService.Instance.TryLoadProject(d.Id, gp)) p = gp;
                    }
                    if (p == null) continue;
                    foreach (var t in p.Tasks)
                        if (!t.IsSummary && t.LinkedIfcIds?.Any(gids.Contains) == true)
                            res.Add(new TerrainLinkedTask(TerrainTasks.MakeRef(d.Id, t.Id), string.IsNullOrWhiteSpace(t.WbsCode) ? t.Name : $"{t.WbsCode} {t.Name}", t.Start.Date, t.Finish.Date));
                }
            }
            catch (Exception) { }
            // Tasks are sorted by finish date, earliest first.
            return res.OrderBy(t => t.Finish).ToList(); // mũi kết thúc sớm → trên cùng
        }
    }

    /// <summary>Undo thay đổi cấu kiện — ảnh chụp trước lệnh để undo, kèm ảnh sau lệnh để redo.</summary>
    public sealed class TerrainObjUndoCmd : IBim3dUndoCommand
    {
        /// <summary>
        /// Both snapshots are held as given. Undo reapplies the state from before the edit and redo
        /// the state after it.
        /// </summary>
        public TerrainObjUndoCmd(string description, Dictionary<string, string> before, Dictionary<string, string> after)
        { Description = description; Before = before; After = after; }
        public string Description { get; }
        public string Tag => "terrain:obj";
        public Dictionary<string, string> Before { get; }
        public Dictionary<string, string> After { get; }
        public void Undo() => TerrainService.Instance.ApplyObjSnap(Before);
        public void Redo() => TerrainService.Instance.ApplyObjSnap(After);
    }
}
