using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalvoFen.Building;
using GalvoFen.Services;
using GalvoFen.Types;

namespace GalvoFen.Evnovik;

/// <summary>Lõi của ElementEdit: dung sai, làm tròn, kiểm thư viện, ghi 1 bước hoàn tác, giao điểm lưới, cung, ram,
/// và các lối vào của mặt bằng, Properties, phím tắt.</summary>
public static partial class ElementEdit
{
    /// Điểm 2D có cả tên X/Y và x/y (các phần gọi dùng cả hai).
    public readonly record struct P2(double X, double Y)
    {
        public double x => X;
        public double y => Y;
        public static implicit operator (double, double)(P2 p) => (p.X, p.Y);
    }

    /// Dung sai bắt giao điểm lưới (m).
    const double Tol = 0.01;
    /// Cấu kiện theo tuyến ngắn nhất (50 mm).
    const double MinLength = 0.05;
    const double RoofKeepTol = 0.01;
    const double TrimTol = 0.001;
    const int GridCellsMax = 2000;
    const int ShapeMaxPoints = 500;
    /// tan 84°.
    static readonly double SlopeMaxGrade = Math.Tan(84 * Math.PI / 180);
    const string GridShapeMsg = "Trần nổi hệ ô chưa chia ô được trên mặt gấp nhiều mảnh của Sửa điểm: dùng Đường dốc thẳng (mặt phẳng nghiêng).";

    static double R6(double v) => Math.Round(v, 6);
    static (double, double) Rd((double X, double Y) p) => (R6(p.X), R6(p.Y));
    static double Rd(double v) => R6(v);

    /// Khoảng cách từ a tới đường thẳng pq; t = vị trí chiếu của a trên pq (0 ở p, 1 ở q).
    static double hkp((double X, double Y) a, (double X, double Y) p, (double X, double Y) q, out double t)
    {
        double dx = q.X - p.X, dy = q.Y - p.Y, L2 = dx * dx + dy * dy;
        t = L2 < 1e-18 ? 0 : ((a.X - p.X) * dx + (a.Y - p.Y) * dy) / L2;
        return L2 < 1e-18 ? Dist(a.X, a.Y, p.X, p.Y) : Math.Abs((a.X - p.X) * dy - (a.Y - p.Y) * dx) / Math.Sqrt(L2);
    }
    static string N(long n) => n.ToString("N0", Vn);
    static double Dist(double ax, double ay, double bx, double by) => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
    static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Vn) + s[1..];
    static double NormDeg(double d) { d = Math.Round(d % 360, 9); return d < 0 ? d + 360 : d; }

    /// Danh từ của thư viện (theo mẫu).
    internal static string WordOf(string fam) => EvnovikLibrary.Instance.Get(fam)?.Template?.Word ?? "cấu kiện";

    static bool _hooked;
    /// Nối một lần: nguồn loại của thư viện, phía 3D View, và lưới trục đổi thì cấu kiện neo trục đi theo.
    internal static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;
        EvnovikLibrary.Init();
        BuildingService.Instance.Changed += FollowGrids;
    }

    /// Lưới trục vừa đổi: đầu cấu kiện neo giao trục dời theo giao điểm mới (ghi cùng lần đổi lưới, không thêm bước hoàn tác).
    static void FollowGrids()
    {
        try
        {
            var gm = BuildingService.Instance.Doc.Grids.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var doc = ElementService.Instance.Doc;
            ElementDoc? work = null;
            foreach (var e in doc.All)
            {
                BimElement? n = e.IsLine ? SyncLine(gm, e)
                    : CrossIn(gm, e.Grid) is { } p && Dist(p.X, p.Y, e.X, e.Y) > 1e-7 ? e with { X = p.X, Y = p.Y } : null;
                if (n == null) continue;
                (work ??= doc.Clone()).Set(n);
            }
            if (work != null) ElementService.Instance.Commit(work, out _);
        }
        catch (Exception) { }
    }

    /// Thư viện và loại phải còn trong dự án.
    static EvnovikFamily? CheckFam(string fam, string? type, out string? err)
    {
        err = null;
        var f = EvnovikLibrary.Instance.Get(fam);
        if (f == null) { err = "Không còn thư viện này trong dự án."; return null; }
        if (!string.IsNullOrEmpty(type) && TypeService.Instance.Get(type)?.Family != f.FamilyId) { err = "Không còn loại này trong thư viện " + f.Row.Name + "."; return null; }
        return f;
    }

    /// Ghi một bước sửa cấu kiện và đẩy vào hoàn tác; trả lời lỗi hoặc null.
    static string? CommitStep(ElementDoc before, ElementDoc after, string label)
    {
        if (!ElementService.Instance.Commit(after, out var err)) return err;
        try { if (!Bim3dUndoService.Instance.IsApplying) Bim3dUndoService.Instance.Push(new ElementUndo(label, before, after)); } catch (Exception) { }
        return null;
    }

    sealed class ElementUndo(string label, ElementDoc before, ElementDoc after) : IBim3dUndoCommand
    {
        public string Description => label;
        public string Tag => "elements";
        public void Undo() => ElementService.Instance.Restore(before);
        public void Redo() => ElementService.Instance.Restore(after);
    }

    /// Cấu kiện mới của thư viện f đặt tại (x, y), xoay rot, theo đoạn tầng seg.
    static BimElement NewEl(EvnovikFamily f, string? type, double x, double y, double rot, Segment seg, IReadOnlyList<string>? grid) => new()
    {
        Id = BimElement.NewId(), Tpl = f.Row.Tpl, Fam = f.FamilyId,
        Type = string.IsNullOrEmpty(type) ? TypeService.Instance.Of(f.FamilyId).FirstOrDefault()?.Id ?? "" : type,
        X = R6(x), Y = R6(y), Rot = NormDeg(rot), Base = seg.Base, BaseOff = seg.BaseOff, Top = seg.Top, TopOff = seg.TopOff,
        Grid = grid == null ? null : new List<string>(grid),
    };

    // ---------------------------------------------------------------- lưới

    /// Giao điểm 2 trục (đường thẳng vô hạn khi infinite, không thì trong đoạn).
    static P2? Cross(BuildingGrid a, BuildingGrid b, bool infinite)
    {
        double ux = a.X2 - a.X1, uy = a.Y2 - a.Y1, vx = b.X2 - b.X1, vy = b.Y2 - b.Y1, den = ux * vy - uy * vx;
        if (Math.Abs(den) < 1e-12) return null;
        double wx = b.X1 - a.X1, wy = b.Y1 - a.Y1, t = (wx * vy - wy * vx) / den, s = (wx * uy - wy * ux) / den;
        if (!infinite && (t < -1e-9 || t > 1 + 1e-9 || s < -1e-9 || s > 1 + 1e-9)) return null;
        return new P2(a.X1 + ux * t, a.Y1 + uy * t);
    }

    /// Tích có hướng (b − a) × (c − a): > 0 khi c nằm bên trái ab.
    static double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    static P2? CrossIn(IReadOnlyDictionary<string, BuildingGrid> gm, IReadOnlyList<string>? grid) =>
        grid is { Count: 2 } && gm.TryGetValue(grid[0], out var a) && gm.TryGetValue(grid[1], out var b) && Cross(a, b, true) is { } p
            ? new P2(R6(p.X), R6(p.Y)) : null;

    /// Giao điểm của cặp trục (theo mã) trong tài liệu lưới.
    static P2? CrossOf(BuildingDoc b, IReadOnlyList<string>? grid, bool inSegment) =>
        grid is not { Count: 2 } ? null : b.Grids.FirstOrDefault(g => g.Id == grid[0]) is { } a && b.Grids.FirstOrDefault(g => g.Id == grid[1]) is { } c
            && Cross(a, c, !inSegment) is { } p ? new P2(R6(p.X), R6(p.Y)) : null;

    /// Mọi giao điểm của các cặp trục (trong đoạn trục).
    static List<Crossing> Crossings(BuildingDoc b)
    {
        var list = new List<Crossing>();
        for (int i = 0; i < b.Grids.Count; i++)
            for (int j = i + 1; j < b.Grids.Count; j++)
                if (Cross(b.Grids[i], b.Grids[j], false) is { } p) list.Add(new Crossing(R6(p.X), R6(p.Y), b.Grids[i].Id, b.Grids[j].Id));
        return list;
    }

    /// Cặp trục cắt nhau trong dung sai quanh (x, y).
    static IReadOnlyList<string>? GridAt(BuildingDoc b, double x, double y) =>
        Crossings(b).Where(c => Dist(c.X, c.Y, x, y) < Tol).OrderBy(c => Dist(c.X, c.Y, x, y)).Select(c => new List<string> { c.A, c.B }).FirstOrDefault();

    // ---------------------------------------------------------------- cung, vòng

    /// Độ cong từng cạnh khớp số đỉnh từng vòng (thiếu thì 0).
    static List<List<double>> FitBulges(IEnumerable<IReadOnlyList<(double X, double Y)>> loops, IEnumerable<IReadOnlyList<double>?>? bulges)
    {
        var bl = bulges?.ToList();
        return loops.Select((L, k) => Enumerable.Range(0, L.Count)
            .Select(i => bl != null && k < bl.Count && bl[k] is { } b && i < b.Count && double.IsFinite(b[i]) ? NormBulge(b[i]) : 0.0).ToList()).ToList();
    }

    /// Diện tích có dấu của vòng có cạnh cung (thêm phần viên phân của từng cung).
    static double SignedAreaB(IReadOnlyList<(double X, double Y)> P, IReadOnlyList<double>? b)
    {
        double a = SignedArea(P);
        if (b == null) return a;
        for (int i = 0; i < P.Count && i < b.Count; i++)
        {
            if (Math.Abs(b[i]) < 1e-12) continue;
            var p = P[i]; var q = P[(i + 1) % P.Count];
            double c = Dist(p.X, p.Y, q.X, q.Y), th = 4 * Math.Atan(b[i]), r = c / (2 * Math.Sin(th / 2));
            // Viên phân r²/2 (θ − sin θ): bulge > 0 lồi về bên phải hướng đi nên cộng diện tích (vòng ngược chiều kim đồng hồ).
            a += Math.Sign(b[i]) * 0.5 * r * r * (Math.Abs(th) - Math.Sin(Math.Abs(th)));
        }
        return a;
    }

    /// Đảo chiều vòng: thứ tự đỉnh ngược, độ cong đổi dấu và đi theo cạnh của nó.
    static (List<(double X, double Y)>, List<double>) ReverseLoop(IReadOnlyList<(double X, double Y)> P, IReadOnlyList<double> b)
    {
        int n = P.Count;
        var q = Enumerable.Range(0, n).Select(i => P[(n - i) % n]).ToList();
        var c = Enumerable.Range(0, n).Select(i => -(i < b.Count ? b[(2 * n - i - 1) % n] : 0)).ToList();
        return (q, c);
    }

    /// Điểm của cạnh cung từ p tới q (chia đều theo góc, không gồm q).
    static IEnumerable<(double X, double Y)> ArcPts((double X, double Y) p, (double X, double Y) q, double bu)
    {
        yield return p;
        if (Math.Abs(bu) < 1e-9) yield break;
        var (cx, cy, _) = ArcCircle(p.X, p.Y, q.X, q.Y, bu);
        double a0 = Math.Atan2(p.Y - cy, p.X - cx), sw = 4 * Math.Atan(bu), r = Dist(cx, cy, p.X, p.Y);
        int n = Math.Clamp((int)Math.Ceiling(Math.Abs(sw) / (Math.PI / 18)), 2, 72);
        for (int k = 1; k < n; k++) yield return (R6(cx + r * Math.Cos(a0 + sw * k / n)), R6(cy + r * Math.Sin(a0 + sw * k / n)));
    }

    /// Vòng có cung thành đa giác.
    static List<(double X, double Y)> TessB(IReadOnlyList<(double X, double Y)> L, IReadOnlyList<double> b) =>
        L.SelectMany((p, i) => ArcPts(p, L[(i + 1) % L.Count], i < b.Count ? b[i] : 0)).ToList();

    /// Vòng của các cạnh chia mái thành đa giác.
    static List<(double X, double Y)> Tess(List<SplitEdge> L) =>
        L.SelectMany((e, i) => ArcPts(e.A, L[(i + 1) % L.Count].A, e.Bu)).ToList();

    /// Điểm trên đường tròn bán kính rad quanh tâm ram, góc a (rad).
    static (double, double) RampPoint(double rad, double a, RampReq r) => (r.CX + rad * Math.Cos(a), r.CY + rad * Math.Sin(a));

    /// Giá trị số đang dùng của tham số key: của cấu kiện, rồi của loại, rồi mặc định của thư viện.
    static double? Stored(string key, EvnovikFamily f, BimElement e, IReadOnlyDictionary<string, object?>? tv)
    {
        static double? Num(object? o) => o switch { double d => d, int i => i, long l => l, float s => s, string s when double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d, _ => null };
        if (e.Inst.TryGetValue(key, out var iv) && Num(iv) is double a) return a;
        if (tv != null && tv.TryGetValue(key, out var v) && Num(v) is double b) return b;
        return Num(f.Param(key)?.Default);
    }

    /// Trần nổi hệ ô (mẫu có vai trò lưới, vẽ phác, có ô).
    public static bool IsGridCeilingEl(BimElement? e) =>
        e != null && e.IsSketch && EvnovikLibrary.Instance.Get(e.Fam)?.IsGridCeiling == true;

    // ---------------------------------------------------------------- đặt

    /// Đặt 1 cấu kiện điểm (cột, móng...) tại (X, Y).
    public static Result Place(PlaceReq r)
    {
        EnsureHooked();
        var f = CheckFam(r.Fam, r.Type, out var err);
        if (f == null) return Result.Fail(err!);
        var b = BuildingService.Instance.Doc;
        if (r.Base.Length > 0 && !b.Levels.Any(l => l.Id == r.Base)) return Result.Fail("Không có tầng này: chọn lại tầng.");
        var snap = SnapEnd(b, r.Grid, r.X, r.Y);
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var e = NewEl(f, r.Type, snap.X, snap.Y, r.Rot, new Segment(r.Base, r.BaseOff, r.Top, r.TopOff), snap.Grid);
        work.Set(e);
        var word = WordOf(f.FamilyId);
        err = CommitStep(doc, work, "Đặt " + word);
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = { e.Id }, Report = "Đã đặt " + word + ". Ctrl+Z để hoàn tác." };
    }

    /// Đặt các cấu kiện vẽ phác (sàn, ram...) trong 1 bước hoàn tác.
    internal static Result PlaceSketches(IReadOnlyList<SketchReq> parts)
    {
        EnsureHooked();
        if (parts.Count == 0) return Result.None();
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var ids = new List<string>();
        foreach (var r in parts)
        {
            var f = CheckFam(r.Fam, r.Type, out var err);
            if (f == null) return Result.Fail(err!);
            var word = WordOf(f.FamilyId);
            if (CheckSketchB(r.Loops, r.Bulges, word) is { } bad) return Result.Fail(bad);
            var e = NewEl(f, r.Type, r.X, r.Y, 0, new Segment(r.Base, r.BaseOff, "", 0), r.Grid) with
            {
                Sketch = r.Loops.Select(L => (IReadOnlyList<(double X, double Y)>)L.Select(q => (R6(q.X), R6(q.Y))).ToList()).ToList(),
                SketchB = BimElement.PackBulges(FitBulges(r.Loops, r.Bulges)),
                Slope = r.Slope,
            };
            work.Set(e);
            ids.Add(e.Id);
        }
        var w = WordOf(parts[0].Fam);
        var cerr = CommitStep(doc, work, "Đặt " + (ids.Count > 1 ? N(ids.Count) + " " : "") + w);
        return cerr != null ? Result.Fail(cerr) : new Result { Done = true, Ids = ids, Report = "Đã đặt " + N(ids.Count) + " " + w + ". Ctrl+Z để hoàn tác." };
    }

    /// Đặt cấu kiện điểm tại mọi giao điểm của các trục chọn; mẫu kéo giãn theo tầng thì chia theo tầng khi Split.
    public static Result AtCrossings(GridPlaceReq r)
    {
        EnsureHooked();
        var f = CheckFam(r.Fam, r.Type, out var err);
        if (f == null) return Result.Fail(err!);
        var word = WordOf(f.FamilyId);
        var b = BuildingService.Instance.Doc;
        if (!b.Levels.Any(l => l.Id == r.Base)) return Result.Fail("Không có tầng này: chọn lại tầng.");
        bool stretch = f.Template?.Stretch == true && r.Top.Length > 0;
        var segs = new List<Segment>();
        if (stretch)
        {
            if (CheckLineTop(f.Template, b, r.Base, r.BaseOff, r.Top, r.TopOff, out _) is { } te) return Result.Fail(te);
            double z0 = b.Levels.First(l => l.Id == r.Base).Elev, z1 = b.Levels.First(l => l.Id == r.Top).Elev;
            var mid = r.Split ? b.Levels.Where(l => l.Elev > z0 + 1e-6 && l.Elev < z1 - 1e-6).OrderBy(l => l.Elev).Select(l => l.Id).ToList() : new List<string>();
            var stops = new List<string> { r.Base }; stops.AddRange(mid); stops.Add(r.Top);
            for (int i = 0; i + 1 < stops.Count; i++)
                segs.Add(new Segment(stops[i], i == 0 ? r.BaseOff : 0, stops[i + 1], i + 2 == stops.Count ? r.TopOff : 0));
        }
        else segs.Add(new Segment(r.Base, r.BaseOff, "", 0));
        var sel = r.Grids?.ToHashSet(StringComparer.Ordinal);
        var cs = Crossings(b).Where(c => sel == null || (sel.Contains(c.A) && sel.Contains(c.B))).ToList();
        if (cs.Count == 0) return Result.Fail("Các trục chọn không cắt nhau.");
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var ids = new List<string>(); int skipped = 0;
        foreach (var c in cs)
            foreach (var sg in segs)
            {
                if (doc.All.Any(e => e.Tpl == f.Row.Tpl && !e.IsLine && e.Base == sg.Base && Dist(e.X, e.Y, c.X, c.Y) < Tol)) { skipped++; continue; }
                var e = NewEl(f, r.Type, c.X, c.Y, r.Rot, sg, new List<string> { c.A, c.B });
                work.Set(e); ids.Add(e.Id);
            }
        if (ids.Count == 0) return Result.None("Các giao trục chọn đều đã có " + word + ".");
        err = CommitStep(doc, work, "Đặt " + N(ids.Count) + " " + word + " tại giao trục");
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = ids, Skipped = skipped,
            Report = "Đã đặt " + N(ids.Count) + " " + word + " tại giao trục" + (skipped > 0 ? ", bỏ qua " + N(skipped) + " chỗ đã có" : "") + ". Ctrl+Z để hoàn tác." };
    }

    /// Đặt loại vào tầng thấp nhất tại gốc toạ độ dự án (mặt bằng đang mở sẽ cho kéo đến chỗ cần).
    public static async Task<Result> PlaceOnLevel(string fam, string type)
    {
        var f = EvnovikLibrary.Instance.Get(fam);
        if (f == null) return Result.Fail("Không còn thư viện này trong dự án.");
        var lv = BuildingService.Instance.Doc.Levels.OrderBy(l => l.Elev).FirstOrDefault();
        if (lv == null) return Result.Fail("Dự án chưa có tầng: thêm tầng ở Quản lý công trình.");
        if (await ElementView.Instance.StartPlaceAsync(fam, type, lv.Id) is { } no) return Result.Fail(no);
        return Result.None("Đặt " + WordOf(fam) + " trên " + lv.Name + ": bấm vào mặt bằng hoặc 3D View.");
    }

    /// Số cấu kiện đã đặt cùng lời báo (lệnh của mặt bằng).
    public sealed record Placed(int Count, string Report);

    /// Đặt theo lưới từ mặt bằng (ô, nhịp hoặc giao trục tuỳ mẫu): hộp Đặt theo lưới.
    public static Placed PlaceAllIntersections(string tplId)
    {
        var (n, report) = ElementGridPlaceWIN.Show(Owner(), tplId);
        return new(n, report);
    }

    static Window? Owner() => Application.Current?.MainWindow;

    public static Result EditRoofEdges(string tplId, IReadOnlyList<string> ids) =>
        ids.Count == 1 ? RoofWIN.EditFor(Owner()!, ids[0]) : Result.Fail("Chọn đúng 1 mái.");

    public static Result SlopeBody(string tplId, IReadOnlyList<string> ids) =>
        ids.Count == 1 ? SlopeWIN.EditFor(Owner()!, ids[0]) : Result.Fail("Chọn đúng 1 cấu kiện.");

    public static Result EditMeshGeom(string tplId, IReadOnlyList<string> ids) =>
        ids.Count == 1 ? ShapeWIN.EditFor(Owner(), ids[0]) ?? Result.None() : Result.Fail("Chọn đúng 1 cấu kiện.");

    public static Placed SpiralRamp(string tplId) { var s = RampWIN.ShowFor(Owner()!, tplId); return new(string.IsNullOrEmpty(s) ? 0 : 1, s ?? ""); }

    public static Result LoadEvnovikFiles(string tplId, Window? owner) => Result.None(EvnovikUi.LoadNew(owner, null, tplId) ?? "");

    public static Result CreateFromTemplate(string tplId, Window? owner) =>
        FamilyEditWIN.ShowNew(owner, tplId) != null ? Result.None("Đang soạn thư viện mới: lưu ra tệp hoặc nạp vào dự án khi xong.") : Result.None();

    /// Đường dốc của sàn (null = bỏ dốc), một bước hoàn tác.
    public static Result SetSlope(string id, SlabSlope? s)
    {
        EnsureHooked();
        var doc = ElementService.Instance.Doc;
        var e = doc.Get(id);
        if (e == null || !e.IsSketch) return Result.Fail("Không còn cấu kiện này.");
        if (s != null && CheckSlope(s) is { } bad) return Result.Fail(bad);
        var work = doc.Clone(); work.Set(e with { Slope = s, Shape = s != null ? null : e.Shape });
        var word = WordOf(e.Fam);
        var err = CommitStep(doc, work, (s == null ? "Bỏ đường dốc " : "Đặt đường dốc ") + word);
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = { id },
            Report = s == null ? "Đã bỏ đường dốc của " + word + ". Ctrl+Z để hoàn tác." : "Đường dốc " + word + ": " + SlopeText(s) + ". Ctrl+Z để hoàn tác." };
    }

    /// Kiểm đường dốc; null khi hợp lệ.
    public static string? CheckSlope(SlabSlope? s)
    {
        if (s == null) return "Chưa có đường dốc.";
        if (!new[] { s.AX, s.AY, s.BX, s.BY, s.ZA, s.ZB, s.Bulge }.All(double.IsFinite)) return "Số liệu đường dốc không hợp lệ.";
        if (s.Length < 0.01) return "Đường dốc ngắn quá (dưới 10 mm).";
        if (Math.Abs(s.Bulge) > 1) return "Cung dốc quá nửa vòng tròn.";
        if (Math.Abs(s.Grade) > SlopeMaxGrade) return "Dốc quá 84 độ.";
        return null;
    }

    /// Bỏ mọi lỗ của các cấu kiện vẽ phác.
    public static Result RemoveHoles(IEnumerable<string> ids)
    {
        EnsureHooked();
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var done = new List<string>(); int holes = 0;
        foreach (var e in ids.Distinct().Select(doc.Get).Where(e => e is { IsSketch: true } && e.Sketch!.Count > 1))
        {
            holes += e!.Sketch!.Count - 1;
            work.Set(e with { Sketch = new[] { e.Sketch[0] }, SketchB = BimElement.PackBulges(new[] { e.BulgesOf(0) }) });
            done.Add(e.Id);
        }
        if (done.Count == 0) return Result.None("Các cấu kiện đang chọn không có lỗ.");
        var err = CommitStep(doc, work, "Xoá " + N(holes) + " lỗ");
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = done, Report = "Đã xoá " + N(holes) + " lỗ. Ctrl+Z để hoàn tác." };
    }

    /// Bật/tắt "đi theo lưới": tắt thì bỏ neo trục, bật thì neo lại vào giao điểm gần nhất.
    public static Result SetFollow(IReadOnlyCollection<string> ids, bool follow)
    {
        EnsureHooked();
        var b = BuildingService.Instance.Doc;
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var done = new List<string>();
        foreach (var e in ids.Distinct().Select(doc.Get).Where(e => e != null))
        {
            var n = follow
                ? e! with { Grid = e.Grid ?? GridAt(b, e.X, e.Y), Grid2 = e.IsLine ? e.Grid2 ?? GridAt(b, e.X2!.Value, e.Y2!.Value) : e.Grid2 }
                : e! with { Grid = null, Grid2 = null };
            if ((n.Grid?.Count ?? 0) == (e.Grid?.Count ?? 0) && (n.Grid2?.Count ?? 0) == (e.Grid2?.Count ?? 0)) continue;
            work.Set(n); done.Add(e.Id);
        }
        if (done.Count == 0) return Result.None(follow ? "Không có cấu kiện nào nằm ở giao điểm lưới." : "");
        var err = CommitStep(doc, work, follow ? "Đi theo lưới" : "Thôi đi theo lưới");
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = done };
    }

    /// Xoá cấu kiện (cùng cấu kiện đặt trên chúng, và bỏ khỏi Gắn đỉnh và nối giao còn lại).
    public static Result Delete(IEnumerable<string> ids)
    {
        EnsureHooked();
        var doc = ElementService.Instance.Doc; var work = doc.Clone();
        var gone = new HashSet<string>(ids.Where(i => doc.Get(i) != null), StringComparer.Ordinal);
        foreach (var h in doc.All.Where(e => e.Host.Length > 0 && gone.Contains(e.Host)).ToList()) gone.Add(h.Id);
        if (gone.Count == 0) return Result.None();
        foreach (var id in gone) work.Remove(id);
        DropAttachTo(work, gone);
        DropJoinsTo(work, gone);
        var err = CommitStep(doc, work, "Xoá " + N(gone.Count) + " cấu kiện");
        return err != null ? Result.Fail(err) : new Result { Done = true, Ids = gone.ToList(), Report = "Đã xoá " + N(gone.Count) + " cấu kiện. Ctrl+Z để hoàn tác." };
    }
}
