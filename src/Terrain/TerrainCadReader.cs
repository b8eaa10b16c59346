/*
 * Reads a DWG or DXF drawing through ACadSharp and flattens its entities into a TerrainCadRaw of
 * points, circles, numeric text labels, block inserts with attributes, 3D faces and polylines,
 * each tagged with a layer index. Read starts Walk with the identity transform, and Walk recurses
 * into each INSERT's block, composing an Xf so nested geometry lands in world coordinates. One Ctx
 * is shared by the whole walk. It holds the layer index table, a plan bounding box and a running
 * count of stored numbers, and once that count passes 1,500,000 the walk stops and marks the
 * result truncated.
 */
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
namespace GalvoFen.Terrain;

/// <summary>
/// ACadSharp adapter for the site-scan pipeline.
///
/// It reads DWG **and** DXF. Plan-only: TEXT/MTEXT/POINT/CIRCLE/LINE/
/// POLYLINE/INSERT/3DFACE. Everything is flattened into world coordinates with an
/// affine matrix that composes scaling (XSCALE/YSCALE, which can be negative),
/// rotation (ROTATION) and the nested block references.
/// </summary>
public static class TerrainCadReader
{
    /// <summary>
    /// Every coordinate, scale, angle and radius goes through this check: NaN, infinities and
    /// magnitudes of 1e12 or more are rejected before they can enter a transform or the bounding
    /// box.
    /// </summary>
    private static bool Ok(double v) => double.IsFinite(v) && Math.Abs(v) < 1e12;

    public static TerrainCadRaw Read(string path)
    {
        // The match is case-insensitive, so ".DWG" also goes to DwgReader; every other extension,
        // and none at all, goes to DxfReader.
        var doc = Path.GetExtension(path).ToLowerInvariant() == ".dwg"
            ? DwgReader.Read(path)
            : DxfReader.Read(path);

        var raw = new TerrainCadRaw { FileName = Path.GetFileName(path) };
        var ctx = new Ctx(raw);
        Walk(doc.Entities, Xf.Identity, null, 0, ctx);
        // Only INSERT, POINT, TEXT and MTEXT call Box, so a drawing holding only lines, polylines,
        // circles or faces leaves Bx0 infinite and Box unset.
        if (double.IsFinite(ctx.Bx0)) raw.Box = new[] { ctx.Bx0, ctx.By0, ctx.Bx1, ctx.By1 };
        return raw;
    }

    private static string LayerOf(Entity e, string? parent)
    {
        string l;
        // If reading the layer throws or gives null, the name falls back to "0".
        try { l = e.Layer?.Name ?? "0"; } catch { l = "0"; }
        if (string.IsNullOrEmpty(l)) l = "0";
        // Entities on layer "0" inside a block take the layer of the INSERT that placed them;
        // since that layer was itself resolved this way, the inheritance carries through nested
        // blocks.
        if (l == "0" && parent != null) l = parent;
        return l;
    }

    /// <summary>
    /// 좌표열을 Douglas-Peucker로 줄여서 추가한다. 허용오차는 평면 범위
    /// 대각선의 0.01 %이다.
    /// </summary>
    private static void AddLine(List<double> a, Ctx ctx)
    {
        // The list is laid out as [layerIndex, x0, y0, z0, x1, …], so fewer than 7 values means
        // fewer than two vertices and nothing is stored.
        if (a.Count < 7) return;
        // Example: Count 31 gives n = 10 vertices, which is more than 8, so simplification runs;
        // polylines of 8 or fewer vertices are stored as they are.
        int n = (a.Count - 1) / 3;

        // Douglas-Peucker.
        if (n > 8)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                double x = a[1 + i * 3], y = a[2 + i * 3];
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }
            // The tolerance comes from the plan extent only. Example: a 300 × 400 extent has
            // diagonal 500, giving tol 0.05, while the distance test below is measured in 3D.
            double tol = 0.0001 * Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
            // When every vertex shares one x,y the diagonal is zero and the polyline is kept
            // whole.
            if (tol > 0)
            {
                // Both end vertices are always kept, and an explicit stack of index spans takes
                // the place of recursion.
                var keep = new bool[n]; keep[0] = keep[n - 1] = true;
                var stack = new Stack<(int, int)>(); stack.Push((0, n - 1));
                while (stack.Count > 0)
                {
                    var (s2, e2) = stack.Pop();
                    // A span with no interior vertex has nothing to test.
                    if (e2 <= s2 + 1) continue;
                    double x0 = a[1 + s2 * 3], y0 = a[2 + s2 * 3], z0 = a[3 + s2 * 3];
                    double dx = a[1 + e2 * 3] - x0, dy = a[2 + e2 * 3] - y0, dz = a[3 + e2 * 3] - z0;
                    // den is zero when the span's ends coincide; t is then 0 and each distance is
                    // measured to the start vertex.
                    double den = dx * dx + dy * dy + dz * dz;
                    // best starts at tol², so far stays -1, and the span is dropped, unless some
                    // interior vertex lies farther than tol from the chord.
                    int far = -1; double best = tol * tol;
                    for (int k = s2 + 1; k < e2; k++)
                    {
                        double px = a[1 + k * 3] - x0, py = a[2 + k * 3] - y0, pz = a[3 + k * 3] - z0;
                        // Clamping t to [0,1] measures distance to the segment, not to the
                        // infinite line through it.
                        double t = den > 0 ? Math.Clamp((px * dx + py * dy + pz * dz) / den, 0, 1) : 0;
                        double ex = px - t * dx, ey = py - t * dy, ez = pz - t * dz;
                        double dist = ex * ex + ey * ey + ez * ez; if (dist > best) { best = dist; far = k; }
                    }
                    // The farthest vertex is kept and both sub-spans are queued for the same test.
                    if (far >= 0) { keep[far] = true; stack.Push((s2, far)); stack.Push((far, e2)); }
                }
                // The rebuilt list keeps the layer index in slot 0 and copies only the kept
                // vertices in order.
                var nb = new List<double>(a.Count) { a[0] };
                for (int k = 0; k < n; k++) if (keep[k]) { nb.Add(a[1 + k * 3]); nb.Add(a[2 + k * 3]); nb.Add(a[3 + k * 3]); }
                a = nb;
            }
        }

        ctx.Raw.Lin.Add(a.ToArray());
        // Numbers counts every stored double, the layer slot included, and this sum is what
        // Ctx.Full compares against.
        ctx.Numbers += a.Count;
    }

    private static void Walk(IEnumerable<Entity> entities, Xf m, string? parentLayer, int depth, Ctx ctx)
    {
        // 블록 트리 깊이 한도.
        if (depth > 10) return;
        // Nesting deeper than 10 levels, including a block that inserts itself, is not walked
        // further.
        var raw = ctx.Raw;
        // sc and rot come from the accumulated matrix and are used for text heights, text
        // rotations and circle radii, which Apply cannot transform.
        double sc = m.Scale, rot = m.Rotation;
        // INSERT 바로 뒤에 이어지는 ATTRIB만 그 INSERT에 매단다.
        List<string[]>? noted = null;
        // noted holds the attribute list of the most recent INSERT in this same entity list, so
        // free-standing ATTRIB entities that follow it are added to that record.
        foreach (var entity in entities)
        {
            // Full is checked before each entity, so once the limit is passed this level returns,
            // and each outer level returns at its next iteration.
            if (ctx.Full) { raw.Truncated = true; return; }
            // Entities counts every entity visited, including skipped ones and those inside
            // blocks.
            raw.Entities++;
            try
            {
            string layer = LayerOf(entity, parentLayer);
            // Any entity that is not an attribute breaks the chain, so later attributes are no
            // longer attached.
            if (entity is not AttributeEntity) noted = null;

            // ATTDEF는 건너뛴다(정의와 값을 함께 내면 같은 라벨이 두 번 나온다).
            switch (entity)
            {
                // noted is the same list object stored in raw.Ins, so these values appear in that
                // insert's record, up to 8 in total.
                case AttributeEntity attr when noted != null:
                    {
                        var seq = ((attr.Value ?? "").Trim());
                        if (seq.Length > 0 && seq.Length <= 40 && noted.Count < 8)
                        {
                            noted.Add(new[] { attr.Tag ?? "", seq });
                            ctx.Numbers += 2;
                        }
                        break;
                    }
                case Insert ins:
                    {
                        noted = null; // 선행 블록 노트를 비운다
                        var blk = ins.Block;
                        // An INSERT whose block cannot be resolved is skipped, contents included.
                        if (blk == null) break;
                        var p = ins.InsertPoint;
                        if (!Ok(p.X) || !Ok(p.Y) || !Ok(p.Z)) break;
                        string bname;
                        try { bname = blk.Name ?? ""; } catch { bname = ""; }
                        int bn;
                        try { bn = blk.Entities.Count; } catch { bn = 0; }
                        // 비어 있는 외부참조 블록은 이름만 기록한다.
                        if (bn == 0 && (((int)blk.Flags) & (int)(BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) != 0)
                        {
                            // Xref names are kept once each; the List.Contains comparison is
                            // case-sensitive.
                            if (!raw.Xrefs.Contains(bname)) raw.Xrefs.Add(bname);
                            break;
                        }
                        // The insert point is placed with the outer matrix m only, because this
                        // insert's own transform applies to its contents, not to where it sits.
                        var (px, py, pz) = m.Apply(p.X, p.Y, p.Z);
                        // INSERT마다 ATTRIB 값을 최대 8개까지 모은다.
                        var atts = new List<string[]>();
                        foreach (var a in ins.Attributes)
                        {
                            var seq = ((a.Value ?? "").Trim());
                            if (seq.Length > 0 && seq.Length <= 40) atts.Add(new[] { a.Tag ?? "", seq });
                            if (atts.Count >= 8) break;
                        }
                        int li = ctx.Lay(layer);
                        // Ins record layout: x, y, z, layer index, block name, attribute list.
                        raw.Ins.Add(new object[] { px, py, pz, li, bname, atts });
                        noted = atts;
                        ctx.Box(px, py);
                        ctx.Numbers += 6 + atts.Count * 2;
                        // A block with no entities that is not an xref is still recorded as an
                        // insert but has nothing to walk.
                        if (bn == 0) break;
                        // 축척, 회전, 블록 기준점.
                        double sx = ins.XScale, sy = ins.YScale, sz = ins.ZScale, ang = ins.Rotation;
                        // If a scale or the angle is out of range, the insert stays recorded but
                        // its contents are skipped.
                        if (!Ok(sx) || !Ok(sy) || !Ok(sz) || !Ok(ang)) break;
                        double ca = Math.Cos(ang), sa = Math.Sin(ang);
                        var bp = blk.BlockEntity != null ? blk.BlockEntity.BasePoint : new CSMath.XYZ(0, 0, 0);
                        // The linear part is rotation times per-axis scale. Example: sx = 2, sy =
                        // 1, ang = 90° gives A = 0, B = -1, C = 2, D = 0, mapping (x, y) to (-y,
                        // 2x); a negative sx mirrors.
                        var bm = new Xf(ca * sx, -sa * sy, sa * sx, ca * sy, 0, 0, sz, 0);
                        // The linear part is applied to the negated base point so that the block's
                        // base point lands on the insert point. Example: base (5, 0), no scale or
                        // rotation, insert at (100, 50) maps block point (5, 0) to (100, 50).
                        var (nnx, nny, nnz) = bm.Apply(-bp.X, -bp.Y, -bp.Z);
                        bm = new Xf(bm.A, bm.B, bm.C, bm.D, nnx + p.X, nny + p.Y, sz, nnz + p.Z);
                        // m.Mul(bm) applies the block transform first and the outer one second,
                        // and children get this insert's layer to inherit.
                        Walk(blk.Entities, m.Mul(bm), layer, depth + 1, ctx);
                        break;
                    }
                case Point pt:
                    {
                        var l = pt.Location;
                        if (!Ok(l.X) || !Ok(l.Y) || !Ok(l.Z)) break;
                        var (px, py, pz) = m.Apply(l.X, l.Y, l.Z);
                        // Pts is a flat list with stride 4: x, y, z, layer index.
                        raw.Pts.Add(px); raw.Pts.Add(py); raw.Pts.Add(pz);
                        raw.Pts.Add(ctx.Lay(layer));
                        ctx.Box(px, py); ctx.Numbers += 4;
                        break;
                    }
                // Attribute definitions are matched here, ahead of TextEntity, so they are never
                // taken as text labels.
                case AttributeDefinition:
                    break;
                case TextEntity te:
                    {
                        var p = te.InsertPoint;
                        string t = (te.Value ?? "").Trim();
                        // Only labels of 1 to 24 characters containing at least one digit are
                        // kept. Example: "12.35" is kept, while "ROAD" and "" are dropped.
                        if (t.Length == 0 || t.Length > 24 || !t.Any(char.IsDigit)
                            || !Ok(p.X) || !Ok(p.Y)) break;
                        // The text's own Z is discarded, and an out-of-range Z is replaced by 0
                        // before transforming.
                        var (px, py, _) = m.Apply(p.X, p.Y, Ok(p.Z) ? p.Z : 0);
                        // Height is scaled by the accumulated block scale; rotation adds the accumulated rotation.
                        var h = Ok(te.Height) ? te.Height * sc : sc;
                        var tr = (Ok(te.Rotation) ? te.Rotation : 0) + rot;
                        // Txt record layout: x, y, height, layer index, text, rotation in radians.
                        // When a height is invalid it falls back to sc, which is a height of 1
                        // scaled by the blocks.
                        raw.Txt.Add(new object[] { px, py, h, ctx.Lay(layer), t, tr });
                        ctx.Box(px, py); ctx.Numbers += 6;
                        break;
                    }
                case MText mtx:
                    {
                        var p = mtx.InsertPoint;
                        string t;
                        // MTEXT는 형식 코드를 뺀 평문으로 본다.
                        try { t = (mtx.PlainText ?? "").Trim(); } catch { t = (mtx.Value ?? "").Trim(); }
                        // MTEXT uses the same length and digit filter as TEXT.
                        if (t.Length == 0 || t.Length > 24 || !t.Any(char.IsDigit)
                            || !Ok(p.X) || !Ok(p.Y)) break;
                        var (px, py, _) = m.Apply(p.X, p.Y, Ok(p.Z) ? p.Z : 0);
                        var h = Ok(mtx.Height) ? mtx.Height * sc : sc;
                        var tr = (Ok(mtx.Rotation) ? mtx.Rotation : 0) + rot;
                        raw.Txt.Add(new object[] { px, py, h, ctx.Lay(layer), t, tr });
                        ctx.Box(px, py); ctx.Numbers += 6;
                        break;
                    }
                // Arcs are matched ahead of Circle so they are skipped rather than stored as full
                // circles.
                case Arc:
                    break;
                case Circle ci:
                    {
                        var c = ci.Center;
                        if (!Ok(c.X) || !Ok(c.Y) || !Ok(ci.Radius)) break;
                        // The radius is scaled by sc, the square root of the determinant. Example:
                        // sx = 4, sy = 1 gives sc = 2. Circles do not extend the bounding box.
                        double r = ci.Radius * sc;
                        var (px, py, _) = m.Apply(c.X, c.Y, Ok(c.Z) ? c.Z : 0);
                        // Cir is a flat list with stride 4: x, y, radius, layer index.
                        raw.Cir.Add(px); raw.Cir.Add(py); raw.Cir.Add(r); raw.Cir.Add(ctx.Lay(layer));
                        ctx.Numbers += 4;
                        break;
                    }
                case Line ln:
                    {
                        var a = ln.StartPoint; var b = ln.EndPoint;
                        if (!Ok(a.X) || !Ok(a.Y) || !Ok(a.Z) || !Ok(b.X) || !Ok(b.Y) || !Ok(b.Z)) break;
                        var (ax, ay, az) = m.Apply(a.X, a.Y, a.Z);
                        var (cx2, cy2, cz) = m.Apply(b.X, b.Y, b.Z);
                        // Lines with both ends at zero elevation carry no height and are dropped.
                        if (Math.Abs(az) < 1e-9 && Math.Abs(cz) < 1e-9) break;
                        // A single line is stored in the same 7-value layout as a two-vertex
                        // polyline, without going through AddLine.
                        raw.Lin.Add(new[] { (double)ctx.Lay(layer), ax, ay, az, cx2, cy2, cz });
                        ctx.Numbers += 7;
                        break;
                    }
                case LwPolyline lw:
                    {
                        // A lightweight polyline has one elevation for all its vertices, and an
                        // out-of-range elevation becomes 0.
                        double elev = Ok(lw.Elevation) ? lw.Elevation : 0;
                        // The vertex count is checked before invalid vertices are filtered out; if
                        // fewer than two valid ones remain, AddLine drops the result.
                        if (lw.Vertices.Count < 2) break;
                        var flat = new List<double>(lw.Vertices.Count * 3 + 4) { ctx.Lay(layer) };
                        foreach (var v in lw.Vertices)
                        {
                            var q = v.Location;
                            if (!Ok(q.X) || !Ok(q.Y)) continue;
                            var (x, y, z) = m.Apply(q.X, q.Y, elev);
                            flat.Add(x); flat.Add(y); flat.Add(z);
                        }
                        // A closed polyline repeats its first vertex, slots 1 to 3 after the layer
                        // index, at the end.
                        if (lw.IsClosed && flat.Count >= 7) { flat.Add(flat[1]); flat.Add(flat[2]); flat.Add(flat[3]); }
                        AddLine(flat, ctx);
                        break;
                    }
                case Polyline2D p2:
                    {
                        var flat = new List<double> { ctx.Lay(layer) };
                        double dflt = Ok(p2.Elevation) ? p2.Elevation : 0;
                        foreach (var v in p2.Vertices)
                        {
                            var q = v.Location;
                            // A vertex's own Z is used unless it is zero or out of range, in which
                            // case the polyline's elevation is used.
                            double den = Math.Abs(q.Z) > 1e-9 && Ok(q.Z) ? q.Z : dflt;
                            if (!Ok(q.X) || !Ok(q.Y)) continue;
                            var (x, y, z) = m.Apply(q.X, q.Y, den);
                            flat.Add(x); flat.Add(y); flat.Add(z);
                        }
                        AddLine(flat, ctx);
                        break;
                    }
                case Polyline3D p3:
                    {
                        var flat = new List<double> { ctx.Lay(layer) };
                        foreach (var v in p3.Vertices)
                        {
                            var q = v.Location;
                            // A 3D polyline vertex needs a valid Z as well as valid X and Y.
                            if (!Ok(q.X) || !Ok(q.Y) || !Ok(q.Z)) continue;
                            var (x, y, z) = m.Apply(q.X, q.Y, q.Z);
                            flat.Add(x); flat.Add(y); flat.Add(z);
                        }
                        AddLine(flat, ctx);
                        break;
                    }
                case Face3D f3:
                    {
                        var pts = new[] { f3.FirstCorner, f3.SecondCorner, f3.ThirdCorner, f3.FourthCorner };
                        // Only faces whose four corners are all finite and in range.
                        if (!pts.All(q => Ok(q.X) && Ok(q.Y) && Ok(q.Z))) break;
                        foreach (var q in pts) { var (x,y,z) = m.Apply(q.X,q.Y,q.Z); raw.Fac.Add(x); raw.Fac.Add(y); raw.Fac.Add(z); }
                        // Fac is a flat list with stride 13: four x,y,z corners followed by the
                        // layer index.
                        raw.Fac.Add(ctx.Lay(layer)); ctx.Numbers += 13;
                        break;
                    }
            }
            }
            catch (Exception)
            {
                // A single exotic entity must not abort the job; skip it and keep walking.
            }
        }
    }

    /// <summary>
    /// INSERT block transform as a 2-D affine plus vertical scale and elevation:
    /// x' = A·x + B·y + Tx, y' = C·x + D·y + Ty, z' = Sz·z + Tz.
    /// Encodes XSCALE/YSCALE, ROTATION and the block base-point translation.
    /// <see cref="Scale"/> = √|det|.
    /// </summary>
    private readonly struct Xf
    {
        /// <summary>
        /// A, B, C, D form the plan 2×2 matrix with translation Tx, Ty; Sz and Tz act on z alone,
        /// so z never mixes with x or y.
        /// </summary>
        public readonly double A, B, C, D, Tx, Ty, Sz, Tz;
        public Xf(double a, double b, double c, double d, double tx, double ty, double sz, double tz)
        { A = a; B = b; C = c; D = d; Tx = tx; Ty = ty; Sz = sz; Tz = tz; }
        public (double x, double y, double z) Apply(double x, double y, double z) =>
            (A * x + B * y + Tx, C * x + D * y + Ty, Sz * z + Tz);
        /// <summary>inner를 먼저, 그다음 this를 적용하는 합성(this∘inner) — 블록 트리 누적.</summary>
        public Xf Mul(in Xf inner) => new(
            A * inner.A + B * inner.C, A * inner.B + B * inner.D,
            C * inner.A + D * inner.C, C * inner.B + D * inner.D,
            A * inner.Tx + B * inner.Ty + Tx, C * inner.Tx + D * inner.Ty + Ty,
            Sz * inner.Sz, Sz * inner.Tz + Tz);
        /// <summary>
        /// Example: sx = 2, sy = 8 gives det 16 and Scale 4; a rotation leaves the determinant
        /// unchanged.
        /// </summary>
        public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
        /// <summary>
        /// This is the angle of the transformed x-axis in radians. Example: sx = -1 with no
        /// rotation gives A = -1, C = 0, so Rotation is π.
        /// </summary>
        public double Rotation => Math.Atan2(C, A);
        public static readonly Xf Identity = new(1, 0, 0, 1, 0, 0, 1, 0);
    }

    /// <summary>
    /// One Ctx is passed through the whole recursion, so the layer table, box and number budget
    /// cover the entire drawing.
    /// </summary>
    private sealed class Ctx
    {
        public readonly TerrainCadRaw Raw;
        public long Numbers;
        /// <summary>
        /// Layer lookup ignores case, so "Top" and "TOP" share one index and Raw.Layers keeps
        /// whichever spelling came first.
        /// </summary>
        public readonly Dictionary<string, int> LayerIdx =
            new(StringComparer.OrdinalIgnoreCase);
        public double Bx0 = double.PositiveInfinity, By0 = double.PositiveInfinity,
            Bx1 = double.NegativeInfinity, By1 = double.NegativeInfinity;
        public Ctx(TerrainCadRaw raw) => Raw = raw;
        /// <summary>
        /// The limit is the number of stored doubles, as counted through Numbers.
        /// </summary>
        public bool Full => Numbers > 1500000;
        /// <summary>
        /// Indices are handed out in order of first use, so Raw.Layers[i] is the name for index i.
        /// </summary>
        public int Lay(string n)
        {
            if (string.IsNullOrEmpty(n)) n = "0";
            if (!LayerIdx.TryGetValue(n, out int i))
            {
                i = Raw.Layers.Count;
                Raw.Layers.Add(n);
                LayerIdx[n] = i;
            }
            return i;
        }
        /// <summary>
        /// Only the plan x and y extend the box.
        /// </summary>
        public void Box(double x, double y)
        {
            if (x < Bx0) Bx0 = x; if (y < By0) By0 = y;
            if (x > Bx1) Bx1 = x; if (y > By1) By1 = y;
        }
    }
}
