using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace GalvoFen.Evnovik;

/// <summary>Chỉnh dữ liệu cấu kiện + dựng họ Móng đặt dưới cột. Mọi hàm là 1 bước Ctrl+Z.</summary>
public static partial class ElementEdit
{
    /// <summary>Cấu kiện vẽ theo tuyến (không phải cửa/lỗ mở) có tham số chiều cao (Tầng đỉnh, Dời đỉnh)
    /// thì gắn đỉnh vào mái được.</summary>
    public static bool CanAttachTop(BimElement e) =>
        e != null && e.IsLine && !e.IsHosted &&
        ((EvnovikLibrary.Instance.Get(e.Fam)?.Template ?? EvnovikTemplates.Get(e.Tpl))?.HeightParam ?? "").Length > 0;

    /// <summary>Gắn đỉnh các tường đang chọn vào TẤT CẢ mái đang chọn: tường cao thêm tới mặt gắn.</summary>
    public static Result AttachTop(IReadOnlyCollection<string> wallIds, IReadOnlyCollection<string> roofIds)
    {
        EnsureHooked();
        var svc = ElementService.Instance;
        var before = svc.Doc;
        var roofs = (roofIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
                    .Where(r => IsRoof(before.Get(r))).ToList();
        if (roofs.Count == 0) return Result.Fail("Chọn mái để gắn đỉnh tường vào (mái là cấu kiện của thư viện mẫu Mái).");

        var work = before.Clone();
        var done = new List<string>();
        int skipped = 0, already = 0;
        foreach (var tid in (wallIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
        {
            var t = work.Get(tid);
            // This also catches missing ids, since CanAttachTop returns false for null, so they
            // are counted as skipped too.
            if (!CanAttachTop(t)) { skipped++; continue; }   // không gắn đỉnh được → bỏ qua
            var cur = t!.AttTop ?? Array.Empty<string>();
            // Only roofs not already attached are added. A wall that already has every chosen roof
            // counts as "already" and is not rewritten.
            var add = roofs.Where(r => !cur.Contains(r, StringComparer.Ordinal)).ToList();
            if (add.Count == 0) { already++; continue; }
            // PackAtt merges the old and new roof ids, and the wall's own id is passed to it.
            work.Set(t with { AttTop = BimElement.PackAtt(cur.Concat(add), t.Id) });
            done.Add(tid);
        }
        if (done.Count == 0)
            return already > 0
                ? Result.None((already > 1 ? N(already) + " tường" : "Tường") + " đã gắn vào mái này.")
                : Result.Fail(skipped > 0 ? "Chỉ tường (cấu kiện có Tầng đỉnh, Dời đỉnh) mới gắn đỉnh vào mái được." : "Chọn tường để gắn đỉnh vào mái.");

        var nameKind = WordOfIds(work, done, "tường");
        var nameRoof = WordOfIds(work, roofs, "mái");
        var err = CommitStep(before, work, "Gắn đỉnh " + (done.Count > 1 ? N(done.Count) + " " : "") + nameKind + " vào " + nameRoof);
        if (err != null) return Result.Fail(err);
        return new Result
        {
            Done = true,
            Ids = done,
            Skipped = skipped,
            Report = "Đã gắn đỉnh " + N(done.Count) + " " + nameKind + " vào " + (roofs.Count > 1 ? N(roofs.Count) + " " : "") + nameRoof
                     + ": phần " + nameKind + " dưới " + nameRoof + " lên tới mặt gắn (Properties: Mặt gắn), cao quá thì cắt bớt"
                     + (skipped > 0 ? "; bỏ qua " + N(skipped) + " cấu kiện không phải tường" : "")
                     + ". Ctrl+Z để hoàn tác.",
        };
    }

    /// <summary>Tên 1 loại cấu kiện của các id trong một bước sửa mô hình; <paramref name="def"/> nếu trộn
    /// nhiều loại.</summary>
    private static string WordOfIds(ElementDoc doc, IEnumerable<string> ids, string def)
    {
        var names = ids.Select(doc.Get).Where(e => e != null).Select(e => WordOf(e!.Fam)).Distinct(StringComparer.Ordinal).ToList();
        // The kind word is used only when all ids share it. Ids that are missing are ignored.
        return names.Count == 1 ? names[0] : def;
    }

    /// <summary>Tháo đỉnh khỏi TẤT CẢ mái (roofIds null/rỗng) hoặc khỏi các mái đang chọn.</summary>
    public static Result DetachTop(IReadOnlyCollection<string> wallIds, IReadOnlyCollection<string>? roofIds = null)
    {
        EnsureHooked();
        var before = ElementService.Instance.Doc;
        var work = before.Clone();
        var only = roofIds != null && roofIds.Count > 0 ? new HashSet<string>(roofIds, StringComparer.Ordinal) : null;
        var done = new List<string>();
        foreach (var tid in (wallIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
        {
            var t = work.Get(tid);
            if (t == null || !t.IsAttached) continue;
            IReadOnlyList<string>? next = only == null ? null
                : BimElement.PackAtt(t.AttTop.Where(r => !only.Contains(r)), t.Id);   // null = tháo đỉnh
            // The same count means none of the selected roofs were on this wall, so nothing is
            // written.
            if (next != null && next.Count == t.AttTop.Count) continue;
            // Once a wall is fully detached its face goes back to "", so a later attach starts
            // from the bottom face.
            work.Set(t with { AttTop = next, AttFace = next == null ? "" : t.AttFace });
            done.Add(tid);
        }
        if (done.Count == 0)
            return Result.None(only == null ? "Tường đang chọn chưa gắn đỉnh vào mái nào."
                                            : "Tường đang chọn chưa gắn vào các mái đang chọn.");
        var name = WordOfIds(work, done, "tường");
        var err = CommitStep(before, work, "Tháo đỉnh " + (done.Count > 1 ? N(done.Count) + " " : "") + name);
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = done,
            Report = "Đã tháo đỉnh " + N(done.Count) + " " + name + (only == null ? " khỏi mọi mái" : " khỏi " + N(only.Count) + " mái") + ": đỉnh theo Tầng đỉnh, Dời đỉnh. Ctrl+Z để hoàn tác." };
    }

    /// <summary>Mặt gắn: "" = mặt dưới cùng của mái, "core" = mặt dưới lõi kết cấu của mái.
    /// Chỉ đổi được khi tường đang gắn mái.</summary>
    public static Result SetAttachFace(IReadOnlyCollection<string> wallIds, string face)
    {
        EnsureHooked();
        // Any value other than "core" is stored as "", the bottom face.
        var face2 = face == "core" ? "core" : "";
        var before = ElementService.Instance.Doc;
        var work = before.Clone();
        var done = new List<string>();
        int skipped = 0;
        foreach (var tid in (wallIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
        {
            var t = work.Get(tid);
            if (t == null) continue;
            if (!t.IsAttached) { skipped++; continue; }
            if (t.AttFace == face2) continue;
            work.Set(t with { AttFace = face2 });
            done.Add(tid);
        }
        if (done.Count == 0)
            return skipped > 0 ? Result.Fail("Tường chưa gắn đỉnh vào mái: bấm Gắn đỉnh trước rồi mới chọn mặt gắn.") : Result.None("");
        var err = CommitStep(before, work, "Đổi Mặt gắn" + (done.Count > 1 ? " (" + N(done.Count) + " tường)" : ""));
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = done,
            Report = "Mặt gắn của " + N(done.Count) + " tường: " + (face2 == "core" ? "mặt dưới lõi kết cấu của mái" : "mặt dưới cùng của mái") + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>Bỏ id các cấu kiện bị xoá khỏi mọi Gắn đỉnh còn lại trong doc; trả số cấu kiện đã sửa
    /// (0 = không đụng doc).</summary>
    internal static int DropAttachTo(ElementDoc work, ICollection<string> gone)
    {
        // An empty list returns 0 without scanning, and the caller can read 0 as "doc not
        // touched".
        if (gone.Count == 0) return 0;
        var set = new HashSet<string>(gone, StringComparer.Ordinal);
        int n = 0;
        // ToList takes a snapshot before work.Set runs, so the loop does not enumerate a
        // collection while it changes.
        foreach (var e in work.All.Where(x => x.IsAttached && x.AttTop.Any(set.Contains)).ToList())
        {
            var next = BimElement.PackAtt(e.AttTop.Where(r => !set.Contains(r)), e.Id);
            work.Set(e with { AttTop = next, AttFace = next == null ? "" : e.AttFace });
            n++;
        }
        return n;
    }

    /// <summary>Đổi id mái theo map cho các cấu kiện gắn đỉnh mái đó.</summary>
    internal static IReadOnlyList<string>? AttRemap(BimElement e, IReadOnlyDictionary<string, string> map) =>
        e.IsAttached ? BimElement.PackAtt(e.AttTop.Select(r => map.TryGetValue(r, out var k) ? k : r), e.Id) : null;

    /// <summary>Phía mở của cửa/lỗ mở (true = phía kia của tường).</summary>
    public static bool HostedFacing(BimElement e) => e.Facing != e.Mirror;

    /// <summary>Tay bản lề của cửa/lỗ mở (true = đầu kia).</summary>
    public static bool HostedHand(BimElement e) => e.Facing;

    /// <summary>Phía mở + tay bản lề → cờ Facing, Mirror lưu trên cấu kiện.</summary>
    public static (bool Facing, bool Mirror) HostedFlags(bool facing, bool hand) => (hand, facing != hand);

    /// <summary>Lệnh Lật của lỗ mở / cửa đi / cửa sổ đang chọn:
    /// <c>"facing"</c> = mở sang phía kia của tường, bản lề không đổi đầu; <c>"hand"</c> = đổi tay bản lề
    /// sang đầu kia, phía mở giữ nguyên; <c>"cycle"</c> = sang hướng mở kế tiếp trong 4 hướng.
    /// Cả tuyển, cấu kiện không theo tường thì bỏ qua.</summary>
    public static Result FlipHosted(IEnumerable<string> ids, string mode)
    {
        EnsureHooked();
        if (mode != "facing" && mode != "hand" && mode != "cycle") return Result.Fail("Lệnh lật không rõ: " + mode + ".");
        var doc = ElementService.Instance.Doc;
        var list = (ids ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
                   .Select(doc.Get).Where(e => e != null && e.IsHosted).Select(e => e!).ToList();
        if (list.Count == 0) return Result.Fail("Chọn cửa đi, cửa sổ hoặc lỗ mở để lật.");
        var work = doc.Clone();
        foreach (var e in list)
        {
            bool facing = HostedFacing(e), hand = HostedHand(e);
            // Worked flags: Facing=false, Mirror=false gives facing=false, hand=false; "facing"
            // makes facing=true, so HostedFlags returns Facing=false, Mirror=true and the hinge
            // end (Facing) stays put.
            if (mode == "facing") facing = !facing;
            else if (mode == "hand") hand = !hand;
            // cycle: phía mở và tay bản lề trùng nhau thì đổi tay, khác nhau thì đổi phía mở — 4 lần đi hết 4 hướng.
            else if (facing == hand) hand = !hand;
            else facing = !facing;
            var (f2, m2) = HostedFlags(facing, hand);
            work.Set(e with { Facing = f2, Mirror = m2 });
        }
        var what = WordOf(list[0].Fam);
        var verb = mode == "facing" ? "Lật hướng" : mode == "hand" ? "Lật tay" : "Lật";
        var err = CommitStep(doc, work, verb + " " + (list.Count > 1 ? N(list.Count) + " " : "") + what);
        if (err != null) return Result.Fail(err);
        var did = mode == "facing" ? "mở sang phía kia của tường, bản lề giữ đầu"
                : mode == "hand" ? "bản lề sang đầu kia, phía mở giữ nguyên"
                : "sang hướng mở kế tiếp";
        return new Result { Done = true, Ids = list.Select(e => e.Id).ToList(),
            Report = "Đã " + verb.ToLower(Vn) + " " + N(list.Count) + " " + what + ": " + did + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>Rộng (m) của cửa/lỗ mở theo tham số W (mm) của kiểu; 0 nếu không đọc được.</summary>
    private static double HostedWidth(BimElement d)
    {
        try
        {
            var t = GalvoFen.Types.TypeService.Instance.Get(d.Type);
            if (t?.Values != null && t.Values.TryGetValue("W", out var v) && v != null)
            {
                // The W value can be boxed as a number, a JSON number or text, depending on how
                // the type was loaded. Text is parsed with the invariant culture so a comma
                // decimal separator is not misread. Anything that cannot be read gives NaN and
                // falls through to 0.
                double mm = v switch
                {
                    double dv => dv,
                    float fv => fv,
                    int iv => iv,
                    long lv => lv,
                    decimal mv => (double)mv,
                    JsonElement je when je.ValueKind == JsonValueKind.Number => je.GetDouble(),
                    _ => double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : double.NaN,
                };
                // W is given in mm and the result is in m, so 900 becomes 0.9. Zero, negative or
                // non-finite values return 0, which means the width is unknown.
                if (double.IsFinite(mm) && mm > 0) return mm / 1000;
            }
        }
        catch { }
        return 0;
    }

    private static BimElement? WithEnd(BimElement e, bool isA, double x, double y, IReadOnlyList<string>? grid, out string? err)
    {
        err = null;
        var nm = WordOf(e.Fam);
        double sx = isA ? x : e.X, sy = isA ? y : e.Y;
        // X2 and Y2 are read without a check. Callers pass only IsLine elements, which have a
        // second point.
        double hx = isA ? (double)e.X2! : x, hy = isA ? (double)e.Y2! : y;
        double len = Dist(sx, sy, hx, hy);
        // This check and CheckArc run before any write, so a rejected end leaves the doc
        // unchanged. The message assumes MinLength is 50 mm.
        if (len < MinLength) { err = Cap(nm) + " ngắn hơn 50 mm: kéo đầu xa đầu kia hơn."; return null; }
        err = CheckArc(len, e.Bulge, nm);
        if (err != null) return null;
        var gr = grid == null ? null : new List<string>(grid);   // trục bám của phía vừa kéo
        return isA
            ? (e with { X = R6(sx), Y = R6(sy), Rot = Deg(hx - sx, hy - sy), Grid = gr })
            : (e with { X2 = R6(hx), Y2 = R6(hy), Rot = Deg(hx - sx, hy - sy), Grid2 = gr });
    }

    /// <summary>Kéo đầu dầm/tường (end "a"/"b") tới điểm mới. Tường nối góc ở ĐÚNG đầu đó trong
    /// <paramref name="mates"/> nối theo (chung một bước Ctrl+Z). Chỉ giải bài toán nối góc, không tạo tường mới.</summary>
    public static Result MoveLineEnd(string id, string end, double x, double y, IReadOnlyList<EndMate>? mates = null)
    {
        EnsureHooked();
        var doc = ElementService.Instance.Doc;
        var e = doc.Get(id);
        if (e == null) return Result.Fail("Cấu kiện không còn trong dự án.");
        var what = WordOf(e.Fam);
        if (!e.IsLine) return Result.Fail("Chỉ dầm, tường (đặt bằng 2 điểm) mới kéo đầu được.");
        if (end != "a" && end != "b") return Result.Fail("Đầu cần kéo không rõ: " + end + ".");
        if (!double.IsFinite(x) || !double.IsFinite(y)) return Result.Fail("Toạ độ đầu mới không hợp lệ.");
        var isA = end == "a";
        var (ox, oy) = isA ? (e.X, e.Y) : ((double)e.X2!, (double)e.Y2!);
        // A move shorter than 1e-6 m is treated as no change and no undo step is recorded.
        if (Dist(ox, oy, x, y) < 1e-6) return Result.None("");   // không xê dịch
        // Both ends snap to the same point, so the dragged end and all joined ends stay exactly
        // together. The grid the point snapped to is saved for the side that was moved.
        var snapped = SnapEnd(GalvoFen.Building.BuildingService.Instance.Doc, null, x, y);
        var work = doc.Clone();
        var done = new List<(BimElement Old, BimElement New, bool IsA)>();
        var primary = WithEnd(e, isA, snapped.X, snapped.Y, snapped.Grid, out var perr);
        if (primary == null) return Result.Fail(perr!);
        done.Add((e, primary, isA));
        int jointsMoved = 0;
        foreach (var m in mates ?? Array.Empty<EndMate>())
        {
            // This skips null entries, the dragged element itself and duplicate ids, so no element
            // is written twice in one step.
            if (m == null || m.Id == id || done.Any(c => c.Old.Id == m.Id)) continue;
            var t = doc.Get(m.Id);
            if (t == null || !t.IsLine || (m.End != "a" && m.End != "b")) continue;
            var tIsA = m.End == "a";
            var (tx, ty) = tIsA ? (t.X, t.Y) : ((double)t.X2!, (double)t.Y2!);
            // A mate is dragged only if its given end still sits within Tol of the point being
            // moved. A stale mate list therefore cannot pull a wall that is no longer joined
            // there.
            if (Dist(tx, ty, ox, oy) > Tol) continue;   // không còn nối ở đầu này
            var nb = WithEnd(t, tIsA, snapped.X, snapped.Y, snapped.Grid, out var terr);
            // If one joined wall would become too short or break its arc limits, the whole drag
            // fails. This keeps every corner connected and avoids a half-applied step.
            if (nb == null) return Result.Fail("Tường nối góc ở đầu này: " + terr);
            done.Add((t, nb, tIsA));
            jointsMoved++;
        }
        foreach (var c in done) work.Set(c.New);
        // Cửa/lỗ mở của tường vừa kéo: giữ nguyên khoảng cách tới đầu không kéo; còn nằm trên thân mới
        // thì chỉ dời, tràn ra ngoài tường thì huỷ cả bước.
        int doorsKept = 0;
        foreach (var c in done)
        {
            double pl0 = c.Old.PathLength, pl1 = c.New.PathLength;
            // Doors are looked up in the untouched doc by the old host id. The ids stay the same
            // after the edit, so this also catches doors on corner-joined walls that move along.
            foreach (var wd in doc.All.Where(q => q.IsHosted && q.Host == c.Old.Id).ToList())
            {
                // HostT is measured along the host path from end A. When end A moves, the distance
                // to the fixed end B is kept: old length 5.0, new 4.0, HostT 3.0 gives 4.0 - (5.0
                // - 3.0) = 2.0. When end B moves, HostT is already measured from the fixed end.
                double t = c.IsA ? pl1 - (pl0 - wd.HostT) : wd.HostT;
                double halfW = HostedWidth(wd) / 2;
                // The whole opening must stay on the new path: its centre has to lie in [W/2,
                // length - W/2], with 1e-6 slack. When the width is unknown, halfW is 0, so only
                // the centre is checked.
                if (t < halfW - 1e-6 || t > pl1 - halfW + 1e-6)
                {
                    var dn = WordOf(wd.Fam);
                    return Result.Fail(Cap(dn) + " trên " + WordOf(c.Old.Fam) + " sẽ ra ngoài " + WordOf(c.Old.Fam)
                        + " (" + (pl1 * 1000).ToString("N0", Vn) + " mm còn lại): kéo ngắn ít hơn, hoặc dời, xoá " + dn + " trước.");
                }
                var pt = HostPoint(c.New, t);
                // The door takes its position and rotation from the new host line so it stays on
                // the wall. HostT is rounded to 9 places to keep stored values stable.
                work.Set(wd with { HostT = Math.Round(t, 9), X = pt.X, Y = pt.Y, Rot = c.New.Rot });
                doorsKept++;
            }
        }
        string? err = CommitStep(doc, work, "Kéo đầu " + what);
        if (err != null) return Result.Fail(err);
        var len = primary.PathLength;
        return new Result { Done = true, Ids = done.Select(c => c.New.Id).ToList(),
            Report = "Đã kéo đầu " + (isA ? "A" : "B") + " của " + what + ": dài " + (len * 1000).ToString("N0", Vn) + " mm"
                     + (snapped.Grid != null ? ", bám giao trục" : "")
                     + (jointsMoved > 0 ? ", " + N(jointsMoved) + " tường nối góc kéo theo" : "")
                     + (doorsKept > 0 ? ", " + N(doorsKept) + " cửa giữ chỗ" : "") + ". Ctrl+Z để hoàn tác." };
    }

    // ------------------------------------------- Móng (đặt DƯỚI cột) --------

    /// <summary>Móng đơn: đặt 1 điểm, không kéo cao, không vẽ thân lên trên.</summary>
    public static bool IsFootingTpl(EvnovikTemplate? t) =>
        t != null && t.Placement != "line" && t.Placement != "sketch" && t.Placement != "hosted"
        && !t.Stretch && !t.BodyUp;

    /// <summary>Cột: đặt 1 điểm, kéo cao.</summary>
    private static bool IsColumnTpl(EvnovikTemplate? t) =>
        t != null && t.Placement != "line" && t.Placement != "sketch" && t.Placement != "hosted"
        && t.Stretch;

    /// <summary>Cao độ gốc (m) của cấu kiện = cao độ tầng gốc + dời gốc (m); NaN nếu tầng gốc đã xoá.</summary>
    private static double BaseZ(GalvoFen.Building.BuildingDoc b, BimElement e)
    {
        var lv = b.Levels.FirstOrDefault(x => x.Id == e.Base);
        return lv != null ? lv.Elev + e.BaseOff : double.NaN;
    }

    /// <summary>Các cột đang chọn, mỗi vị trí (X,Y) lấy 1 cột — cột có cao độ gốc thấp nhất.</summary>
    public static List<BimElement> ColumnsUnder(ElementDoc doc, IEnumerable<string> ids)
    {
        var b = GalvoFen.Building.BuildingService.Instance.Doc;
        var cols = (ids ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
                   .Select(doc.Get)
                   .Where(e => e != null && IsColumnTpl(EvnovikTemplates.Get(e!.Tpl)))
                   .Select(e => e!).ToList();
        var picked = new List<BimElement>();
        // When columns are stacked on several levels at one (X,Y), only the one with the lowest
        // base is kept, so each spot gets one footing. Columns whose base level was deleted get
        // NaN, and their place in this order is not defined.
        foreach (var c in cols.OrderBy(e => BaseZ(b, e)))
            if (!picked.Any(o => Dist(o.X, o.Y, c.X, c.Y) < Tol)) picked.Add(c);
        return picked;
    }

    /// <summary>Đặt 1 móng DƯỚI mỗi cột đang chọn: mặt trên móng ở chân cột (tầng gốc + dời gốc của cột).</summary>
    public static Result AtColumns(string fam, string? type, IReadOnlyCollection<string> ids)
    {
        EnsureHooked();
        var fm = CheckFam(fam, type, out var ferr);
        if (fm == null) return Result.Fail(ferr!);
        var what = fm.Template?.Word ?? "móng";
        if (!IsFootingTpl(fm.Template))
            return Result.Fail("Chỉ thư viện móng đơn (đặt 1 điểm, 1 tầng) mới đặt dưới cột được.");
        var doc = ElementService.Instance.Doc;
        var cols = ColumnsUnder(doc, ids);
        if (cols.Count == 0) return Result.Fail("Chọn cột trước (trên mặt bằng hoặc 3D View) rồi đặt " + what + " dưới cột.");
        var b = GalvoFen.Building.BuildingService.Instance.Doc;
        // Footings whose base level was deleted (NaN BaseZ) are left out here, so they do not
        // block placing a new footing.
        var existing = doc.All.Where(e => e.Tpl == fm.Row.Tpl && double.IsFinite(BaseZ(b, e))).ToList();
        var work = doc.Clone();
        var done = new List<string>();
        int skipped = 0;
        foreach (var c in cols)
        {
            var defZ = BaseZ(b, c);
            // đã có móng ở dưới cột này (gốc móng ≤ chân cột) ⇒ đừng chồng thêm.
            if (existing.Any(e => Dist(e.X, e.Y, c.X, c.Y) < Tol && BaseZ(b, e) <= defZ + Tol)) { skipped++; continue; }
            // The footing's base is set to the column's base level and offset, so its top sits at
            // the column foot. The top level is left empty.
            var e = NewEl(fm, type, c.X, c.Y, c.Rot, new Segment(c.Base, c.BaseOff, "", 0), c.Grid);
            work.Set(e);
            done.Add(e.Id);
        }
        if (done.Count == 0) return Result.None("Các cột đang chọn đều đã có " + what + " ở dưới chân cột, không đặt thêm.");
        var err = CommitStep(doc, work, "Đặt " + N(done.Count) + " " + what + " dưới cột");
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = done, Skipped = skipped,
            Report = "Đã đặt " + N(done.Count) + " " + what + " dưới cột (mặt trên " + what + " ở chân cột)"
                     + (skipped > 0 ? ", bỏ qua " + N(skipped) + " cột đã có " + what : "") + ". Ctrl+Z để hoàn tác." };
    }
}
