/*
 * Reads a DWG or DXF drawing with ACadSharp and turns it into an editable title block template.
 * Read picks the model or paper space with the most non-viewport entities. Walk then flattens it,
 * nested inserts included, into a shared Raw accumulator of lines, solid fills, image rectangles,
 * text fragments and top-level viewports, all in drawing units with Y pointing up. Build maps
 * everything onto a millimetre page with its origin at the top-left, choosing an ISO sheet from a
 * viewport or from the bounding box, and loads the images. It then runs the text pipeline in a
 * fixed order: merge fragments into runs, find the frame, assign cells, guess field keys from
 * labels and placeholders, join paragraphs, size multi-line fields and add empty fields under bare
 * labels.
 */
namespace GalvoFen.Anim4D;

using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

/// <summary>
/// Đọc khung tên từ bản vẽ DWG/DXF. Giữ nét, vùng tô, chữ (font/đậm), ảnh (giữ tên file);
/// viewport khớp khổ ISO xác định trang giấy. Đoán trường từ nhãn; người dùng tự chỉnh lại.
/// </summary>
public static class SiteTitleBlockReader
{
    /// <summary>
    /// Guards every coordinate, scale, angle and size read from the file: it accepts only finite
    /// values below 1e12 in magnitude, so NaN, infinite or absurd numbers are skipped instead of
    /// stretching the bounding box.
    /// </summary>
    static bool Ok(double v) => double.IsFinite(v) && Math.Abs(v) < 1e12;

    /// <summary>loadImage(path, pxW, pxH) trả về data:URL — dùng khi bộ đọc ảnh chính lỗi. pxW/pxH = cỡ đích ở 400 dpi theo mm, để renderer lấy mẫu không bị nhòe.</summary>
    public static SiteTitleBlock Read(string path, Func<string, int, int, string>? loadImage)
    {
        // The extension is compared in lower case, so ".DWG" also goes to DwgReader; every other
        // extension is read as DXF.
        var doc = Path.GetExtension(path).ToLowerInvariant() == ".dwg"
            ? DwgReader.Read(path)
            : DxfReader.Read(path);
        // khối khung tên là khối Model/Paper space có nhiều đối tượng nhất
        BlockRecord? best = null;
        int bestN = 0;
        // Candidates are only blocks whose names start with *Model_Space or *Paper_Space, so
        // numbered layouts count too. The strict ">" keeps the first block found when two have the
        // same count.
        foreach (var b in doc.BlockRecords)
        {
            // A record whose name cannot be read is skipped rather than aborting the whole scan.
            string bn; try { bn = b.Name ?? ""; } catch { continue; }
            if (!bn.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                && !bn.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)) continue;
            int n;
            // Viewports are left out of the count so that a layout holding nothing but its
            // viewport cannot win. If counting throws, that space counts as zero.
            try { n = b.Entities.Count(e => e is not Viewport); } catch { n = 0; }
            if (n > bestN) { bestN = n; best = b; }
        }
        if (best == null || bestN == 0)
            throw new InvalidOperationException("Bản vẽ không có đối tượng nào.");

        var raw = new Raw();
        // The walk starts from the identity transform with no parent layer at depth 0, so the
        // chosen space's own coordinates become the raw drawing units.
        Walk(best.Entities, Xf.Identity, null, 0, raw, doc);

        // A drawing that yields only fills, images or viewports is rejected, because the later
        // steps need at least one stroke or text.
        if (raw.Lines.Count == 0 && raw.Texts.Count == 0)
            throw new InvalidOperationException("Không thấy nét, chữ nào trong bản vẽ.");

        double unit = UnitMm(doc);
        // The id is "tb_" followed by the first 10 hex digits of a dash-free GUID. The name and
        // source both come from the file name.
        var tb = new SiteTitleBlock
        {
            Id = "tb_" + Guid.NewGuid().ToString("N")[..10],
            Name = Path.GetFileNameWithoutExtension(path),
            Source = Path.GetFileName(path)
        };
        Build(tb, raw, unit, path, loadImage);
        return tb;
    }

    /// <summary>
    /// Returns millimetres per drawing unit from the header's insertion units, e.g. Meters gives
    /// 1000, so a 0.42-unit line becomes 420 mm. Unitless and any unlisted unit fall back to 1, as
    /// does a header that throws on access.
    /// </summary>
    static double UnitMm(CadDocument doc)
    {
        try
        {
            return doc.Header.InsUnits switch
            {
                ACadSharp.Types.Units.UnitsType.Millimeters => 1,
                ACadSharp.Types.Units.UnitsType.Centimeters => 10,
                ACadSharp.Types.Units.UnitsType.Meters => 1000,
                ACadSharp.Types.Units.UnitsType.Inches => 25.4,
                ACadSharp.Types.Units.UnitsType.Feet => 304.8,
                _ => 1
            };
        }
        catch { return 1; }
    }

    /// <summary>Lineweight 1/100mm. -1=BYLAYER, -2=BYBLOCK → lấy từ layer.</summary>
    static double LwOf(ACadSharp.Entities.Entity e, Layer? parentLayer)
    {
        int lw;
        // The line weight enum is read as an integer in hundredths of a millimetre; if reading
        // throws, it is treated like -1 so that the layer decides.
        try { lw = (int)e.LineWeight; } catch { lw = -1; }
        if (lw == -1 || lw == -2)
        {
            // lấy lw của layer (layer "0" trong block → dùng layer của insert)
            Layer? l = null;
            try { l = e.Layer; } catch { }
            // Inside a block, layer "0" stands for the layer of the insert that placed it, so the
            // insert's layer supplies the weight.
            if (l != null && l.Name == "0" && parentLayer != null) l = parentLayer;
            // With no layer at all, -3 is used, which the check below turns into the default.
            try { lw = l != null ? (int)l.LineWeight : -3; } catch { lw = -3; }
        }
        // Any zero or negative result (default weight, unresolved layer) becomes 0.25 mm. Other
        // values are converted and clamped to 0.05–2.0 mm, e.g. 35 → 0.35 and 211 → 2.0.
        if (lw <= 0) return 0.25;
        return Math.Clamp(lw / 100.0, 0.05, 2.0);
    }

    /// <summary>
    /// Resolves the effective layer. An entity on layer "0", or one with no layer, takes the parent
    /// insert's layer when there is one. At the top level the parent is null, so "0" stays as it
    /// is.
    /// </summary>
    static Layer? LayerObj(ACadSharp.Entities.Entity e, Layer? parent)
    {
        Layer? L = null;
        try { L = e.Layer; } catch { }
        // entity trong khối nặc danh (*U) / block lồng có thể trả layer "0" — dùng layer của insert
        if (L == null || L.Name == "0") { if (parent != null) return parent; }
        return L;
    }

    /// <summary>
    /// Recursive flattener. It transforms each entity by m into top-level drawing units and appends
    /// the result to raw. Nesting stops below depth 8. raw.Count is shared across all recursion
    /// levels, so after 200000 entities every level returns. Each entity is handled inside its own
    /// try, so one malformed entity is dropped without losing the rest.
    /// </summary>
    static void Walk(IEnumerable<ACadSharp.Entities.Entity> entities, Xf m, Layer? parentLayer, int depth, Raw raw, CadDocument doc)
    {
        if (depth > 8) return;
        foreach (var e in entities)
        {
            if (raw.Count > 200000) return;
            // The count includes every entity visited, including entities that are then skipped or
            // that fail.
            raw.Count++;
            try
            {
            var layer = LayerObj(e, parentLayer);
            bool on = true, plot = true;
            // Entities on layers that are off or frozen are skipped entirely. The layer's plot
            // flag only marks text as NoPlot; strokes and fills on non-plotting layers are still
            // kept.
            try { if (layer != null) { on = layer.IsOn && !layer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Frozen); plot = layer.PlotFlag; } } catch { }
            if (!on) continue;
            string lname = layer?.Name ?? "0";
            // The transform's scale, sqrt(|det|), is used to scale polyline constant widths.
            double kind = m.Scale;

            switch (e)
            {
                case Viewport vp:
                    // Only viewports in the chosen space itself are collected, and only with a
                    // positive width. Their size and centre are stored untransformed, for the
                    // paper match in Build.
                    if (depth == 0 && Ok(vp.Width) && Ok(vp.Height) && vp.Width > 0)
                        raw.Viewports.Add((vp.Width, vp.Height, vp.Center.X, vp.Center.Y));
                    break;
                // Builds the insert's local transform: scale by XScale/YScale, rotate by Rotation
                // (used as radians), then translate so that the block's base point lands on the
                // insertion point. Example: base (10,0), scale 2, rotation 0, insert at (100,50)
                // gives lp = (-20,0) and Tx = 80, so block point (10,0) maps to (100,50).
                case Insert ins:
                {
                    var blk = ins.Block;
                    if (blk == null) break;
                    var p = ins.InsertPoint;
                    double sx = ins.XScale, sy = ins.YScale, rot = ins.Rotation;
                    if (!Ok(p.X) || !Ok(p.Y) || !Ok(sx) || !Ok(sy) || !Ok(rot)) break;
                    double ca = Math.Cos(rot), sa = Math.Sin(rot);
                    var bp = blk.BlockEntity != null ? blk.BlockEntity.BasePoint : new CSMath.XYZ(0, 0, 0);
                    var local = new Xf(ca * sx, -sa * sy, sa * sx, ca * sy, 0, 0);
                    var lp = local.Apply(-bp.X, -bp.Y);
                    local = new Xf(local.A, local.B, local.C, local.D, lp.Item1 + p.X, lp.Item2 + p.Y);
                    // Mul applies local first and then the outer transform m, so nested blocks
                    // compose from the inside out.
                    var next = m.Mul(local);
                    // Attribute definitions in the block are skipped, because the insert's own
                    // attributes below carry the filled-in values.
                    Walk(blk.Entities.Where(x => x is not AttributeDefinition), next, layer, depth + 1, raw, doc);
                    foreach (var att in ins.Attributes)
                    {
                        // Attributes are placed with the outer transform m, not next, so their
                        // stored positions are taken as already being in the insert's parent
                        // coordinates. The tag is kept so that the text later becomes a
                        // placeholder field that never merges with neighbours.
                        var f = TextFrag(att, m, lname, att.Value ?? "", doc);
                        if (f != null) { f.Tag = att.Tag ?? ""; f.NoPlot = !plot; raw.Texts.Add(f); }
                    }
                    break;
                }
                // Stray attribute definitions are ignored at every level.
                case AttributeDefinition:
                    break;
                case ACadSharp.Entities.Line ln:
                {
                    var a = m.Apply(ln.StartPoint.X, ln.StartPoint.Y);
                    var b = m.Apply(ln.EndPoint.X, ln.EndPoint.Y);
                    if (!Ok(a.Item1) || !Ok(a.Item2) || !Ok(b.Item1) || !Ok(b.Item2)) break;
                    // Stored as [x0, y0, x1, y1, width in mm]; every stroke type ends up in this
                    // same five-number form.
                    raw.Lines.Add(new[] { a.Item1, a.Item2, b.Item1, b.Item2, LwOf(e, parentLayer) });
                    break;
                }
                // Each vertex's bulge is expanded into arc points through Bulge. An open polyline
                // adds its last vertex directly. A closed one also draws the segment from the last
                // vertex back to the first. Vertices with bad coordinates are skipped.
                case LwPolyline lw:
                {
                    var pts = new List<(double, double)>();
                    var vs = lw.Vertices;
                    int n = vs.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var v1 = vs[i].Location;
                        if (!Ok(v1.X) || !Ok(v1.Y)) continue;
                        bool last = i == n - 1;
                        if (last && !lw.IsClosed) { pts.Add(m.Apply(v1.X, v1.Y)); break; }
                        var v2 = vs[(i + 1) % n].Location;
                        Bulge(pts, v1.X, v1.Y, v2.X, v2.Y, vs[i].Bulge, m, last && lw.IsClosed);
                    }
                    double lww = LwOf(e, parentLayer);
                    // A non-zero constant width, scaled by the transform, replaces the line weight
                    // when it is larger, e.g. width 0.5 inside an insert scaled ×2 gives 1.0.
                    try { if (lw.ConstantWidth > 0) lww = Math.Max(lww, lw.ConstantWidth * kind); } catch { }
                    AddPath(raw, pts, lww);
                    break;
                }
                // For these polylines only vertex positions are used; no bulges are applied. A
                // closed one with more than two points is closed by repeating its first point.
                case Polyline2D pl:
                {
                    var pts = new List<(double, double)>();
                    foreach (var v in pl.Vertices)
                    {
                        var l = v.Location;
                        if (!Ok(l.X) || !Ok(l.Y)) continue;
                        pts.Add(m.Apply(l.X, l.Y));
                    }
                    if (pl.IsClosed && pts.Count > 2) pts.Add(pts[0]);
                    AddPath(raw, pts, LwOf(e, parentLayer));
                    break;
                }
                case ACadSharp.Entities.Arc arc:
                {
                    double a0 = arc.StartAngle, a1 = arc.EndAngle;
                    // Angles are in radians and the arc runs counter-clockwise, so an end angle at
                    // or below the start is pushed up by 2π. Equal angles therefore give a full
                    // circle.
                    if (a1 <= a0) a1 += Math.PI * 2;
                    // One segment per 7.5° (π/24), clamped to 2–96, e.g. a 90° arc gives 12
                    // segments and 13 points.
                    int segs = Math.Clamp((int)Math.Ceiling((a1 - a0) / (Math.PI / 24)), 2, 96);
                    var pts = new List<(double, double)>();
                    for (int i = 0; i <= segs; i++)
                    {
                        double ang = a0 + (a1 - a0) * i / segs;
                        pts.Add(m.Apply(arc.Center.X + arc.Radius * Math.Cos(ang), arc.Center.Y + arc.Radius * Math.Sin(ang)));
                    }
                    AddPath(raw, pts, LwOf(e, parentLayer));
                    break;
                }
                case ACadSharp.Entities.Circle ci:
                {
                    var pts = new List<(double, double)>();
                    // A fixed 48 segments; point 48 repeats point 0, which closes the ring.
                    for (int i = 0; i <= 48; i++)
                    {
                        double ang = Math.PI * 2 * i / 48;
                        pts.Add(m.Apply(ci.Center.X + ci.Radius * Math.Cos(ang), ci.Center.Y + ci.Radius * Math.Sin(ang)));
                    }
                    AddPath(raw, pts, LwOf(e, parentLayer));
                    break;
                }
                case Solid so:
                {
                    // The corners are taken in the order 1, 2, 4, 3 because a solid's third and
                    // fourth corners are stored crosswise; this order walks the outline. The fill
                    // is stored as a flat x,y array of 8 numbers.
                    var cs = new[] { so.FirstCorner, so.SecondCorner, so.FourthCorner, so.ThirdCorner };
                    var q = new List<double>();
                    foreach (var c in cs)
                    {
                        var pp = m.Apply(c.X, c.Y);
                        q.Add(pp.Item1); q.Add(pp.Item2);
                    }
                    raw.Fills.Add(q.ToArray());
                    break;
                }
                case Hatch hh:
                {
                    // Only solid hatches are kept. Each boundary path becomes its own polygon, and
                    // edge types other than line, polyline and arc add no points.
                    if (!hh.IsSolid) break;
                    foreach (var path in hh.Paths)
                    {
                        var pts = new List<(double, double)>();
                        foreach (var edge in path.Edges)
                        {
                            switch (edge)
                            {
                                case ACadSharp.Entities.Hatch.BoundaryPath.Line el:
                                    // The start point is added only for the first edge, since each
                                    // following edge starts where the previous one ended.
                                    if (pts.Count == 0) pts.Add(m.Apply(el.Start.X, el.Start.Y));
                                    pts.Add(m.Apply(el.End.X, el.End.Y));
                                    break;
                                case ACadSharp.Entities.Hatch.BoundaryPath.Polyline epl:
                                {
                                    var vs = epl.Vertices;
                                    int n = vs.Count;
                                    for (int i = 0; i < n; i++)
                                    {
                                        if (i == n - 1 && !epl.IsClosed) { pts.Add(m.Apply(vs[i].X, vs[i].Y)); break; }
                                        var v2 = vs[(i + 1) % n];
                                        // Here the vertex's Z component is passed to Bulge as the
                                        // bulge value.
                                        Bulge(pts, vs[i].X, vs[i].Y, v2.X, v2.Y, vs[i].Z, m, false);
                                    }
                                    break;
                                }
                                case ACadSharp.Entities.Hatch.BoundaryPath.Arc ea:
                                {
                                    double a0 = ea.StartAngle, a1 = ea.EndAngle;
                                    // For clockwise edges both angles are negated; the end is then
                                    // pushed up by 2π when it is below the start, and the points
                                    // are swept with the same 7.5° rule as plain arcs.
                                    if (!ea.CounterClockWise) { a0 = -a0; a1 = -a1; }
                                    if (a1 < a0) a1 += Math.PI * 2;
                                    int segs0 = Math.Clamp((int)Math.Ceiling((a1 - a0) / (Math.PI / 24)), 2, 96);
                                    for (int i = 0; i <= segs0; i++)
                                    {
                                        double ang = a0 + (a1 - a0) * i / segs0;
                                        pts.Add(m.Apply(ea.Center.X + ea.Radius * Math.Cos(ang), ea.Center.Y + ea.Radius * Math.Sin(ang)));
                                    }
                                    break;
                                }
                            }
                        }
                        // Fewer than three points cannot enclose an area, so such paths are
                        // dropped.
                        if (pts.Count >= 3)
                        {
                            var coords = new double[pts.Count * 2];
                            for (int i = 0; i < pts.Count; i++) { coords[2 * i] = pts[i].Item1; coords[2 * i + 1] = pts[i].Item2; }
                            raw.Fills.Add(coords);
                        }
                    }
                    break;
                }
                // An image is reduced to the axis-aligned box around two transformed corners: the
                // insertion point, and the insertion point plus U times the pixel width plus V
                // times the pixel height. Any rotation is lost; the file name from the image
                // definition is kept.
                case RasterImage ri:
                {
                    var p = ri.InsertPoint;
                    var u = ri.UVector;       // hướng +1 đơn vị px
                    var v = ri.VVector;       // hướng +1 đơn vị py
                    var sz = ri.Size;
                    // Writing !(x > 0) also rejects NaN sizes, not only zero and negative ones.
                    if (!Ok(p.X) || !Ok(p.Y) || !(sz.X > 0) || !(sz.Y > 0)) break;
                    var c00 = m.Apply(p.X, p.Y);
                    var c11 = m.Apply(p.X + u.X * sz.X + v.X * sz.Y, p.Y + u.Y * sz.X + v.Y * sz.Y);
                    string srcName = "";
                    try { srcName = ri.Definition?.FileName ?? ""; } catch { }
                    raw.Images.Add((Math.Min(c00.Item1, c11.Item1), Math.Min(c00.Item2, c11.Item2),
                        Math.Abs(c11.Item1 - c00.Item1), Math.Abs(c11.Item2 - c00.Item2), srcName));
                    break;
                }
                case MText mt:
                {
                    // chữ nhiều dòng — tách thành các Frag, gắn NoPlot theo layer
                    foreach (var f in MTextFrags(mt, m, lname, doc))
                    {
                        f.NoPlot = !plot;
                        raw.Texts.Add(f);
                    }
                    break;
                }
                // This case sits before TextEntity because an AttributeEntity is also a
                // TextEntity; in the opposite order attributes would lose their Tag.
                case AttributeEntity att:
                {
                    var f = TextFrag(att, m, lname, att.Value ?? "", doc);
                    if (f != null) { f.Tag = att.Tag ?? ""; f.NoPlot = !plot; raw.Texts.Add(f); }
                    break;
                }
                case TextEntity te:
                {
                    var f = TextFrag(te, m, lname, te.Value ?? "", doc);
                    if (f != null) { f.NoPlot = !plot; raw.Texts.Add(f); }
                    break;
                }
            }
            }
            catch (Exception) { /* bỏ qua entity lỗi */ }
        }
    }

    /// <summary>
    /// Appends the points of one polyline segment from p to q whose bulge equals tan(θ/4). The
    /// start is added only when the list is empty, so consecutive segments share endpoints. The
    /// centre sits on the chord's left normal at r·cos(θ/2) from the midpoint. A negative bulge
    /// makes θ and r negative and flips both side and direction. Example: bulge 1, chord 10 gives θ
    /// = π, r = 5, centre at the midpoint, 24 segments.
    /// </summary>
    static void Bulge(List<(double x, double y)> pts, double px, double py, double qx, double qy, double bulge, Xf m, bool closeLast)
    {
        if (pts.Count == 0) pts.Add(m.Apply(px, py));
        // A zero, tiny or invalid bulge means a straight segment, as does a chord of almost zero
        // length below.
        if (!Ok(bulge) || Math.Abs(bulge) < 1e-9)
        {
            pts.Add(m.Apply(qx, qy));          // đường thẳng
            return;
        }
        double theta = 4 * Math.Atan(bulge);                  // góc cung
        double dxp = qx - px, dyp = qy - py;
        double d = Math.Sqrt(dxp * dxp + dyp * dyp);
        if (d < 1e-12) { pts.Add(m.Apply(qx, qy)); return; }
        double r = d / (2 * Math.Sin(theta / 2));
        double mx = (px + qx) / 2, my = (py + qy) / 2;
        double dist = r * Math.Cos(theta / 2);
        double nx = -dyp / d, ny = dxp / d;                   // pháp tuyến đơn vị
        double cxo = mx + nx * dist, cyo = my + ny * dist;    // tâm cung
        double a0 = Math.Atan2(py - cyo, px - cxo);
        // Same 7.5° step as arcs but capped at 64; the sweep starts at p's angle about the centre
        // and ends on q.
        int segs = Math.Clamp((int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 24)), 2, 64);
        for (int i = 1; i <= segs; i++)
        {
            double ang = a0 + theta * i / segs;
            pts.Add(m.Apply(cxo + Math.Abs(r) * Math.Cos(ang), cyo + Math.Abs(r) * Math.Sin(ang)));
        }
    }

    /// <summary>
    /// Turns a point chain into separate line records of equal width. Pieces shorter than 1e-9 on
    /// both axes are dropped, and fewer than two points add nothing.
    /// </summary>
    static void AddPath(Raw raw, List<(double x, double y)> pts, double lw)
    {
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1]; var b = pts[i];
            if (Math.Abs(a.x - b.x) < 1e-9 && Math.Abs(a.y - b.y) < 1e-9) continue;
            raw.Lines.Add(new[] { a.x, a.y, b.x, b.y, lw });
        }
    }

    /// <summary>(font, bold, width factor) của text style — font không nhận ra → giữ Arial.</summary>
    static (string font, bool bold, double widthFactor) StyleOf(TextStyle? st)
    {
        // Any failure reading the style leaves Arial, not bold, and a width factor of 1.
        string font = "Arial"; bool bold = false; double wf = 1;
        if (st == null) return (font, bold, wf);
        try
        {
            var file = (st.Filename ?? "").ToLowerInvariant();
            var nm = (st.Name ?? "").ToLowerInvariant();
            font = FontFromFile(file, nm);
            // Bold is guessed from file or style names, e.g. "arialbd.ttf", a name ending in
            // "b.ttf", or a style name with "_b" or "bold". The TrueType bold flag can also turn
            // it on, but never off.
            bold = file.Contains("bd") || file.EndsWith("b.ttf") || nm.EndsWith("_b") || nm.Contains("_b_") || nm.Contains("bold");
            try { bold |= st.TrueType.HasFlag(FontFlags.Bold); } catch { }
            // Width factors outside 0.2–3 are ignored and 1 is kept.
            if (Ok(st.Width) && st.Width > 0.2 && st.Width < 3) wf = st.Width;
        }
        catch { }
        return (font, bold, wf);
    }

    /// <summary>
    /// Expects lower-case input and returns the first family whose name appears in file plus style
    /// name; "arialn" is tested after the other families, and anything unmatched is Arial. Example:
    /// "timesbd.ttf" gives Times New Roman.
    /// </summary>
    static string FontFromFile(string file, string name)
    {
        string key = file + " " + name;
        return key.Contains("segoe") ? "Segoe UI" : key.Contains("times") ? "Times New Roman"
            : key.Contains("calibri") ? "Calibri" : key.Contains("tahoma") ? "Tahoma"
            : key.Contains("verdana") ? "Verdana" : key.Contains("cambria") ? "Cambria"
            : key.Contains("arialn") || key.Contains("arial narrow") ? "Arial Narrow" : "Arial";
    }

    /// <summary>Mã định dạng MText/TextEntity → (văn bản thuần, font override, bold override, width factor override).</summary>
    static (string text, string? font, bool? bold, double? wf) Plain(string v)
    {
        string? font = null; bool? bold = null; double? wf = null;
        var wm = RxWf.Match(v);
        // Only a \W value strictly between 0.2 and 3 is kept, e.g. "\W0.8;" gives 0.8.
        if (wm.Success && double.TryParse(wm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var wfv) && wfv > 0.2 && wfv < 3) wf = wfv;
        var fm = RxFont.Match(v);
        if (fm.Success)
        {
            var f = fm.Groups[1].Value.Trim();
            if (f.Length > 0) font = FontFromFile(f.ToLowerInvariant(), "");
            var flags = fm.Groups[2].Value;
            if (flags.Contains("|b1")) bold = true;
            else if (flags.Contains("|b0")) bold = false;
        }
        var sb = new StringBuilder();
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            // Unescaped braces only group formatting, so they are dropped; literal braces come
            // through the \{ and \} codes below.
            if (c == '{' || c == '}') continue;
            if (c != '\\' || i + 1 >= v.Length) { sb.Append(c); continue; }
            char d = v[i + 1];
            switch (d)
            {
                case 'U':
                case 'u':
                    // \U+xxxx — ký tự Unicode (chữ tiếng Việt)
                    if (i + 7 <= v.Length && v[i + 2] == '+'
                        && int.TryParse(v.AsSpan(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cp))
                    {
                        sb.Append((char)cp);
                        i += 6;
                    }
                    else i++;
                    break;
                case 'P': sb.Append('\n'); i++; break;
                case '~': sb.Append(' '); i++; break;
                case '\\': case '{': case '}': sb.Append(d); i++; break;
                case 'A' or 'C' or 'F' or 'a' or 'c' or 'f' or 'h' or 'H' or 'Q' or 'T' or 'W' or 'p' or 'q' or 't' or 'w':
                {   // \A1; \H..; \C..; \Q..; \T..; \W..; \p..; \F..; \f..; \h..; \c..; \a..; \q..; \t..; \w....;
                    // Codes with a parameter run up to the next ';'. Setting i to the semicolon
                    // lets the loop's i++ step past it; with no ';' the rest of the string is
                    // discarded.
                    int semi = v.IndexOf(';', i + 2);
                    i = semi < 0 ? v.Length : semi;
                    break;
                }
                case 'S': // \S^/#; — xếp chồng tử/mẫu
                {
                    // A stacked fraction keeps its upper and lower parts joined by '/', e.g.
                    // "\S1^2;" gives "1/2".
                    int semi = v.IndexOf(';', i + 2);
                    if (semi < 0) { i = v.Length; break; }
                    var s = v.AsSpan(i + 2, semi - i - 2);
                    sb.Append(s.ToString().Replace('^', '/').Replace('#', '/'));
                    i = semi;
                    break;
                }
                case 'L' or 'O' or 'K' or 'l' or 'o' or 'k' or 'N' or 'n':
                    // Underline, overline and strike toggles and the column break have no visible
                    // text, so the pair is dropped.
                    i++; break; // \L \O \K (gạch chân/gạch ngang) \N \n
                default:
                    // An unknown code keeps its letter and drops only the backslash.
                    sb.Append(d); i++; break;
            }
        }
        return (sb.ToString(), font, bold, wf);
    }

    /// <summary>MText (nhiều dòng) → các Frag; căn theo rectangle width + attachment point.</summary>
    static IEnumerable<Frag> MTextFrags(MText mt, Xf m, string layer, CadDocument doc)
    {
        var ip = mt.InsertPoint;
        if (!Ok(ip.X) || !Ok(ip.Y)) yield break;
        var (plain, fFont, fBold, fWf) = Plain(mt.Value ?? "");
        var (font, bold, wf) = StyleOf(mt.Style);
        if (fFont != null) font = fFont;
        if (fBold != null) bold = fBold.Value;
        double wfac = fWf ?? wf;
        var lines = plain.Split('\n');
        if (lines.All(s => s.Length == 0)) yield break;
        double kind = m.Scale;
        // Height defaults to 2.5 when missing and is scaled by the transform, like the text
        // entities below.
        double h = (Ok(mt.Height) && mt.Height > 0 ? mt.Height : 2.5) * kind;
        // Rotation is stored in degrees: the entity's angle plus the rotation of the insert
        // transform.
        double rot = ((Ok(mt.Rotation) ? mt.Rotation : 0) + m.Rotation) * 180 / Math.PI;
        double rw = Ok(mt.RectangleWidth) ? mt.RectangleWidth * kind : 0;
        // Lines are spaced 5/3 of the text height, times the spacing factor, e.g. h = 2.5 at
        // factor 1 gives about 4.17.
        double pitch = 5.0 / 3.0 * h * (Ok(mt.LineSpacing) && mt.LineSpacing > 0 ? mt.LineSpacing : 1.0);
        int n = lines.Length;
        // attachment: 1-9, cột trái/giữa/phải × hàng trên/giữa/dưới
        int ap = (int)mt.AttachmentPoint;
        // Attachment points 1–9 split into a column (0 left, 1 centre, 2 right) and a row (0 top,
        // 1 middle, 2 bottom).
        int col = (ap - 1) % 3, arow = (ap - 1) / 3; // 0 trên,1 giữa,2 dưới
        var (x0, yRef) = m.Apply(ip.X, ip.Y);
        double block = h + (n - 1) * pitch;
        // Finds the top of the block from the row. Example: h = 2.5, three lines, bottom row at y
        // = 0 gives block ≈ 10.83, so the lines' tops sit at 10.83, 6.67 and 2.5.
        double top = arow == 0 ? yRef : arow == 1 ? yRef + block / 2 : yRef + block;
        for (int i = 0; i < n; i++)
        {
            var line = lines[i];
            if (line.Length == 0) continue;
            // Lines of blanks are skipped when there are several lines, but i still advances, so
            // the lines below keep their position.
            if (line.Trim().Length == 0 && n > 1) continue;
            double w = rw > 0 && n == 1 ? rw : EstimateW(line, h, 1);
            double x = col == 0 ? x0 : col == 1 ? x0 - w / 2 : x0 - w;
            yield return new Frag { X = x, Y = top - i * pitch, W = w, H = h, Rot = rot, Wf = wfac,
                S = line, Bold = bold, Font = font, Layer = layer, Al = col == 0 ? "l" : col == 1 ? "c" : "r" };
        }
    }

    /// <summary>
    /// Builds one fragment for TEXT or ATTRIB, or returns null for blank text. The %% codes become
    /// Ø, ° and ±, while the underline and overline toggles are removed. The width factor comes
    /// from the style, then the entity's own factor if it lies within range, then an inline \W.
    /// </summary>
    static Frag? TextFrag(TextEntity t, Xf m, string layer, string value, CadDocument doc)
    {
        var (text, tf, tb2, twf) = Plain(value);
        string content = text.Replace("%%c", "Ø").Replace("%%C", "Ø").Replace("%%d", "°")
            .Replace("%%D", "°").Replace("%%p", "±").Replace("%%P", "±")
            .Replace("%%u", "").Replace("%%U", "").Replace("%%o", "").Replace("%%O", "");
        if (content.Trim().Length == 0) return null;
        var (font, bold, wf) = StyleOf(t.Style);
        if (tf != null) font = tf;
        if (tb2 != null) bold = tb2.Value;
        if (Ok(t.WidthFactor) && t.WidthFactor > 0.2 && t.WidthFactor < 3) wf = t.WidthFactor;
        if (twf != null) wf = twf.Value; // \W trong chuỗi ghi đè style
        double kind = m.Scale;
        double h = (Ok(t.Height) && t.Height > 0 ? t.Height : 2.5) * kind;
        double rot = ((Ok(t.Rotation) ? t.Rotation : 0) + m.Rotation) * 180 / Math.PI;
        double w0 = EstimateW(content, h, wf);
        var ha = t.HorizontalAlignment;
        // The alignment point is used whenever either alignment is non-default; if its X is
        // unusable the insertion point is used instead.
        CSMath.XYZ pt = ha != 0 || (int)t.VerticalAlignment != 0 ? t.AlignmentPoint : t.InsertPoint;
        if (!Ok(pt.X)) pt = t.InsertPoint;
        if (!Ok(pt.X) || !Ok(pt.Y)) return null;
        var (x, y0) = m.Apply(pt.X, pt.Y);
        string al = "l";
        // Centre and middle shift the left edge back by half the estimated width, and right
        // alignment by the whole width.
        if (ha == ACadSharp.Entities.TextHorizontalAlignment.Center || ha == ACadSharp.Entities.TextHorizontalAlignment.Middle) { x -= w0 / 2; al = "c"; }
        else if (ha == ACadSharp.Entities.TextHorizontalAlignment.Right) { x -= w0; al = "r"; }
        else if (ha == ACadSharp.Entities.TextHorizontalAlignment.Aligned || ha == ACadSharp.Entities.TextHorizontalAlignment.Fit)
        {
            // chiếm đoạn giữa insert-point và align-point
            var (bx, _) = m.Apply(t.InsertPoint.X, t.InsertPoint.Y);
            // Aligned and fit text spans the two points, with a width of at least half the height,
            // starting from whichever point is further left.
            w0 = Math.Max(h * 0.5, Math.Abs(x - bx)); x = Math.Min(x, bx);
        }
        // Y becomes the top edge: top alignment uses the point as is, middle adds h/2, bottom adds
        // 1.3·h, and baseline adds h. Example: baseline text, h = 2.5 at y = 100 gives Y = 102.5.
        double y = t.VerticalAlignment switch
        {
            ACadSharp.Entities.TextVerticalAlignmentType.Top => y0,
            ACadSharp.Entities.TextVerticalAlignmentType.Middle => y0 + h / 2,
            ACadSharp.Entities.TextVerticalAlignmentType.Bottom => y0 + h * 1.3,
            _ => y0 + h // Baseline
        };
        return new Frag { X = x, Y = y, W = w0, H = h, Rot = rot, Wf = wf, S = content, Bold = bold, Font = font, Layer = layer, Al = al };
    }

    /// <summary>
    /// A text piece between stages. X is the left edge and Y the top edge; the values are in Y-up
    /// drawing units until MapFrag turns them into Y-down page millimetres. Rot is in degrees, Al
    /// is "l", "c" or "r", and a non-empty Tag marks an attribute.
    /// </summary>
    class Frag
    {
        public double X, Y, W, H, Rot;
        public bool Bold, NoPlot;
        public double Wf = 1;
        public string S = "", Font = "Arial", Layer = "", Tag = "", Al = "l";
    }

    /// <summary>Ước lượng chiều rộng chữ tương đối (per-char trung bình 0.62·h).</summary>
    static double EstimateW(string s, double h, double wf)
        => Math.Max(h * 0.3, s.Length * h * 0.62 * wf);

    /// <summary>Đưa nội dung thô về trang giấy (mm, gốc trên-trái), đọc ảnh, tách chữ thành trường.</summary>
    static void Build(SiteTitleBlock tb, Raw raw, double unit, string path, Func<string, int, int, string>? loadImage)
    {
        double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
        void Grow(double x, double y)
        {
            if (x < bx0) bx0 = x;
            if (y < by0) by0 = y;
            if (x > bx1) bx1 = x;
            if (y > by1) by1 = y;
        }
        foreach (var l in raw.Lines) { Grow(l[0], l[1]); Grow(l[2], l[3]); }
        // Y is a top edge in Y-up units, so a text's box runs down to Y − H.
        foreach (var t in raw.Texts) { Grow(t.X, t.Y); Grow(t.X + t.W, t.Y - t.H); }
        foreach (var im in raw.Images) { Grow(im.X, im.Y); Grow(im.X + im.W, im.Y + im.H); }
        double k = unit;
        // MapX and MapY capture px0, py1 and k as variables, so the paper choice below, which
        // reassigns them, changes every mapping made afterwards. All mapping therefore happens
        // after that choice.
        double px0 = bx0, py1 = by1;
        double MapX(double x) => Math.Round((x - px0) * k, 3);
        // Y is flipped: page Y is the distance below the top edge, in millimetres.
        double MapY(double y) => Math.Round((py1 - y) * k, 3);
        Frag MapFrag(Frag t) => new Frag { X = MapX(t.X), Y = MapY(t.Y), W = t.W * k, H = t.H * k, Rot = t.Rot, Wf = t.Wf,
            S = t.S, Bold = t.Bold, Font = t.Font, Layer = t.Layer, NoPlot = t.NoPlot, Tag = t.Tag, Al = t.Al };

        double w = bx1 - bx0, h = by1 - by0;
        string paper = "";
        bool found = false;
        // viewport khớp khổ ISO → trang giấy
        foreach (var vp in raw.Viewports.OrderByDescending(v => v.W * v.H))
        {
            foreach (var iso in Iso)
                foreach (var (pw, ph) in new[] { (iso.W, iso.H), (iso.H, iso.W) })
                {
                    if (Math.Abs(vp.W * k - pw) <= 1.5 && Math.Abs(vp.H * k - ph) <= 1.5)
                    {
                        paper = iso.Name;
                        w = vp.W; h = vp.H;
                        px0 = vp.X - vp.W / 2;
                        py1 = vp.Y + vp.H / 2;
                        found = true;
                        break;
                    }
                }
            if (found) break;
        }
        // không có viewport: khổ ISO gần nhất với hộp bao (thử cả hệ số đơn vị 10^n)
        if (!found && w > 0 && h > 0)
        {
            double bestErr = double.MaxValue;
            (string Name, double W, double H, double F) pick = ("", 0, 0, 0);
            foreach (var iso in Iso)
                foreach (var (pw, ph) in new[] { (iso.W, iso.H), (iso.H, iso.W) })
                {
                    double s = pw / (w * k);
                    double ratio = h * k * s / ph;
                    if (ratio < 0.88 || ratio > 1.02) continue;
                    foreach (var f in new[] { 1.0, 0.1, 0.01, 0.001, 10.0, 100.0, 1000.0 })
                    {
                        double fx = w * k * f / pw, fy = h * k * f / ph;
                        if (fx > 0.86 && fx <= 1.005 && fy > 0.86 && fy <= 1.005)
                        {
                            // Example: a 4100 × 2850 box with k = 1 and f = 0.1 against A3 gives
                            // fx ≈ 0.976 and fy ≈ 0.960, so err ≈ 0.024 + 0.040 + 0.02 ≈ 0.084.
                            double err = Math.Abs(1 - fx) + Math.Abs(1 - fy) + (f == 1 ? 0 : 0.02);
                            if (err < bestErr) { bestErr = err; pick = (iso.Name, pw, ph, f); }
                        }
                    }
                }
            if (pick.F > 0)
            {
                // The multiplier is folded into k. The drawing is centred on the sheet: the
                // margins mx and my in millimetres are converted back into drawing units to move
                // the origin, and w and h become the sheet size in drawing units.
                k *= pick.F;
                paper = pick.Name;
                double mx = (pick.W - w * k) / 2, my = (pick.H - h * k) / 2;
                px0 = bx0 - mx / k;
                py1 = by1 + my / k;
                w = pick.W / k;
                h = pick.H / k;
                found = true;
            }
        }
        // Without a match the page is simply the bounding box at the header unit scale, and a note
        // tells the user.
        if (!found) tb.Notes.Add("Không khớp khổ giấy ISO: lấy khổ theo hộp bao bản vẽ.");
        tb.PaperName = paper;
        tb.W = Math.Round(w * k, 2);
        tb.H = Math.Round(h * k, 2);

        foreach (var l in raw.Lines)
            tb.Lines.Add(new[] { MapX(l[0]), MapY(l[1]), MapX(l[2]), MapY(l[3]), l[4] });
        foreach (var fl in raw.Fills)
        {
            var q = new double[fl.Length];
            // Fill arrays keep their length; each x,y pair is mapped in place.
            for (int i = 0; i + 1 < fl.Length; i += 2) { q[i] = MapX(fl[i]); q[i + 1] = MapY(fl[i + 1]); }
            tb.Fills.Add(q);
        }

        string dir = Path.GetDirectoryName(path) ?? "";
        foreach (var im in raw.Images)
        {
            var img = new SiteTbImage
            {
                X = MapX(im.X),
                Y = MapY(im.Y + im.H),
                W = Math.Round(im.W * k, 3),
                H = Math.Round(im.H * k, 3),
                File = BaseName(im.Src ?? "")
            };
            string? file = null;
            if (!string.IsNullOrEmpty(im.Src))
            {
                // The stored path is tried first, then a file with the same base name next to the
                // drawing.
                if (File.Exists(im.Src)) file = im.Src;
                else
                {
                    var near = Path.Combine(dir, BaseName(im.Src));
                    if (File.Exists(near)) file = near;
                }
            }
            if (file != null)
            {
                // The target pixel size is the size in mm at 400 dpi, clamped to 48–2400, e.g. 30
                // mm → ceil(472.4) = 473 px.
                int pxW = Math.Clamp((int)Math.Ceiling(img.W / 25.4 * 400), 48, 2400);
                int pxH = Math.Clamp((int)Math.Ceiling(img.H / 25.4 * 400), 48, 2400);
                // The built-in PNG reader is tried first. The loadImage callback is tried only
                // when that leaves Src empty.
                try { img.Src = SiteTbPng.DataUrl(file, pxW, pxH) ?? ""; } catch { img.Src = ""; }
                if (img.Src.Length == 0 && loadImage != null)
                {
                    try { img.Src = loadImage(file, pxW, pxH) ?? ""; } catch { }
                }
            }
            // The image entry is still added with an empty source, so the layout keeps its slot,
            // and a note explains how to supply the file.
            if (img.Src.Length == 0)
                tb.Notes.Add("Không đọc được ảnh " + (img.File.Length > 0 ? img.File : "(không tên)") + ": để ô trống. Chép ảnh vào cùng thư mục với bản vẽ rồi nạp lại.");
            tb.Images.Add(img);
        }

        // Runs are built from page-mapped fragments, so the merge tolerances below are in
        // millimetres.
        var runs = MergeRuns(raw.Texts.Select(MapFrag).ToList(), tb.Lines);
        Frame(tb, runs);
        var texts = new List<SiteTbText>();
        int id = 0;
        foreach (var r in runs)
        {
            // A run's attribute Tag becomes the text's Label. texts[i] matches runs[i] here, which
            // GuessFields relies on.
            texts.Add(new SiteTbText
            {
                Id = "t" + id++,
                S = r.S,
                X = Math.Round(r.X, 3),
                Y = Math.Round(r.Y, 3),
                W = Math.Round(r.W, 3),
                H = Math.Round(r.H, 3),
                Bold = r.Bold,
                Wf = Math.Round(r.Wf, 3),
                Font = r.Font,
                Rot = Math.Round(r.Rot, 2),
                Layer = r.Layer,
                Al = r.Al,
                Label = r.Tag
            });
        }
        // Order matters. GuessFields needs texts still aligned index for index with runs.
        // MergeParagraphs reorders the list and drops texts, so it must come after GuessFields.
        // Room only sizes texts that already exist, and EmptyCells then appends new empty fields.
        Cells(tb, texts);
        GuessFields(texts, runs);
        texts = MergeParagraphs(texts);
        Room(tb, texts);
        EmptyCells(tb, texts);
        // trường chưa có tên → "Trường n"
        int u = 0;
        foreach (var t in texts.Where(x => x.Key == "u:"))
        {
            string uk;
            do
            {
                u++;
                uk = SiteTbKeys.Custom("Trường " + u);
            } while (texts.Any(o => o.Key == uk));
            t.Key = uk;
        }
        // Ids are assigned again because EmptyCells appended texts after MergeParagraphs numbered
        // the list.
        for (int i = 0; i < texts.Count; i++) texts[i].Id = "t" + i;
        tb.Texts = texts;
        tb.Normalize();
    }

    /// <summary>
    /// Splits on both '\' and '/', whatever the platform, e.g. "C:\img\logo.png" gives "logo.png".
    /// </summary>
    static string BaseName(string p)
    {
        int i = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>Ghép các đoạn chữ liền nhau trên cùng dòng (cùng cỡ, cùng layer, không có đường kẻ dọc chen giữa).</summary>
    static List<Frag> MergeRuns(List<Frag> frags, List<double[]> lines)
    {
        var sorted = frags.Where(f => f.S.Length > 0).OrderBy(f => f.Y).ThenBy(f => f.X).ToList();
        var ver = lines.Where(l => Math.Abs(l[0] - l[2]) < 0.05)
            .Select(l => (x: (l[0] + l[2]) / 2, y0: Math.Min(l[1], l[3]), y1: Math.Max(l[1], l[3]))).ToList();
        bool Wall(double x0, double x1, double y)
            => ver.Any(v => v.x > x0 + 0.05 && v.x < x1 - 0.05 && v.y0 <= y && v.y1 >= y);
        var used = new bool[sorted.Count];
        var res = new List<Frag>();
        for (int i = 0; i < sorted.Count; i++)
        {
            if (used[i]) continue;
            var first = sorted[i];
            used[i] = true;
            var cur = new Frag { X = first.X, Y = first.Y, W = first.W, H = first.H, Rot = first.Rot, Wf = first.Wf, S = first.S,
                Bold = first.Bold, Font = first.Font, Layer = first.Layer, NoPlot = first.NoPlot, Tag = first.Tag, Al = first.Al };
            int boldChars = first.Bold ? first.S.Length : 0;
            int allChars = first.S.Length;
            var last = first;
            // Tagged attributes and texts rotated 0.5° or more never start a merge; the checks
            // below also keep them from being absorbed.
            bool more = first.Tag.Length == 0 && Math.Abs(first.Rot) < 0.5;
            while (more)
            {
                more = false;
                int pick = -1;
                for (int j = 0; j < sorted.Count; j++)
                {
                    if (used[j]) continue;
                    var q = sorted[j];
                    if (q.Tag.Length > 0 || Math.Abs(q.Rot) > 0.5) continue;
                    if (Math.Abs(q.H - cur.H) > 0.06 * cur.H || Math.Abs(q.Y - cur.Y) > 0.15 * cur.H) continue;
                    if (!string.Equals(q.Layer, cur.Layer, StringComparison.OrdinalIgnoreCase)) continue;
                    if (q.X <= last.X + 0.02 || q.X > last.X + last.W + 0.45 * cur.H) continue;
                    if (Wall(last.X, q.X, cur.Y + cur.H / 2)) continue;
                    if (pick < 0 || q.X < sorted[pick].X) pick = j;
                }
                if (pick >= 0)
                {
                    var r = sorted[pick];
                    used[pick] = true;
                    // A space is inserted only when the new piece starts past the estimated end of
                    // the previous one.
                    if (r.X > last.X + last.W) cur.S += " ";
                    cur.S += r.S;
                    allChars += r.S.Trim().Length;
                    if (r.Bold) boldChars += r.S.Trim().Length;
                    // Bold goes by majority of non-blank characters, and a tie counts as bold.
                    cur.Bold = boldChars * 2 >= allChars;
                    last = r;
                    more = true;
                }
            }
            // Example: first piece at X = 10, last piece at X = 17 with W = 5 gives W = 7 + 4 =
            // 11; the 0.8 trims the last piece's estimate.
            if (!ReferenceEquals(last, first)) cur.W = last.X - cur.X + last.W * 0.8;
            int lead = cur.S.Length - cur.S.TrimStart().Length;
            cur.S = Regex.Replace(cur.S, @"\s+", " ").Trim();
            if (lead > 0 && cur.S.Length > 0)
            {
                // Leading blanks are collapsed, and X is moved right by 0.35·h·Wf per blank so the
                // visible text keeps its place.
                double shift = lead * cur.H * 0.35 * cur.Wf;
                cur.X += shift;
                cur.W = Math.Max(cur.H * 0.3, cur.W - shift);
            }
            if (cur.S.Length > 0) res.Add(cur);
        }
        return res;
    }

    /// <summary>
    /// A 2×3 affine matrix mapping (x, y) to (A·x + B·y + Tx, C·x + D·y + Ty). Mul(o) applies o
    /// first and then this matrix. Scale is sqrt(|det|), e.g. scales 2 and 0.5 give 1. Rotation is
    /// atan2(C, A) in radians.
    /// </summary>
    readonly struct Xf
    {
        public readonly double A, B, C, D, Tx, Ty;
        public Xf(double a, double b, double c, double d, double tx, double ty)
        { A = a; B = b; C = c; D = d; Tx = tx; Ty = ty; }
        public (double, double) Apply(double x, double y) => (A * x + B * y + Tx, C * x + D * y + Ty);
        public Xf Mul(Xf o) => new(
            A * o.A + B * o.C, A * o.B + B * o.D,
            C * o.A + D * o.C, C * o.B + D * o.D,
            A * o.Tx + B * o.Ty + Tx, C * o.Tx + D * o.Ty + Ty);
        public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
        public double Rotation => Math.Atan2(C, A);
        public static readonly Xf Identity = new(1, 0, 0, 1, 0, 0);
    }

    /// <summary>
    /// The accumulator shared by every Walk level. Count is the total entities visited. Lines hold
    /// [x0, y0, x1, y1, width]; Fills hold flat x,y arrays; Images hold axis-aligned boxes;
    /// Viewports hold width, height and centre. All are in drawing units.
    /// </summary>
    sealed class Raw
    {
        public int Count;
        public readonly List<double[]> Lines = new();
        public readonly List<double[]> Fills = new();
        public readonly List<(double X, double Y, double W, double H, string Src)> Images = new();
        public readonly List<Frag> Texts = new();
        public readonly List<(double W, double H, double X, double Y)> Viewports = new();
    }

    // ============ quét nội dung thô → mẫu khung tên ============

    static readonly Regex RxFont = new(@"\\f([^|;]*)((?:\|[a-z]\d*)*);", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex RxWf = new(@"\\W(\d*\.?\d+);", RegexOptions.Compiled);
    /// <summary>
    /// Landscape sheet sizes in mm; callers also try each size swapped.
    /// </summary>
    static readonly (string Name, double W, double H)[] Iso =
    {
        ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210)
    };

    /// <summary>
    /// LabelKey returns the first key in this order with a matching phrase, so when a text fits
    /// phrases of two keys, the earlier key wins.
    /// </summary>
    static readonly (string Key, string[] V)[] LabelWords =
    {
        ("sheetName", new[] { "TÊN BẢN VẼ", "TÊN BV", "SHEET NAME", "SHEET TITLE", "DRAWING TITLE", "DRAWING NAME" }),
        ("sheetNo", new[] { "SỐ BẢN VẼ", "KÝ HIỆU BẢN VẼ", "KÍ HIỆU BẢN VẼ", "KÝ HIỆU", "KÍ HIỆU", "SỐ HIỆU", "MÃ BẢN VẼ", "MÃ SỐ", "BẢN VẼ SỐ", "SHEET NO", "SHEET NUMBER", "DRAWING NO", "DWG NO" }),
        ("rev", new[] { "LẦN BAN HÀNH", "LẦN SỬA", "PHIÊN BẢN", "REVISION", "REV" }),
        ("scale", new[] { "TỈ LỆ", "TỶ LỆ", "SCALE" }),
        ("sheetOf", new[] { "SỐ TỜ", "TỜ SỐ", "TỜ" }),
        ("date", new[] { "NGÀY HOÀN THÀNH", "NGÀY BAN HÀNH", "NGÀY LẬP", "NGÀY", "DATE" }),
        ("stage", new[] { "GIAI ĐOẠN", "BƯỚC THIẾT KẾ", "STAGE", "PHASE" }),
        ("owner", new[] { "CHỦ ĐẦU TƯ", "CĐT", "CLIENT", "OWNER", "EMPLOYER" }),
        ("project", new[] { "DỰ ÁN", "CÔNG TRÌNH", "PROJECT" }),
        ("address", new[] { "ĐỊA CHỈ", "ĐỊA ĐIỂM", "ADDRESS", "LOCATION" }),
        ("item", new[] { "HẠNG MỤC", "PACKAGE" }),
        ("company", new[] { "ĐƠN VỊ LẬP", "ĐƠN VỊ THIẾT KẾ", "ĐƠN VỊ TƯ VẤN", "TƯ VẤN THIẾT KẾ", "NHÀ THẦU", "CONSULTANT", "CONTRACTOR" }),
        ("leader", new[] { "CHỦ TRÌ", "CHỦ NHIỆM", "QUẢN LÝ DỰ ÁN", "QUẢN LÝ", "PROJECT MANAGER" }),
        ("approvedBy", new[] { "PHÊ DUYỆT", "DUYỆT", "APPROVED", "APPROVER" }),
        ("checkedBy", new[] { "KIỂM TRA", "KIỂM", "CHECKED", "CHECKER" }),
        ("designer", new[] { "THIẾT KẾ", "DESIGNED", "DESIGNER" }),
        ("drawnBy", new[] { "TRÌNH BÀY", "NGƯỜI VẼ", "THỂ HIỆN", "VẼ", "DRAWN", "DRAFTER", "AUTHOR" })
    };

    /// <summary>
    /// Matched against accent-free upper-case text with '-' turned into '_'; each phrase also
    /// matches with its spaces written as underscores.
    /// </summary>
    static readonly (string Key, string[] V)[] PlaceholderWords =
    {
        ("sheetName", new[] { "SHEET NAME", "TEN BAN VE", "TENBANVE", "TEN_BV", "TENBV", "DRAWING_TITLE", "TITLE" }),
        ("sheetNo", new[] { "SHEET NUMBER", "A101", "SO_BV", "SOBV", "SO BAN VE", "KY_HIEU", "KYHIEU", "KH_BV", "MA_BV", "DWG_NO", "SHEET_NO" }),
        ("project", new[] { "PROJECT NAME", "TEN_DU_AN", "TENDUAN", "DU_AN", "CONG_TRINH", "TEN_CT", "PROJECT" }),
        ("owner", new[] { "CLIENT NAME", "OWNER", "CHU_DAU_TU", "CDT" }),
        ("address", new[] { "PROJECT ADDRESS", "DIA_CHI", "DIA_DIEM" }),
        ("drawnBy", new[] { "AUTHOR", "DRAWN BY", "NGUOI_VE", "VE", "TRINH_BAY", "THE_HIEN" }),
        ("designer", new[] { "DESIGNER", "THIET_KE", "TK" }),
        ("checkedBy", new[] { "CHECKER", "KIEM_TRA", "KT" }),
        ("approvedBy", new[] { "APPROVER", "PHE_DUYET", "DUYET" }),
        ("leader", new[] { "CHU_TRI", "CHU_NHIEM" }),
        ("date", new[] { "ISSUE DATE", "SHEET ISSUE DATE", "NGAY", "DATE" }),
        ("scale", new[] { "SCALE", "TY_LE", "TI_LE", "TYLE" }),
        ("rev", new[] { "REVISION", "REV", "LAN_SUA" }),
        ("stage", new[] { "GIAI_DOAN", "PHASE" }),
        ("item", new[] { "HANG_MUC" })
    };

    /// <summary>
    /// A text counts as non-printing when its layer is not plotted or the layer name contains NPLT.
    /// The array and list versions behave the same.
    /// </summary>
    static bool NoPlotOrHasNPlot(Frag[] runs, int i)
        => runs[i].NoPlot || Up(runs[i].Layer).Contains("NPLT");

    static bool NoPlotOrHasNPlot(List<Frag> runs, int i)
        => runs[i].NoPlot || Up(runs[i].Layer).Contains("NPLT");

    /// <summary>Ô chữ: cột giữa hai đường kẻ dọc cắt qua giữa chữ; suy ra căn giữa/phải từ khoảng trống hai bên.</summary>
    static void Cells(SiteTitleBlock tb, List<SiteTbText> texts)
    {
        var ver = tb.Lines.Where(l => Math.Abs(l[0] - l[2]) < 0.05)
            .Select(l => (x: (l[0] + l[2]) / 2, y0: Math.Min(l[1], l[3]), y1: Math.Max(l[1], l[3]))).ToList();
        foreach (var t in texts)
        {
            if (Math.Abs(t.Rot) > 0.5) continue;
            double ym = t.Y + t.H / 2;
            var cross = ver.Where(v => v.y0 <= ym && v.y1 >= ym).ToList();
            double left = cross.Where(v => v.x <= t.X + 0.3).Select(v => v.x).DefaultIfEmpty(double.NaN).Max();
            double right = cross.Where(v => v.x >= t.X + t.W * 0.6).Select(v => v.x).DefaultIfEmpty(double.NaN).Min();
            if (double.IsNaN(left) || double.IsNaN(right) || right - left < t.H) continue;
            t.Cell = new[] { Math.Round(left, 3), Math.Round(right, 3) };
            double gapL = t.X - left, gapR = right - (t.X + t.W);
            // Left-aligned text is made centred when its two gaps are nearly equal, and
            // right-aligned when the right gap is under 1.5 mm and much smaller. Example: cell
            // 0–40 with text at X = 15, W = 10 has gaps of 15 and 15, so it becomes "c".
            if (t.Al == "l" && gapL > 1.2 && Math.Abs(gapL - gapR) < Math.Max(1, 0.12 * (right - left))) t.Al = "c";
            else if (t.Al == "l" && gapL > 3 * Math.Max(1, gapR) && gapR < 1.5) t.Al = "r";
        }
    }

    /// <summary>
    /// Upper-cases with Vietnamese culture rules and trims.
    /// </summary>
    static string Up(string s) => s.ToUpper(new CultureInfo("vi-VN")).Trim();

    static string Ascii(string s)
    {
        // Decomposes letters and drops the combining marks. 'đ' and 'Đ' have no decomposition, so
        // they are mapped to 'D' by hand. Example: "Tỷ lệ" gives "TY LE".
        var t = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in t)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c == 'đ' ? 'd' : c == 'Đ' ? 'D' : c);
        return sb.ToString().ToUpperInvariant();
    }

    /// <summary>Từ text (có dấu) → khoá nhãn (hoặc "").</summary>
    static string LabelKey(string s)
    {
        // Trailing ':', '.' and spaces are removed before matching. Empty text and text over 34
        // characters are never labels.
        var t = Up(s).TrimEnd(':', '.', ' ');
        var ta = Ascii(t);
        if (t.Length == 0 || t.Length > 34) return "";
        foreach (var (key, vals) in LabelWords)
            foreach (var v in vals)
            {
                var va = Ascii(v);
                // Matches the exact phrase, accented or plain, or the phrase followed by a
                // bilingual "/" or " -" suffix, e.g. "TỶ LỆ / SCALE" gives scale. Text ending in
                // ':' may also add up to 12 characters after the phrase and a space.
                if (t == v || ta == va || t.StartsWith(v + " /") || t.StartsWith(v + "/") || t.StartsWith(v + " -")
                    || ta.StartsWith(va + " /")
                    || (s.TrimEnd().EndsWith(':') && (t.StartsWith(v + " ") || ta.StartsWith(va + " ")) && t.Length <= v.Length + 12))
                    return key;
            }
        return "";
    }

    /// <summary>Từ placeholder không dấu → khoá.</summary>
    static string PlaceholderKey(string s)
    {
        // Example: "ten-ban-ve" becomes "TEN_BAN_VE", which matches "TEN BAN VE" written with
        // underscores.
        var t = Ascii(s).Trim().Replace('-', '_');
        foreach (var (key, vals) in PlaceholderWords)
            foreach (var v in vals)
                if (t == v || t == v.Replace(' ', '_')) return key;
        return "";
    }

    /// <summary>
    /// Assigns keys in three passes. First, non-tagged printing texts become labels, with a known
    /// key or "?" when they end in ':'. Second, a label split over two lines is caught. Third,
    /// every non-label takes the nearest suitable label on its left or above it, then falls back to
    /// placeholder names and finally to non-printing custom fields.
    /// </summary>
    static void GuessFields(List<SiteTbText> texts, List<Frag> runs)
    {
        // nhãn và giá trị phải cùng ô, hoặc giá trị ở ô kế bên phải của nhãn
        bool CellOk(SiteTbText L, SiteTbText t, bool sameLine)
        {
            // A value in the next cell on the same line is accepted when the label ends with ':'
            // or the value is over 10% taller. Otherwise the value must not start past the label's
            // cell, and the two cells must overlap.
            if (sameLine && L.Cell != null && t.Cell != null && Math.Abs(t.Cell[0] - L.Cell[1]) < 0.5
                && (L.S.TrimEnd().EndsWith(':') || t.H > L.H * 1.1)) return true; // nhãn ở ô trái, giá trị ở ô kế bên
            if (L.Cell != null && t.X > L.Cell[1] - 0.3) return false;
            if (L.Cell != null && t.Cell != null && (t.Cell[1] <= L.Cell[0] + 0.3 || t.Cell[0] >= L.Cell[1] - 0.3)) return false;
            return true;
        }
        int n = texts.Count;
        var isLabel = new string[n];
        for (int i = 0; i < n; i++)
        {
            isLabel[i] = "";
            if (runs[i].Tag.Length > 0 || NoPlotOrHasNPlot(runs, i)) continue;
            string k = LabelKey(texts[i].S);
            if (k.Length == 0 && texts[i].S.TrimEnd().EndsWith(':')) k = "?";
            isLabel[i] = k;
        }
        // nhãn bị tách 2 dòng
        for (int i = 0; i < n; i++)
        {
            if (isLabel[i].Length > 0 || runs[i].Tag.Length > 0 || NoPlotOrHasNPlot(runs, i)) continue;
            var first = texts[i];
            for (int j = 0; j < n; j++)
            {
                if (j == i || runs[j].Tag.Length > 0 || NoPlotOrHasNPlot(runs, j)) continue;
                var second = texts[j];
                double dy = second.Y - first.Y;
                // The second text must sit 0.5–2.4 heights lower with a similar height, and be
                // aligned on the left or the centre within 1.5 mm. Example: "TÊN" above "BẢN VẼ:"
                // gives sheetName for both texts.
                if (dy < 0.5 * first.H || dy > 2.4 * first.H) continue;
                if (Math.Abs(second.H - first.H) > 0.10 * first.H) continue;
                if (Math.Abs(second.X - first.X) >= 1.5 && Math.Abs(second.X + second.W / 2 - (first.X + first.W / 2)) >= 1.5) continue;
                string k = LabelKey(first.S + " " + second.S);
                if (k.Length == 0 && second.S.TrimEnd().EndsWith(':')) k = "?";
                if (k.Length == 0) continue;
                isLabel[i] = k;
                if (isLabel[j].Length == 0) isLabel[j] = k;
                break;
            }
        }
        for (int i = 0; i < n; i++)
        {
            var t = texts[i];
            var run = runs[i];
            if (isLabel[i].Length > 0) continue;
            string key = "";
            string label = "";
            if (run.Tag.Length > 0)
            {
                // An attribute is keyed by its tag: a known placeholder name, or else a custom key
                // built from the prettified tag.
                key = PlaceholderKey(run.Tag);
                if (key.Length == 0) key = SiteTbKeys.Custom(SiteTitleBlock.Pretty(run.Tag));
                label = run.Tag;
            }
            // 1) nhãn cùng dòng bên trái
            int sameIdx = -1;
            double sameGap = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                if (j == i || isLabel[j].Length == 0) continue;
                var L = texts[j];
                double lh = Math.Max(L.H, t.H);
                // A same-line label has its vertical centre within 0.6 of the larger height, ends
                // before the value, and lies within 45 mm of it.
                bool same = Math.Abs(L.Y + L.H / 2 - (t.Y + t.H / 2)) < 0.6 * lh
                    && L.X + L.W <= t.X + 0.6 && t.X - (L.X + L.W) < 45;
                if (!CellOk(L, t, same)) continue;
                // hoặc nhãn ngay phía trên
                double d = t.Y - L.Y;
                // A label above must be 0.3·h to 4·h + 3 mm higher and roughly overlap the value
                // horizontally.
                bool below = d > 0.3 * lh && d <= 4 * lh + 3 && L.X - 1.5 <= t.X + t.W && t.X <= L.X + L.W + 40;
                if (!same && !below) continue;
                // Same-line gaps count half, so a label beside the value beats one at a similar
                // distance above.
                double gap = same ? (t.X - (L.X + L.W)) * 0.5 : d;
                if (gap < sameGap) { sameGap = gap; sameIdx = j; }
            }
            if (sameIdx >= 0)
            {
                // A "?" label only supplies label text, and only when no tag already gave one.
                if (isLabel[sameIdx] == "?" && label.Length == 0) label = LabelText(texts, isLabel, sameIdx);
                if (isLabel[sameIdx] != "?")
                {
                    label = LabelText(texts, isLabel, sameIdx);
                    // A known label overrides the key unless an attribute tag already gave a
                    // recognised placeholder key.
                    if (key.Length == 0 || (SiteTbKeys.IsCustom(key) && run.Tag.Length > 0 && PlaceholderKey(run.Tag).Length == 0))
                        key = isLabel[sameIdx] == "address" ? AddressOf(texts, isLabel, sameIdx) : isLabel[sameIdx];
                }
            }
            // 2) chữ mẫu (Address, Author, Designer…)
            if (key.Length == 0) key = PlaceholderKey(t.S);
            // 3) chữ không in (NPLT) chưa có khoá → trường người dùng tự đặt tên
            bool imo = runs[i].NoPlot || Up(runs[i].Layer).Contains("NPLT");
            if (key.Length == 0 && imo)
                key = label.Length > 0 ? SiteTbKeys.Custom(SiteTitleBlock.Pretty(label)) : "u:";
            // 4) đoạn chú thích dài (ghi chú ngay trong khung tên, không thuộc bảng ô)
            if (key.Length > 0 && run.Tag.Length == 0 && !imo
                && PlaceholderKey(t.S).Length == 0 && t.S.Length > 60) key = "";
            t.Key = key;
            if (label.Length > 0) t.Label = label;
        }
    }

    /// <summary>
    /// When another text with the same label key sits just above, aligned on the left or the
    /// centre, the two are joined; trailing ':' and spaces are trimmed.
    /// </summary>
    static string LabelText(List<SiteTbText> texts, string[] isLabel, int li)
    {
        var L = texts[li];
        var prev = texts.Select((u, j) => (u, j)).Where(p => p.j != li && isLabel[p.j] == isLabel[li]
            && L.Y - p.u.Y > 0.5 * L.H && L.Y - p.u.Y < 2.4 * L.H
            && (Math.Abs(p.u.X - L.X) < 1.5 || Math.Abs(p.u.X + p.u.W / 2 - (L.X + L.W / 2)) < 1.5))
            .Select(p => p.u).FirstOrDefault();
        return (prev != null ? prev.S + " " + L.S : L.S).TrimEnd(':', ' ');
    }

    /// <summary>
    /// An address label becomes ownerAddr when the nearest other label above it, within 30 mm up
    /// and 25 mm sideways, is the owner label; otherwise it stays address.
    /// </summary>
    static string AddressOf(List<SiteTbText> texts, string[] isLabel, int li)
    {
        var l = texts[li];
        int best = -1; double bestDy = double.MaxValue;
        for (int j = 0; j < texts.Count; j++)
        {
            if (isLabel[j].Length == 0 || isLabel[j] == "address") continue;
            var o = texts[j];
            double dy = l.Y - o.Y;
            if (dy <= 0 || dy > 30 || Math.Abs(o.X - l.X) > 25) continue;
            if (dy < bestDy) { bestDy = dy; best = j; }
        }
        return best >= 0 && isLabel[best] == "owner" ? "ownerAddr" : "address";
    }

    /// <summary>Ô trống bên dưới nhãn chưa có chữ → trường sẽ điền sau (xác định qua đường kẻ ngang + Cell đã có).</summary>
    static void EmptyCells(SiteTitleBlock tb, List<SiteTbText> texts)
    {
        const double EOps = 0.05;
        var borders = tb.Lines.Where(l => Math.Abs(l[1] - l[3]) < EOps)
            .Select(l => (y: (l[1] + l[3]) / 2, x0: Math.Min(l[0], l[2]), x1: Math.Max(l[0], l[2]))).ToList();
        var add = new List<SiteTbText>();
        foreach (var L in texts.ToList())
        {
            if (L.Key.Length > 0 || Math.Abs(L.Rot) > 0.5 || !L.S.TrimEnd().EndsWith(':') || Up(L.Layer).Contains("NPLT")) continue;
            double x0 = L.Cell?[0] ?? L.X - 0.5;
            double x1 = L.Cell?[1] ?? L.X + Math.Max(L.W, 40);
            // Y grows downward, so Y + H is the label's bottom edge.
            double top = L.Y + L.H;
            double lim = borders.Where(l => l.y > top + 0.2 && l.x0 < x1 - 0.5 && l.x1 > x0 + 0.5).Select(l => l.y).DefaultIfEmpty(double.NaN).Min();
            if (double.IsNaN(lim)) continue;
            if (lim - top > 40) continue;
            if (texts.Concat(add).Any(u => !ReferenceEquals(u, L) && u.X < x1 - 0.3 && u.X + Math.Max(u.W, 0.5) > x0 + 0.3
                && u.Y + u.H > L.Y + 0.2 && u.Y < lim - 0.2 && (u.Y > L.Y + 0.3 * L.H || u.X > L.X + L.W - 0.3))) continue; // ô đã có chữ
            double availH = lim - top;
            // The free space must be at least 2.6 mm and twice the label height.
            if (availH < Math.Max(2.6, 2 * L.H)) continue;
            double h = Math.Round(Math.Clamp(L.H * 1.3, 1.8, 3.0), 2);
            if (h + 0.8 > availH) h = Math.Round(Math.Max(1.2, availH - 0.8), 2);
            double pitch = h * 5.0 / 3.0;
            // Example: label H = 2 and 12 mm free gives h = 2.6 and pitch ≈ 4.33, so floor((12 −
            // 0.6 − 2.6)/4.33) + 1 = 3 lines, the maximum.
            int lines = Math.Clamp((int)Math.Floor((availH - 0.6 - h) / pitch) + 1, 1, 3);
            string lk = LabelKey(L.S);
            // The label's own key is used only when it is known, is not address, and no other text
            // has it yet; otherwise a custom key is built from the label text.
            string key = lk.Length > 0 && lk != "address" && !texts.Concat(add).Any(u => u.Key == lk) ? lk : SiteTbKeys.Custom(SiteTitleBlock.Pretty(L.S));
            add.Add(new SiteTbText
            {
                S = "",
                X = Math.Round(L.X, 3),
                Y = Math.Round(top + Math.Min(1, (availH - h) / 2), 3),
                W = Math.Round(Math.Max(5, x1 - L.X - 1), 3),
                H = h,
                Font = L.Font,
                Bold = false,
                Wf = L.Wf,
                Al = "l",
                Lines = lines,
                Lp = lines > 1 ? Math.Round(pitch, 3) : 0,
                Cell = L.Cell != null ? (double[])L.Cell.Clone() : null,
                Key = key,
                Layer = L.Layer,
                Label = L.S.TrimEnd(':', ' ')
            });
        }
        texts.AddRange(add);
    }

    /// <summary>Trường nhiều dòng: khoảng trống dưới chữ trong ô (tới đường ngang hoặc chữ kế tiếp) → tối đa 3 dòng.</summary>
    static void Room(SiteTitleBlock tb, List<SiteTbText> texts)
    {
        var borders = tb.Lines.Where(l => Math.Abs(l[1] - l[3]) < 0.05)
            .Select(l => (y: (l[1] + l[3]) / 2, x0: Math.Min(l[0], l[2]), x1: Math.Max(l[0], l[2]))).ToList();
        foreach (var t in texts)
        {
            if (t.Key.Length == 0 || t.Lines > 1 || Math.Abs(t.Rot) > 0.5) continue;
            double cx0 = t.Cell?[0] ?? t.X, cx1 = t.Cell?[1] ?? t.X + t.W;
            double bot = t.Y + 4 * t.H * 5.0 / 3.0;
            foreach (var l in borders)
                if (l.y > t.Y + t.H * 0.5 && l.x0 < cx1 - 0.5 && l.x1 > cx0 + 0.5)
                    bot = Math.Min(bot, l.y);
            foreach (var u in texts)
                if (!ReferenceEquals(u, t) && u.Y > t.Y + t.H * 0.5 && u.X < cx1 - 0.5 && u.X + u.W > cx0 + 0.5)
                    bot = Math.Min(bot, u.Y); // chữ ngay dưới
            double pitch = t.H * 5.0 / 3.0;
            int lines = (int)Math.Floor((bot - t.Y - t.H - 0.4) / pitch) + 1;
            if (lines < 2) continue;
            t.Lines = Math.Min(3, lines);
            t.Lp = Math.Round(pitch, 3);
        }
    }

    /// <summary>
    /// Sorts texts top to bottom and folds following lines with the same key, about the same height
    /// and left edge, each less than 2.4 heights below the previous, into the first one. Lp is the
    /// distance from the first to the latest line divided by Lines − 1. Absorbed texts are dropped
    /// from the result. Unnamed "u:" fields stay line by line.
    /// </summary>
    static List<SiteTbText> MergeParagraphs(List<SiteTbText> texts)
    {
        var res = new List<SiteTbText>();
        var used = new HashSet<SiteTbText>();
        foreach (var t in texts.OrderBy(t => t.Y).ThenBy(t => t.X))
        {
            if (used.Contains(t)) continue;
            used.Add(t);
            res.Add(t);
            if (t.Key.Length == 0 || t.Key == "u:") continue; // trường chưa đặt tên: giữ riêng từng dòng
            var anchor = t;
            while (true)
            {
                var next = texts.Where(u => !used.Contains(u) && u.Key == t.Key && Math.Abs(u.H - t.H) < 0.1 * t.H
                    && Math.Abs(u.X - t.X) < Math.Max(1, t.H) && u.Y > anchor.Y && u.Y - anchor.Y < 2.4 * t.H)
                    .OrderBy(u => u.Y).FirstOrDefault();
                if (next == null) break;
                used.Add(next);
                t.Lines++;
                t.Lp = Math.Round(next.Y - t.Y, 3) / (t.Lines - 1);
                t.S += " " + next.S;
                t.W = Math.Max(t.W, next.X + next.W - t.X);
                if (t.Cell == null && next.Cell != null) t.Cell = next.Cell;
                anchor = next;
            }
        }
        for (int k = 0; k < res.Count; k++) res[k].Id = "t" + k;
        return res;
    }

    // ============ gán khung bao trang + nhóm trường ============

    /// <summary>Khung: viền trong = các đường kẻ dài ≥55% cạnh trang; vùng vẽ (Area) = phần khung trừ dải khung tên
    /// chứa ≥85% chữ; Box = hộp khung tên khi không tách được dải.</summary>
    static void Frame(SiteTitleBlock tb, List<Frag> runs)
    {
        double W = tb.W, H = tb.H;
        var hL = tb.Lines.Where(l => Math.Abs(l[1] - l[3]) < 0.05)
            .Select(l => (y: (l[1] + l[3]) / 2, x0: Math.Min(l[0], l[2]), x1: Math.Max(l[0], l[2]))).ToList();
        var vL = tb.Lines.Where(l => Math.Abs(l[0] - l[2]) < 0.05)
            .Select(l => (x: (l[0] + l[2]) / 2, y0: Math.Min(l[1], l[3]), y1: Math.Max(l[1], l[3]))).ToList();
        var rightEdges0 = vL.Where(l => l.y1 - l.y0 >= 0.55 * H && l.x > 0.5 && l.x < W - 0.5).ToList();
        var topEdges0 = hL.Where(l => l.x1 - l.x0 >= 0.55 * W && l.y > 0.5 && l.y < H - 0.5).ToList();
        double fx0 = rightEdges0.Where(l => l.x < W * 0.3).Select(l => l.x).DefaultIfEmpty(double.NaN).Max();
        double fx1 = rightEdges0.Where(l => l.x > W * 0.7).Select(l => l.x).DefaultIfEmpty(double.NaN).Min();
        double fy0 = topEdges0.Where(l => l.y < H * 0.3).Select(l => l.y).DefaultIfEmpty(double.NaN).Max();
        double fy1 = topEdges0.Where(l => l.y > H * 0.7).Select(l => l.y).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(fx0)) fx0 = Math.Min(10, W * 0.03);
        if (double.IsNaN(fy0)) fy0 = Math.Min(10, H * 0.03);
        if (double.IsNaN(fx1)) fx1 = W - Math.Min(10, W * 0.03);
        if (double.IsNaN(fy1)) fy1 = H - Math.Min(10, H * 0.03);
        var insideChrome = runs.Where(r => r.X > fx0 && r.X + r.W < fx1 && r.Y > fy0 && r.Y < fy1).ToList();
        double fw = fx1 - fx0, fh = fy1 - fy0;
        double bestScore = 0; double[]? best = null, bbox = null;
        foreach (var v in rightEdges0.Where(l => l.x > fx0 + 5 && l.x < fx1 - 5 && l.y1 - l.y0 >= 0.85 * fh)) // dải khung tên dọc
        {
            // Despite the names, left counts texts starting at or right of the rule, and right
            // counts texts ending at or left of it.
            int left = insideChrome.Count(r => r.X >= v.x - 0.5), right = insideChrome.Count(r => r.X + r.W <= v.x + 0.5);
            if (insideChrome.Count == 0) continue;
            if (left >= 0.85 * insideChrome.Count && fx1 - v.x < 0.4 * fw)
            {
                // Score is the text count minus the strip's share of the frame width, so more
                // covered texts win first, then the narrower strip; e.g. 40 texts and a strip 20%
                // wide score 39.8.
                double score = left - (fx1 - v.x) / fw;
                if (score > bestScore) { bestScore = score; best = new[] { fx0, fy0, v.x - fx0, fh }; }
            }
            else if (right >= 0.85 * insideChrome.Count && v.x - fx0 < 0.4 * fw)
            {
                double score = right - (v.x - fx0) / fw;
                if (score > bestScore) { bestScore = score; best = new[] { v.x, fy0, fx1 - v.x, fh }; }
            }
        }
        foreach (var h in topEdges0.Where(l => l.y > fy0 + 5 && l.y < fy1 - 5 && l.x1 - l.x0 >= 0.85 * fw)) // dải khung tên ngang (dưới)
        {
            if (insideChrome.Count == 0) continue;
            // Counts texts at or below the rule; a bottom strip leaves the area above it as the
            // drawing area.
            int top = insideChrome.Count(r => r.Y >= h.y - 0.5);
            if (top >= 0.85 * insideChrome.Count && fy1 - h.y < 0.4 * fh)
            {
                double score = top - (fy1 - h.y) / fh;
                if (score > bestScore) { bestScore = score; best = new[] { fx0, fy0, fw, h.y - fy0 }; }
            }
        }
        // không có dải: hộp khung tên = đường kẻ bao quanh cụm chữ
        if (best == null && insideChrome.Count > 0)
        {
            // With no strip, the title box is bounded on the left by the nearest vertical rule
            // spanning the text cluster, and above by the nearest horizontal rule spanning it, or
            // 2 mm beyond the cluster without one. It always reaches the frame's right and bottom
            // edges. A box over 45% of the frame is dropped, and Area then covers the whole frame.
            double cx0 = insideChrome.Min(r => r.X), cx1 = insideChrome.Max(r => r.X + r.W);
            double cy0 = insideChrome.Min(r => r.Y), cy1 = insideChrome.Max(r => r.Y + r.H * 1.2);
            double hs = vL.Where(l => l.x < cx0 && l.x > fx0 + 1 && l.y0 <= cy0 + 1 && l.y1 >= cy1 - 1).Select(l => l.x).DefaultIfEmpty(cx0 - 2).Max();
            double vs = hL.Where(l => l.y < cy0 && l.y > fy0 + 1 && l.x0 <= cx0 + 1 && l.x1 >= cx1 - 1).Select(l => l.y).DefaultIfEmpty(cy0 - 2).Max();
            bbox = new[] { hs, vs, fx1 - hs, fy1 - vs };
            if (bbox[2] * bbox[3] > 0.45 * fw * fh) bbox = null; // hộp chiếm >45% khung → bỏ
            best = new[] { fx0, fy0, fw, fh };
        }
        tb.Area = (best ?? new[] { fx0, fy0, fw, fh }).Select(v => Math.Round(v, 2)).ToArray();
        tb.Box = bbox?.Select(v => Math.Round(v, 2)).ToArray();
    }
}
