using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Building;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    // ───────────────────── đặt theo lưới: rải dọc các giao điểm trục ∩ trục ──────────────────────

    /// <summary>Lập một phác tứ giác cho mỗi ô giữa hai trục liền nhau của mỗi phương, trên tầng đã chọn.
    /// Trả về các cấu kiện cần thêm (chưa ghi vào dự án), hoặc null kèm lỗi; <paramref name="skipped"/> đếm
    /// số ô bỏ qua vì đã có cấu kiện cùng loại cùng tầng.</summary>
    public static List<BimElement> PlanCells(GridPlaceReq r, out int skipped, out string? err)
    {
        skipped = 0;
        var f = CheckFam(r.Fam, r.Type, out err);
        if (f == null) return null;
        var word = f.Template?.Word ?? "cấu kiện";
        if (f.Template?.Placement != "sketch")
        {
            err = "Thư viện " + f.Row.Name + " không đặt bằng phác.";
            return null;
        }
        var doc = BuildingService.Instance.Doc;
        if (!doc.Levels.Any(l => l.Id == r.Base))
        {
            err = "Không có tầng này: chọn lại Tầng.";
            return null;
        }
        // Chỉ các trục đã chọn (null = tất cả), bỏ trục suy biến.
        var sel = r.Grids == null ? null : new HashSet<string>(r.Grids, StringComparer.Ordinal);
        // Zero-length grids are removed because they have no direction for the angle test.
        var grids = doc.Grids.Where(g => (sel == null || sel.Contains(g.Id)) && Math.Abs(g.X2 - g.X1) + Math.Abs(g.Y2 - g.Y1) > 1e-9).ToList();
        // Gom các trục song song (lệch dưới 0,5°, không phân biệt chiều).
        var groups = new List<List<BuildingGrid>>();
        foreach (var g in grids)
        {
            double ang = Math.Atan2(g.Y2 - g.Y1, g.X2 - g.X1);
            var grp = groups.FirstOrDefault(L =>
            {
                var h = L[0];
                // Abs of the sine treats opposite drawing directions as parallel. The threshold is
                // sin(0.5°) ≈ 0.00873. Each grid joins the first group whose first member matches,
                // so grouping depends on the order of grids.
                return Math.Abs(Math.Sin(ang - Math.Atan2(h.Y2 - h.Y1, h.X2 - h.X1))) < Math.Sin(0.5 * System.Math.PI / 180.0);
            });
            if (grp != null) grp.Add(g);
            else groups.Add(new List<BuildingGrid> { g });
        }
        // Groups with a single grid form no cells and are dropped. The two largest groups become
        // the two directions; the stable sort keeps first-seen order on ties, and any further
        // groups are ignored.
        groups = groups.Where(L => L.Count >= 2).OrderByDescending(L => L.Count).ToList();
        List<BuildingGrid> Sorted(List<BuildingGrid> L)
        {
            var h = L[0];
            // Dividing the projection by m gives the true signed offset of each grid along the
            // common normal, so the grids are ordered across the group.
            double nx = -(h.Y2 - h.Y1), ny = h.X2 - h.X1, m = Math.Sqrt(nx * nx + ny * ny);   // pháp tuyến của trục đầu nhóm
            // Flipping so that nx > 0 (or nx = 0 and ny > 0) means grids drawn in either direction
            // still sort the same way.
            if (nx < -1e-9 || (Math.Abs(nx) <= 1e-9 && ny < 0)) { nx = -nx; ny = -ny; }        // thứ tự không phụ thuộc chiều vẽ trục
            return L.OrderBy(g => (g.X1 * nx + g.Y1 * ny) / m).ToList();
        }
        if (groups.Count < 2)
        {
            err = "Chọn ít nhất 2 trục của mỗi phương (vd 2 trục số và 2 trục chữ) để có ô lưới.";
            return null;
        }
        var gX = Sorted(groups[0]);
        var gY = Sorted(groups[1]);
        // Tâm các phác cùng loại đã có trên tầng này, để không đặt trùng.
        var doneC = ElementService.Instance.Doc.All
            .Where(e => e.Tpl == f.Row.Tpl && e.IsSketch && e.Base == r.Base).Select(SketchCenter).ToList();
        var added = new List<BimElement>();
        for (int i = 0; i + 1 < gX.Count; i++)
            for (int j = 0; j + 1 < gY.Count; j++)
            {
                // 4 góc của ô.
                var I1 = Cross(gX[i], gY[j], true);
                var I2 = Cross(gX[i + 1], gY[j], true);
                var I3 = Cross(gX[i + 1], gY[j + 1], true);
                var I4 = Cross(gX[i], gY[j + 1], true);
                if (I1 == null || I2 == null || I3 == null || I4 == null) continue;
                var P = new List<(double x, double y)> { I1.Value, I2.Value, I3.Value, I4.Value };
                // Cells under 0.01 m², collinear or folded, are skipped without counting as
                // skipped.
                if (Math.Abs(SignedArea(P)) < 0.01) continue;              // ô suy biến
                // Makes the corners counterclockwise while keeping I1 first, e.g. [I1,I2,I3,I4]
                // becomes [I1,I4,I3,I2]. The anchor below therefore stays at the cell corner on
                // grids i and j.
                if (SignedArea(P) < 0) { var t = P[0]; P.RemoveAt(0); P.Reverse(); P.Insert(0, t); }
                double cx = P.Average(q => q.x), cy = P.Average(q => q.y);
                // Centres are checked against existing sketches and against cells added earlier in
                // this loop, so a cell is never planned twice. Each match within Tol counts once
                // in skipped.
                if (doneC.Concat(added.Select(SketchCenter)).Any(c => Dist(c.Item1, c.Item2, cx, cy) < Tol)) { skipped++; continue; }
                // The first corner becomes the element origin, and the sketch is stored relative
                // to it, rounded to 6 decimals.
                double ox = R6(P[0].x), oy = R6(P[0].y);
                added.Add(new BimElement
                {
                    Id = BimElement.NewId(), Tpl = f.Row.Tpl, Fam = f.FamilyId, Type = r.Type,
                    X = ox, Y = oy, Rot = 0, Base = r.Base, BaseOff = Math.Round(r.BaseOff, 9), Top = "", TopOff = 0,
                    Grid = new List<string> { gX[i].Id, gY[j].Id },
                    Sketch = new List<IReadOnlyList<(double, double)>> { P.Select(q => (R6(q.x - ox), R6(q.y - oy))).ToList() },
                    Inst = new Dictionary<string, object>(StringComparer.Ordinal),
                    EdgeIds = f.Template?.Roof == true ? BimElement.FreshEdgeIds(new[] { P }) : null,
                });
            }
        // If every cell was skipped, an empty list is returned rather than null; AtCells reports
        // that case separately.
        if (added.Count == 0 && skipped == 0)
        {
            err = "Các trục đã chọn không tạo ô nào: cần 2 trục liền nhau của mỗi phương cắt nhau.";
            return null;
        }
        // The cap is applied after planning, so nothing is committed when the count exceeds 20000.
        if (added.Count > 20000) { err = "Quá nhiều " + word + " (" + N(added.Count) + "): chọn bớt trục."; return null; }
        return added;
    }

    /// <summary>Đặt cấu kiện vào các ô lưới trong một bước hoàn tác; ô đã có cấu kiện cùng loại cùng tầng được bỏ qua.</summary>
    public static Result AtCells(GridPlaceReq r)
    {
        EnsureHooked();
        var plan = PlanCells(r, out int skipped, out var err);
        if (plan == null) return Result.Fail(err ?? "Không đặt được.");
        var word = WordOf(r.Fam);
        // Reached only when every cell already held a matching element.
        if (plan.Count == 0) return Result.None("Mọi ô của các trục đã chọn đều đã có " + word + " cùng tầng, không đặt thêm.");
        var oldD = ElementService.Instance.Doc;
        // The plan is applied to a clone and committed once, so the whole grid placement is a
        // single undo step.
        var nd = oldD.Clone();
        foreach (var e in plan) nd.Set(e);
        var cErr = CommitStep(oldD, nd, "Đặt " + N(plan.Count) + " " + word + " theo ô lưới");
        if (cErr != null) return Result.Fail(cErr);
        return new Result { Done = true, Ids = plan.Select(e => e.Id).ToList(), Skipped = skipped,
            Report = "Đã đặt " + N(plan.Count) + " " + word + " theo ô lưới"
                + (skipped > 0 ? ", bỏ qua " + N(skipped) + " ô đã có " + word : "") + ". Ctrl+Z để hoàn tác." };
    }

    // ───────────────────────────────────── đục lỗ một phác ──────────────────────────────────────

    /// <summary>Thêm một lỗ (toạ độ thế giới, độ vồng tuỳ chọn) vào cấu kiện đặt bằng phác.</summary>
    public static Result AddHole(string id, IReadOnlyList<(double x, double y)> pts, IReadOnlyList<double> bulges = null)
        => AddHoles(id, new[] { (pts, bulges) });

    /// <summary>Thêm nhiều lỗ vào cấu kiện đặt bằng phác trong một bước hoàn tác; các lỗ được đổi sang toạ độ
    /// riêng của cấu kiện và kiểm tra cùng biên dạng trước khi ghi.</summary>
    public static Result AddHoles(string id, IReadOnlyList<(IReadOnlyList<(double x, double y)> pts, IReadOnlyList<double> bulges)> holes)
    {
        EnsureHooked();
        var s = ElementService.Instance;
        var e = s.Doc.Get(id);
        if (e == null) return Result.Fail("Sàn không còn trong dự án.");
        var word = WordOf(e.Fam);
        if (!e.IsSketch) return Result.Fail("Chỉ cấu kiện đặt bằng phác (sàn) mới thêm lỗ được.");
        if (holes == null || holes.Count == 0) return Result.Fail("Lỗ cần ít nhất 3 đỉnh.");
        var loops = e.Sketch.ToList();
        // Bulges are kept in a list parallel to loops, so index k in both always refers to the
        // same loop.
        var lb = Enumerable.Range(0, e.Sketch.Count).Select<int, IReadOnlyList<double>>(k => e.BulgesOf(k)).ToList();
        int n0 = loops.Count;
        double addA = 0;
        // Quay ngược góc cấu kiện để đổi toạ độ thế giới sang toạ độ riêng.
        double rr = -e.Rot * Math.PI / 180.0, cc = Math.Cos(rr), sn = Math.Sin(rr);
        foreach (var (pts, bg) in holes)
        {
            if (pts == null || pts.Count < 3) return Result.Fail("Lỗ cần ít nhất 3 đỉnh.");
            if (pts.Any(p => !double.IsFinite(p.x) || !double.IsFinite(p.y))) return Result.Fail("Đỉnh của lỗ không hợp lệ.");
            var B = FitBulges(new[] { pts }, bg == null ? null : new[] { bg })[0];
            // The area test runs on world points with the fitted bulges, before any rotation or
            // rounding.
            if (Math.Abs(SignedAreaB(pts, B)) < 0.01)
                return Result.Fail("Lỗ quá nhỏ hoặc các đỉnh thẳng hàng (diện tích dưới 0,01 m²).");
            var h = pts.Select(q => { double lx = q.x - e.X, ly = q.y - e.Y;
                                      return (R6(lx * cc - ly * sn), R6(lx * sn + ly * cc)); }).ToList();
            // Holes are stored counterclockwise like the outer loop; reversing moves the bulges
            // with their edges.
            if (SignedAreaB(h, B) < 0) (h, B) = ReverseLoop(h, B);
            loops.Add(h); lb.Add(B);
            addA += Math.Abs(SignedAreaB(h, B));
        }
        // All loops, old and new, are validated together before anything is written.
        var err = CheckSketchB(loops, lb, word);
        if (err != null) return Result.Fail(err);
        var oldD = s.Doc;
        var nd = oldD.Clone();
        nd.Set(e with { Sketch = loops, SketchB = BimElement.PackBulges(lb),
            EdgeIds = EdgeIdsAdded(e, loops.Skip(n0).Select(L => L.Count)) });
        err = CommitStep(oldD, nd, holes.Count == 1 ? "Thêm lỗ " + word : "Thêm " + N(holes.Count) + " lỗ " + word);
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = new List<string> { id },
            Report = (holes.Count == 1 ? "Đã thêm lỗ " + (loops.Count - 1) : "Đã thêm " + N(holes.Count) + " lỗ")
                + " cho " + word + " (" + addA.ToString("0.###", Vn) + " m²). Ctrl+Z để hoàn tác." };
    }

    // ─────────────────────────────────── sửa biên dạng của một phác ──────────────────────────────

    /// <summary>Vẽ lại biên dạng ngoài của cấu kiện đặt bằng phác, đặt lại điểm neo theo trục. Khi
    /// <paramref name="holes"/> là null thì giữ các lỗ cũ, ngược lại thay bằng các lỗ mới; mã cạnh gửi kèm
    /// được giữ cho mái.</summary>
    public static Result ReplaceOuter(string id, double x, double y, IReadOnlyList<string> grid,
        IReadOnlyList<(double x, double y)> pts, IReadOnlyList<double> bulges = null,
        IReadOnlyList<(IReadOnlyList<(double x, double y)> pts, IReadOnlyList<double> bulges)> holes = null,
        IReadOnlyList<IReadOnlyList<int?>> edgeIds = null)
    {
        EnsureHooked();
        var s = ElementService.Instance;
        var e = s.Doc.Get(id);
        if (e == null) return Result.Fail("Sàn không còn trong dự án.");
        var word = WordOf(e.Fam);
        if (!e.IsSketch) return Result.Fail("Chỉ cấu kiện đặt bằng phác (sàn) mới vẽ lại biên dạng được.");
        if (pts == null || pts.Count < 3) return Result.Fail("Biên dạng " + word + " cần ít nhất 3 đỉnh.");
        if (!double.IsFinite(x) || !double.IsFinite(y) || pts.Any(q => !double.IsFinite(q.x) || !double.IsFinite(q.y)))
            return Result.Fail("Đỉnh của biên dạng không hợp lệ.");
        var a = SnapEnd(BuildingService.Instance.Doc, grid, x, y);
        // Góc cũ (đổi lỗ cũ ra toạ độ thế giới) và góc mới (chỉ giữ góc khi mẫu có vai trò trục).
        double ar = e.Rot * Math.PI / 180.0, ac = Math.Cos(ar), asn = Math.Sin(ar);
        // Rotation is kept only when the template has grid roles. Otherwise it is reset to 0 and
        // the local axes follow world axes.
        double rot = EvnovikTemplates.Get(e.Tpl)?.GridRoles.Count > 0 ? e.Rot : 0.0;
        double rn = rot * Math.PI / 180.0, cn = Math.Cos(rn), sn = Math.Sin(rn);
        // Toạ độ thế giới → toạ độ riêng của cấu kiện (gốc tại điểm neo mới, quay theo góc mới).
        (double, double) ToLocal(double wx, double wy)
        {
            double lx = wx - a.Item1, ly = wy - a.Item2;
            // This is the inverse rotation about the new anchor, the same form as the conversion
            // in AddHoles.
            return (R6(lx * cn + ly * sn), R6(-lx * sn + ly * cn));
        }
        // Mã cạnh gửi kèm cho vòng k, chỉ dùng khi khớp số cạnh.
        IReadOnlyList<int?> IdsFor(int k, int count)
        {
            var ids = edgeIds?.ElementAtOrDefault(k);
            return ids != null && ids.Count == count ? ids : null;
        }
        var loop = pts.Select(q => ToLocal(q.x, q.y)).ToList();
        var lb = FitBulges(new[] { pts }, bulges == null ? null : new[] { bulges })[0];
        var loopIds = new List<IReadOnlyList<int?>> { IdsFor(0, loop.Count) };
        if (SignedAreaB(loop, lb) < 0)
        {
            (loop, lb) = ReverseLoop(loop, lb);
            // Edge ids are reversed along with the loop so each id stays on the edge it was sent
            // for.
            if (loopIds[0] != null) loopIds[0] = EdgesReversed(loopIds[0]);
        }
        var loops = new List<IReadOnlyList<(double x, double y)>> { loop };
        var LB = new List<IReadOnlyList<double>> { lb };
        var oldIds = EdgeIdsOf(e);
        int n0;
        if (holes == null)                                                                  // giữ các lỗ cũ
        {
            for (int i = 1; i < e.Sketch.Count; i++)
            {
                // Old holes go from local to world using the old anchor and old rotation, then
                // into the new frame, so they stay in place in the world when the anchor or
                // rotation changes.
                loops.Add(e.Sketch[i].Select(q => ToLocal(e.X + q.Item1 * ac - q.Item2 * asn, e.Y + q.Item1 * asn + q.Item2 * ac)).ToList());
                LB.Add(e.BulgesOf(i));
                // The stored ids are widened to int? to match the ids sent in; without stored ids
                // the entry is null.
                loopIds.Add(oldIds != null ? oldIds[i].Select(v => (int?)v).ToList() : null);
            }
            // n0 counts the kept holes for the report and for the hint on failure.
            n0 = loops.Count - 1;
        }
        else
        {
            foreach (var (hpts, hbg) in holes)
            {
                if (hpts == null || hpts.Count < 3) return Result.Fail("Lỗ cần ít nhất 3 đỉnh.");
                if (hpts.Any(p => !double.IsFinite(p.x) || !double.IsFinite(p.y))) return Result.Fail("Đỉnh của lỗ không hợp lệ.");
                var hB = FitBulges(new[] { hpts }, hbg == null ? null : new[] { hbg })[0];
                var hl = hpts.Select(q => ToLocal(q.x, q.y)).ToList();
                // Index k matches the loop index, with 0 for the outer loop, so the ids sent for
                // hole h sit at position h.
                var hIds = IdsFor(loops.Count, hl.Count);
                if (SignedAreaB(hl, hB) < 0) { (hl, hB) = ReverseLoop(hl, hB); if (hIds != null) hIds = EdgesReversed(hIds); }
                loops.Add(hl); LB.Add(hB); loopIds.Add(hIds);
            }
            n0 = holes.Count;
        }
        var err = CheckSketchB(loops, LB, word);
        // The hint is added only when old holes were kept and the error is about a hole.
        if (err != null) return Result.Fail(err + (holes == null && n0 > 0 && err.StartsWith("Lỗ ", StringComparison.Ordinal) ? " Vẽ biên dạng bao các lỗ hoặc xoá lỗ trước." : ""));
        var oldD = s.Doc;
        var nd = oldD.Clone();
        // The anchor is rounded exactly as X and Y are stored, so roof data is rebased onto the
        // same origin.
        var (rkE, rkI) = RoofKeep(e, R6(a.Item1), R6(a.Item2), rot, loops, loopIds);
        nd.Set(e with { X = R6(a.Item1), Y = R6(a.Item2), Rot = rot, Grid = a.Item3 == null ? null : new List<string>(a.Item3), Sketch = loops,
            SketchB = BimElement.PackBulges(LB), Slope = e.SlopeRebased(R6(a.Item1), R6(a.Item2), rot), Shape = e.ShapeRebased(R6(a.Item1), R6(a.Item2), rot), RoofE = rkE, EdgeIds = rkI, GridO = e.GridORebased(R6(a.Item1), R6(a.Item2), rot) });
        err = CommitStep(oldD, nd, "Sửa biên dạng " + word);
        if (err != null) return Result.Fail(err);
        if (holes == null)
            return new Result { Done = true, Ids = new List<string> { id },
                Report = "Đã vẽ lại biên dạng " + word + " (" + loop.Count + " đỉnh, " + Math.Abs(SignedAreaB(loop, lb)).ToString("0.###", Vn) + " m²"
                    + (n0 > 0 ? ", giữ " + n0 + " lỗ" : "") + "). Ctrl+Z để hoàn tác." };
        // Net area is the outer area minus the sum of the hole areas.
        double aft = Math.Abs(SignedAreaB(loop, lb)) - Enumerable.Range(1, loops.Count - 1).Sum(l => Math.Abs(SignedAreaB(loops[l], LB[l])));
        return new Result { Done = true, Ids = new List<string> { id },
            Report = "Đã sửa biên dạng " + word + " (" + loop.Count + " đỉnh" + (n0 > 0 ? ", " + n0 + " lỗ" : "")
                + ", " + aft.ToString("0.###", Vn) + " m²). Ctrl+Z để hoàn tác." };
    }
}
