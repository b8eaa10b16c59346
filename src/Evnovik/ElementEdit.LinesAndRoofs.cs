using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoFen.Building;
using GalvoFen.Types;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    #region Bulk actions
    public static Result PlaceLines(LineReq r, IReadOnlyList<SegReq> segs)
    {
        // Hooks must be attached before any edit is committed, so every public editing entry point
        // calls this first; PlanSpans does not, because it only computes.
        EnsureHooked();
        var f = CheckFam(r.Fam, r.Type, out var err); if (f == null) return Result.Fail(err!);
        var word = f.Template?.Word ?? "cấu kiện";
        if (!IsLineFam(f)) return Result.Fail("Thư viện " + f.Row.Name + " không đặt bằng 2 điểm.");
        var b = BuildingService.Instance.Doc;
        if (!b.Levels.Any(l => l.Id == r.Base)) return Result.Fail("Không có tầng này: chọn lại " + RefName(f) + " ở bảng Properties.");
        var top = CheckLineTop(f.Template!, b, r.Base, r.BaseOff, r.Top, r.TopOff, out var tid);
        if (top != null) return Result.Fail(top);
        if (!double.IsFinite(r.ZA) || !double.IsFinite(r.ZB)) return Result.Fail("Cao độ đầu A, đầu B không hợp lệ.");
        var made = new List<BimElement>();
        int skip = 0;
        // A null segment list is treated as empty, so the call ends in the "shorter than 50 mm"
        // failure rather than throwing.
        foreach (var s in segs ?? Array.Empty<SegReq>())
        {
            // One non-finite point fails the whole batch before anything is written; nothing is
            // partly placed.
            if (!double.IsFinite(s.X) || !double.IsFinite(s.Y) || !double.IsFinite(s.X2) || !double.IsFinite(s.Y2)) return Result.Fail("Điểm đặt không hợp lệ.");
            var (ax, ay, ag) = SnapEnd(b, s.Grid, s.X, s.Y);
            var (bx, by, bg) = SnapEnd(b, s.Grid2, s.X2, s.Y2);
            double len = Dist(ax, ay, bx, by);
            // Segments under MinLength are counted and skipped rather than failing; only when
            // every segment is skipped does the call fail below.
            if (len < MinLength) { skip++; continue; }
            var bad = CheckArc(len, s.Bulge, word); if (bad != null) return Result.Fail(bad);
            made.Add(NewLine(f, r.Type, ax, ay, bx, by, r.Base, r.BaseOff, ag, bg, r.YJust, r.ZJust, tid, r.TopOff, s.Bulge, r.ZA, r.ZB, r.UnconnH));
        }
        if (made.Count == 0) return Result.Fail(Cap(word) + " ngắn hơn 50 mm: vẽ dài hơn.");
        // The cap is checked after building, so up to 20000 elements are created in memory before
        // a larger batch is rejected.
        if (made.Count > 20000) return Result.Fail("Quá nhiều " + word + " (" + N(made.Count) + ") trong 1 lần vẽ.");
        var before = ElementService.Instance.Doc;
        // Edits go into a clone and are committed as one step, so the whole batch is a single
        // Ctrl+Z.
        var after = before.Clone();
        foreach (var e in made) after.Set(e);
        int arcs = made.Count(x => x.IsArc);
        err = CommitStep(before, after, made.Count == 1 ? "Đặt " + word : "Đặt " + N(made.Count) + " " + word);
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = made.Select(e => e.Id).ToList(), Skipped = skip,
            Report = "Đã đặt " + N(made.Count) + " " + word + (arcs > 0 ? " (" + N(arcs) + " cong)" : "") + (skip > 0 ? ", bỏ qua " + N(skip) + " đoạn ngắn hơn 50 mm" : "") + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>Tính các nhịp đặt nhưng chưa ghi gì: List() dùng cho xem được thử. err = null khi đặt được (List rỗng nếu mọi nhịp đã có rồi).</summary>
    public static List<BimElement>? PlanSpans(SpanReq r, out int skipped, out string? err)
    {
        skipped = 0;
        var f = CheckFam(r.Fam, r.Type, out err); if (f == null) return null;
        var word = f.Template?.Word ?? "cấu kiện";
        if (!IsLineFam(f)) { err = "Thư viện " + f.Row.Name + " không đặt bằng 2 điểm."; return null; }
        var b = BuildingService.Instance.Doc;
        if (!b.Levels.Any(l => l.Id == r.Base)) { err = "Không có tầng này: chọn lại " + RefName(f) + "."; return null; }
        err = CheckLineTop(f.Template!, b, r.Base, r.BaseOff, r.Top, r.TopOff, out var tid);
        if (err != null) return null;
        // Ordinal set of selected grid ids; a null list means every grid in the building takes
        // part.
        var sel = r.Grids?.ToHashSet(StringComparer.Ordinal);
        var gs = b.Grids.Where(g => sel == null || sel.Contains(g.Id)).ToList();
        // Only line elements of the same template on the same base level count as already filling
        // a span.
        var existing = ElementService.Instance.Doc.All
            .Where(e => e.Tpl == f.Row.Tpl && e.IsLine && e.Base == r.Base).ToList();
        var made = new List<BimElement>();
        foreach (var g in gs)
        {
            double dx = g.X2 - g.X1, dy = g.Y2 - g.Y1, dd = dx * dx + dy * dy;
            // A grid whose ends coincide has no direction, which would make the projection below
            // divide by zero.
            if (dd < 1e-12) continue;
            var hits = new List<(double T, double X, double Y, string Gid)>();
            foreach (var o in gs)
            {
                if (ReferenceEquals(o, g)) continue;
                var c = Cross(g, o, true); if (c == null) continue;
                // Crossings are rounded to 6 decimals and de-duplicated within Tol, so three grids
                // meeting at one point give one stop, not two.
                var (x, y) = (R6(c.Value.X), R6(c.Value.Y));
                if (hits.Any(h => Dist(h.X, h.Y, x, y) < Tol)) continue;
                // T is the projection of the crossing onto this grid, with 0 at (X1,Y1) and 1 at
                // (X2,Y2); sorting by T orders the stops along the grid. For a grid from (0,0) to
                // (10,0), a crossing at (4,0) gives T = 0.4.
                hits.Add((((x - g.X1) * dx + (y - g.Y1) * dy) / dd, x, y, o.Id));
            }
            hits.Sort((p, q) => p.T.CompareTo(q.T));
            // Each pair of neighbouring stops is one span, so n crossings on a grid give n−1
            // spans.
            for (int i = 0; i + 1 < hits.Count; i++)
            {
                var (_, px, py, pg) = hits[i]; var (_, qx, qy, qg) = hits[i + 1];
                if (Dist(px, py, qx, qy) < MinLength) continue;
                // trùng = cùng tầng (Base) + cùng cặp đầu, đảo 2 đầu vẫn tính là trùng
                if (existing.Concat(made).Any(e => e.Base == r.Base &&
                    (Dist(e.X, e.Y, px, py) < Tol && Dist(e.X2!.Value, e.Y2!.Value, qx, qy) < Tol ||
                     Dist(e.X, e.Y, qx, qy) < Tol && Dist(e.X2!.Value, e.Y2!.Value, px, py) < Tol))) { skipped++; continue; }
                // Both ends are anchored to the pair {this grid, crossing grid} so that later grid
                // edits move the span with them.
                made.Add(NewLine(f, r.Type, px, py, qx, qy, r.Base, r.BaseOff,
                    new[] { g.Id, pg }, new[] { g.Id, qg }, r.YJust, r.ZJust, tid, r.TopOff, 0, 0, 0, r.UnconnH));
            }
        }
        // An empty list with skips means every span is already filled, which is not an error; it
        // is returned as an empty list with err null.
        if (made.Count == 0 && skipped == 0) { err = "Các trục đã chọn không có nhịp nào: cần ít nhất 2 giao trục trên 1 trục."; return null; }
        if (made.Count > 20000) { err = "Quá nhiều " + word + " (" + N(made.Count) + "): chọn bớt trục."; return null; }
        return made;
    }

    /// <summary>Đặt cấu kiện lên toàn bộ nhịp do giao điểm các trục đã chọn tạo ra.</summary>
    public static Result AtSpans(SpanReq r)
    {
        EnsureHooked();
        var made = PlanSpans(r, out var skipped, out var err);
        if (made == null) return Result.Fail(err ?? "Không đặt được.");
        var word = WordOf(r.Fam);
        if (made.Count == 0) return Result.None("Mọi nhịp của các trục đã chọn đều đã có " + word + " cùng tầng, không đặt thêm.");
        var before = ElementService.Instance.Doc;
        var after = before.Clone();
        foreach (var e in made) after.Set(e);
        err = CommitStep(before, after, "Đặt " + N(made.Count) + " " + word + " theo nhịp trục");
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = made.Select(e => e.Id).ToList(), Skipped = skipped,
            Report = "Đã đặt " + N(made.Count) + " " + word + " theo nhịp trục" + (skipped > 0 ? ", bỏ qua " + N(skipped) + " nhịp đã có " + word : "") + ". Ctrl+Z để hoàn tác." };
    }
    #endregion

    #region Grid-follow (neo theo trục)
    /// <summary>Dời cấu kiện đường: mỗi đầu bám trục thì bắt vào giao trục, còn lại giữ chiều dài và hướng rot.</summary>
    internal static BimElement MoveLine(BuildingDoc b, BimElement e, double x, double y, double rot)
    {
        // Length is kept from the current element; only the A end follows the pointer, and the B
        // end is placed along rot before being snapped.
        double len = e.Span;
        double a = rot * Math.PI / 180;
        var (ax, ay, ag) = SnapEnd(b, e.Grid, x, y);
        var (bx, by, bg) = SnapEnd(b, e.Grid2, ax + len * Math.Cos(a), ay + len * Math.Sin(a));
        // Rot is taken from the snapped ends, not from the requested rot, because snapping can
        // change the direction.
        return e with { X = R6(ax), Y = R6(ay), X2 = R6(bx), Y2 = R6(by), Rot = Deg(bx - ax, by - ay), Grid = ag, Grid2 = bg };
    }

    /// <summary>Đầu nào neo vào trục thì cho đầu đó đi theo giao điểm mới; không đầu nào neo thì trả null.</summary>
    internal static BimElement? FollowLine(BuildingDoc b, BimElement e)
    {
        // đầu chưa lưu trục thì tìm trục đi qua chỗ cũ
        var gA = e.Grid ?? GridAt(b, e.X, e.Y);
        // Ends with no stored anchor look for a grid at the old point, so elements drawn before
        // anchoring can still follow.
        var gB = e.Grid2 ?? GridAt(b, e.X2!.Value, e.Y2!.Value);
        if (gA == null && gB == null) return null;
        // An end whose grids no longer cross stays where it was.
        var a = CrossOf(b, gA, false); var c = CrossOf(b, gB, false);
        double ax = a?.X ?? e.X, ay = a?.Y ?? e.Y;
        double bx = c?.X ?? e.X2!.Value, by = c?.Y ?? e.Y2!.Value;
        return e with { X = ax, Y = ay, X2 = bx, Y2 = by, Rot = Deg(bx - ax, by - ay),
            Grid = gA == null ? null : new List<string>(gA), Grid2 = gB == null ? null : new List<string>(gB) };
    }

    /// <summary>Đồng bộ 1 cấu kiện với bảng trục gm: đầu neo trục thì đi theo giao điểm mới. Trả null khi không đầu nào neo được hoặc không đầu nào dời quá 1e-7.</summary>
    internal static BimElement? SyncLine(IReadOnlyDictionary<string, BuildingGrid> gm, BimElement e)
    {
        var a = CrossIn(gm, e.Grid);
        var c = CrossIn(gm, e.Grid2);
        if (a == null && c == null) return null;
        double ax = a?.X ?? e.X, ay = a?.Y ?? e.Y;
        double bx = c?.X ?? e.X2!.Value, by = c?.Y ?? e.Y2!.Value;
        // Returning null when neither end moved more than 1e-7 lets callers skip unchanged
        // elements and write no undo step for them.
        if (Dist(ax, ay, e.X, e.Y) <= 1e-7 && Dist(bx, by, e.X2!.Value, e.Y2!.Value) <= 1e-7) return null;
        return e with { X = ax, Y = ay, X2 = bx, Y2 = by, Rot = Deg(bx - ax, by - ay) };
    }
    #endregion

    #region Xây tay bảng cạnh mái
    /// <summary>Cấu kiện đặt bằng phác mà mẫu của họ là mái.</summary>
    public static bool IsRoof(BimElement? e)
    {
        if (e == null || !e.IsSketch) return false;
        var t = EvnovikLibrary.Instance.Get(e.Fam)?.Template;
        return t?.Roof == true;
    }

    /// <summary>Giá trị ban đầu của hộp Cạnh mái: lấy ở thông số Độ dốc/Đua mái của họ, không có thì 30 độ/0.</summary>
    public static (double Slope, double Over) RoofDefaults(BimElement e)
    {
        // The default slope is stored as a ratio (tan 30° ≈ 0.577), not in degrees; all slopes
        // here are rise over run.
        double slope = Math.Tan(30 * Math.PI / 180), over = 0;
        var f = EvnovikLibrary.Instance.Get(e.Fam); var t = f?.Template;
        if (f == null || t == null) return (slope, over);
        var tv = TypeService.Instance.Get(e.Type)?.Values;
        var pS = t.RoofSlopeParam.Length > 0 ? f.Param(t.RoofSlopeParam) : null;
        if (pS != null && Stored(pS.Key, f, e, tv) is double g && double.IsFinite(g))
        {
            // An angle parameter is turned into a ratio; 90° or more has no finite tangent and is
            // dropped.
            double s = pS.Data == "angle" ? (Math.Abs(g) < 90 ? Math.Tan(g * Math.PI / 180) : double.NaN) : g;
            // These limits are tan 0.5° and tan 80°, the same range CheckRoof enforces; a value
            // outside it keeps the 30° default.
            if (double.IsFinite(s) && s >= 0.008726867789758789 && s <= 5.671281819618707) slope = s;
        }
        var pO = t.RoofOverParam.Length > 0 ? f.Param(t.RoofOverParam) : null;
        // The overhang is only taken from a length parameter, within 0–5 m.
        if (pO?.Data == "length" && Stored(pO.Key, f, e, tv) is double o && double.IsFinite(o) && o >= 0 && o <= 5) over = o;
        return (slope, over);
    }

    /// <summary>Kiểm bảng cạnh mái: số vòng, số cạnh phải khớp biên phác, độ dốc 0,5–80 độ, đua mái 0–5 m. Trả null khi hợp lệ.</summary>
    public static string? CheckRoof(BimElement e, IReadOnlyList<IReadOnlyList<RoofEdge>>? re)
    {
        if (re == null) return null; // không có bảng cạnh
        // Fewer loops than the sketch is allowed; more means the sketch changed after the table
        // was read.
        if (e.Sketch == null || re.Count > e.Sketch.Count) return "Thông số cạnh mái không khớp biên dạng (" + WordOf(e.Fam) + " vừa đổi): mở lại hộp Cạnh mái.";
        for (int k = 0; k < re.Count; k++)
        {
            // An empty loop list means defaults for that loop; any other count must match the
            // sketch exactly.
            if (re[k].Count != 0 && re[k].Count != e.Sketch[k].Count) return "Thông số cạnh mái không khớp biên dạng (" + WordOf(e.Fam) + " vừa đổi): mở lại hộp Cạnh mái.";
            for (int i = 0; i < re[k].Count; i++)
            {
                var re2 = re[k][i]; string at = (k == 0 ? "Cạnh " : "Lỗ " + k + ", cạnh ") + (i + 1);
                // A null slope or overhang means the default is used and is not range-checked.
                if (re2.Slope is { } sl && (!double.IsFinite(sl) || sl < Math.Tan(0.5 * Math.PI / 180) || sl > Math.Tan(80 * Math.PI / 180))) return at + ": độ dốc phải từ 0,5 tới 80 độ.";
                if (re2.Overhang is { } ov && (!double.IsFinite(ov) || ov < 0 || ov > 5)) return at + ": đua mái phải từ 0 tới 5000 mm.";
            }
        }
        return null;
    }

    /// <summary>Ghi bảng cạnh mái thành một bước hoàn tác.</summary>
    public static Result SetRoofEdges(string id, IReadOnlyList<IReadOnlyList<RoofEdge>>? re)
    {
        EnsureHooked();
        var svc = ElementService.Instance;
        var cur = svc.Doc.Get(id);
        if (cur == null) return Result.Fail("Mái không còn trong dự án.");
        var word = WordOf(cur.Fam);
        if (!cur.IsSketch) return Result.Fail("Chỉ mái (cấu kiện đặt bằng phác có cạnh mái) mới sửa cạnh mái được.");
        var bad = CheckRoof(cur, re); if (bad != null) return Result.Fail(bad);
        var got = BimElement.PackRoof(re);
        // Edge ids are kept if still valid, otherwise rebuilt, so per-edge data stays matched to
        // edges.
        BimElement next = cur with { RoofE = got, EdgeIds = cur.EdgeIdsValid ? cur.EdgeIds : EdgeIdsOf(cur) };
        var after = next;
        // Comparing the serialized roof data avoids an undo step for an edit that changes nothing.
        if ((after.RoofJson()?.ToJsonString() ?? "") == (cur.RoofJson()?.ToJsonString() ?? "")) return Result.None(""); // không đổi thật
        var before = svc.Doc; var step = before.Clone(); step.Set(after);
        string? r = CommitStep(before, step, "Cạnh " + word);
        if (r != null) return Result.Fail(r);
        int def = 0, hip = 0;
        // A null Defines counts as a slope-defining edge.
        foreach (var x in after.RoofOf(0)) { if (x.Defines ?? true) def++; else hip++; }
        return new Result { Done = true, Ids = new List<string> { id },
            Report = "Đã sửa cạnh " + word + " (" + N(def) + " cạnh định dốc" + (hip > 0 ? ", " + N(hip) + " cạnh đầu hồi" : "") + "). Ctrl+Z để hoàn tác." };
    }
    #endregion

    #region Cạnh mái
    /// <summary>Vòng thứ k của biên dạng phác: k=0 là vòng ngoài, k≥1 là vòng lỗ; k ngoài khoảng thì trả vòng rỗng.</summary>
    static IReadOnlyList<(double X, double Y)> RoofLoop(BimElement e, int k) =>
        e.Sketch == null || k < 0 || k >= e.Sketch.Count ? Array.Empty<(double, double)>() : e.Sketch[k];

    /// <summary>Đỉnh i có thò ra ngoài (lồi), so với cùng chiều đi của vòng.</summary>
    static bool RoofConvex(IReadOnlyList<(double X, double Y)> P, int i)
    {
        int n = P.Count; var p = P[(i - 1 + n) % n]; var q = P[i]; var r = P[(i + 1) % n];
        double cr = (q.X - p.X) * (r.Y - q.Y) - (q.Y - p.Y) * (r.X - q.X);
        // Using the loop's own orientation keeps the convexity test correct for loops drawn
        // clockwise or counterclockwise.
        return SignedArea(P) >= 0 ? cr > 1e-12 : cr < -1e-12;
    }

    /// <summary>Điền nhanh bảng cạnh mái theo vòng ngoài: hip mọi cạnh định dốc, flat không cạnh nào định dốc, shed chỉ cạnh sel (sel ngoài khoảng: cạnh dài nhất), gable các cạnh đầu hồi không định dốc. Trả bảng mới và thông báo (null = không có).</summary>
    public static (List<List<RoofEdge>> M, string? Note) RoofPreset(BimElement e, IReadOnlyList<IReadOnlyList<RoofEdge>> cur, string kind, int sel)
    {
        var M = cur.Select(L => L.ToList()).ToList();
        if (M.Count == 0 || e.Sketch == null) return (M, null);
        var P = RoofLoop(e, 0); int n = P.Count;
        // If the stored row does not match the outer loop it is reset to defaults before the
        // preset is applied.
        if (M[0].Count != n) M[0] = Enumerable.Range(0, n).Select(_ => RoofEdge.Default).ToList();
        double XL(int j) => Dist(P[j].X, P[j].Y, P[(j + 1) % n].X, P[(j + 1) % n].Y);
        string? note = null;
        switch (kind)
        {
            case "hip":
                // (null, null) means the edge defines a slope using the default values; (0, false)
                // means a flat edge that does not define a slope.
                for (int j = 0; j < n; j++) M[0][j] = new RoofEdge(null, null);
                break;
            case "flat":
                for (int j = 0; j < n; j++) M[0][j] = new RoofEdge(0, false);
                break;
            case "shed":
                int dmax = sel >= 0 && sel < n ? sel : Enumerable.Range(0, n).OrderByDescending(XL).First();
                for (int j = 0; j < n; j++) M[0][j] = j == dmax ? new RoofEdge(null, null) : new RoofEdge(0, false);
                if (sel < 0 || sel >= n) note = "Mái 1 dốc từ cạnh dài nhất (cạnh " + (dmax + 1) + "); chọn 1 cạnh rồi bấm lại để dốc từ cạnh đó.";
                break;
            case "gable":
                var ends = new List<int>();
                for (int j = 0; j < n; j++)
                {
                    double L = XL(j);
                    // A gable end is an edge with both corners convex that is no longer than
                    // either neighbour, such as the short sides of a rectangle.
                    if (RoofConvex(P, j) && RoofConvex(P, (j + 1) % n) && L <= XL((j - 1 + n) % n) + 1e-6 && L <= XL((j + 1) % n) + 1e-6) ends.Add(j);
                }
                // When any candidate is slanted (dx·dy > 0), only candidates near the longest
                // edge's line and beyond its span are kept.
                if (ends.Any(j => (P[j].X - P[(j + 1) % n].X) * (P[j].Y - P[(j + 1) % n].Y) > 0))
                {
                    int u = Enumerable.Range(0, n).OrderByDescending(XL).First();
                    double ux = P[(u + 1) % n].X - P[u].X, uy = P[(u + 1) % n].Y - P[u].Y, ul = Math.Sqrt(ux * ux + uy * uy);
                    ends = ends.Where(j2 => Math.Abs(ux * (P[j2].Y - P[u].Y) - uy * (P[j2].X - P[u].X)) < 10 * ul + 5
                        && Math.Abs((P[j2].X - P[u].X) * ux + (P[j2].Y - P[u].Y) * uy) > ul + 5).ToList();
                    if (ends.Count > 0 && e.Sketch!.Count > 1) ends.Clear();
                }
                for (int j = 0; j < n; j++) M[0][j] = ends.Contains(j) ? new RoofEdge(0, false) : new RoofEdge(null, null);
                if (ends.Count == 0) note = "Không tìm được cạnh đầu hồi cho hình này: chọn cạnh đầu hồi trên hình (bấm đúp cạnh, hoặc nút Đầu hồi).";
                break;
        }
        return (M, note);
    }

    static (double X, double Y) RoofWorld(double x, double y, double rot, (double X, double Y) q)
    {
        double a = rot * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return (x + q.X * c - q.Y * s, y + q.X * s + q.Y * c);
    }

    /// <summary>Cấu kiện phác giữ đánh số cạnh khi đã có số cạnh hợp lệ, hoặc khi mẫu (theo Tpl hay theo họ) là mái.</summary>
    internal static bool KeepsEdgeIds(BimElement e) => e.IsSketch &&
        (e.EdgeIdsValid || EvnovikTemplates.Get(e.Tpl)?.Roof == true || EvnovikLibrary.Instance.Get(e.Fam)?.Template?.Roof == true);

    internal static List<List<int>>? EdgeIdsOf(BimElement e)
    {
        if (!KeepsEdgeIds(e)) return null;
        var ids = e.EdgeIdsValid ? e.EdgeIds! : BimElement.FreshEdgeIds(e.Sketch!);
        return ids.Select(L => L.ToList()).ToList();
    }

    /// <summary>
    /// DefaultIfEmpty makes an empty id set give 0 instead of throwing.
    /// </summary>
    static int MaxEdgeId(IEnumerable<IEnumerable<int>> ids) => ids.SelectMany(L => L).DefaultIfEmpty().Max();

    /// <summary>Đảo ngược thứ tự một vòng.</summary>
    internal static List<T> EdgesReversed<T>(IReadOnlyList<T> L) { int n = L.Count; return Enumerable.Range(0, n).Select(j => L[(n - 1 - j + n) % n]).ToList(); }
    #endregion
}
