using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GalvoFen.Evnovik;

/// <summary>Interactive 3-D preview of a family symbol: one extruded solid per
/// shape solid, drawn with its edges, with mouse orbit and zoom.</summary>
public sealed class FamilyEdit3DView : Grid
{
    static readonly Material Solid = Mat(Color.FromRgb(0xB9, 0xC9, 0xD9));
    static readonly Material SolidSel = Mat(Color.FromRgb(0xFF, 0x7A, 0x45));
    static readonly Material VoidMat = Mat(Color.FromArgb(0x1C, 0xE6, 0x7E, 0x22));

    /// <summary>Self-emissive material: edges keep their colour regardless of the
    /// scene lighting.</summary>
    static Material Glow(Color c)
    {
        var g = new MaterialGroup();
        // A black diffuse layer means the lights add nothing, and only the emissive colour shows.
        var black = new SolidColorBrush(Colors.Black); black.Freeze();
        var col = new SolidColorBrush(c); col.Freeze();
        g.Children.Add(new DiffuseMaterial(black));
        g.Children.Add(new EmissiveMaterial(col));
        g.Freeze();
        return g;
    }

    static Material Mat(Color c)
    {
        var brush = new SolidColorBrush(c); brush.Freeze();
        var m = new DiffuseMaterial(brush);
        m.Freeze();
        return m;
    }

    static readonly Material EdgeMat = Glow(Color.FromRgb(0x2B, 0x3A, 0x4A));
    static readonly Material EdgeSelMat = Glow(Color.FromRgb(0xB2, 0x30, 0x00));
    static readonly Material EdgeVoidMat = Glow(Color.FromRgb(0xC7, 0x6A, 0x12));

    readonly Viewport3D _vp;
    readonly PerspectiveCamera _cam;
    readonly ModelVisual3D _model;
    double _yaw = -52, _pitch = 22, _dist = 5, _radius = 1;
    Point3D _center;
    bool _userView; // false = always auto-fit (preview/publish); true = keep the artist's angle
    Point _last; bool _orbit;
    double _fitRadius;       // radius the current view was fitted for
    EvnovikShape? _shape; string? _sel; // kept so a resize can rebuild the tube width
    double _builtH;

    public FamilyEdit3DView()
    {
        Background = Brushes.Transparent;
        _vp = new Viewport3D();
        _model = new ModelVisual3D();
        var gv = new ModelVisual3D();
        var lightGroup = new Model3DGroup();
        // An exposure as strong as the material (0.97) blew up to near-white; keep
        // both cool (less highlight glare across the viewport).
        lightGroup.Children.Add(new AmbientLight(Color.FromRgb(70, 76, 84)));
        lightGroup.Children.Add(new DirectionalLight(Color.FromRgb(122, 130, 139), new Vector3D(-0.4, -0.3, -0.86)));
        gv.Content = lightGroup;
        _cam = new PerspectiveCamera { FieldOfView = 42, UpDirection = new Vector3D(0, 0, 1) };
        _vp.Children.Add(gv);
        _vp.Children.Add(_model);
        _vp.Camera = _cam;
        Children.Add(_vp);
        Cursor = Cursors.Hand;
        UpdateCamera();
    }

    /// <summary>Show or hide opening (void) solids; applies on the next SetShape.</summary>
    public bool ShowVoids { get; set; } = true;

    /// <summary>Counts of what the last SetShape actually built, so a caller
    /// can tell "geometry failed" apart from "rendered, but you cannot see it".</summary>
    public int SolidCount { get; private set; }
    public int TriangleCount { get; private set; }
    public int EdgeCount { get; private set; }

    /// <summary>Build the geometry. selSolid (a shape-solid id) renders orange.
    /// keepView leaves the picked angle and distance alone — used when the picture
    /// changes underneath it (lens resolved, geometry refreshed), where snapping
    /// back to the fitted default looks like a glitch to whoever dragged it there.</summary>
    public void SetShape(EvnovikShape shape, string? selSolid, bool keepView = false)
    {
        _shape = shape;
        _sel = selSolid;
        _builtH = ActualHeight;
        var group = new Model3DGroup();
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        int faces = 0, tris = 0, edgeLines = 0;
        var builds = new List<(EvnovikShapeSolid S, MeshGeometry3D Mesh)>();
        if (shape != null)
            foreach (var s in shape.Solids)
            {
                if (!ShowVoids && s.Kind == "void") continue;
                MeshGeometry3D? mesh;
                // A solid that fails to extrude is skipped rather than aborting the whole shape,
                // and it is left out of SolidCount.
                try { mesh = Extrude(s); } catch { mesh = null; }
                if (mesh == null || mesh.Positions.Count == 0) continue;
                foreach (var p in mesh.Positions)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
                }
                mesh.Freeze(); builds.Add((s, mesh)); faces++; tris += mesh.TriangleIndices.Count / 3;
            }
        // The extent is half the bounding-box diagonal, floored at 0.01 so that camera maths never
        // sees a zero radius.
        double extent = faces > 0
            ? Math.Max(0.01, Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ)) / 2)
            : 1;
        // Edge width scales with the model and the viewport height, so lines keep
        // roughly the same screen width however far the camera sits.
        double px = Math.Max(120, ActualHeight > 1 ? ActualHeight : 320);
        // The tube width is proportional to model size per pixel of height. For example, an extent
        // of 2 in a 640 px tall view gives 2 * 3.2 / 640 = 0.01 model units.
        double tubeT = extent * 3.2 / px;
        // Void tubes thinner so nested openings do not read as thick slabs.
        foreach (var (s, mesh) in builds.OrderBy(b => b.S.Kind == "void" ? 1 : 0))
        {
            bool isVoid = s.Kind == "void";
            bool sel = s.Id == selSolid;
            MeshGeometry3D? rim = null;
            try { rim = Edges(s, isVoid ? tubeT * 0.7 : tubeT, out var lines); edgeLines += lines; } catch { rim = null; }
            if (rim != null && rim.Positions.Count > 0)
            {
                rim.Freeze();
                var edgeMat = isVoid ? EdgeVoidMat : (sel ? EdgeSelMat : EdgeMat);
                // A tube is solid geometry of its own, so an edge hidden behind other
                // solids is occluded correctly instead of only at the outline.
                group.Children.Add(new GeometryModel3D(rim, edgeMat) { BackMaterial = edgeMat });
            }
            var m = isVoid ? VoidMat : (sel ? SolidSel : Solid);
            group.Children.Add(new GeometryModel3D(mesh, m) { BackMaterial = m });
        }
        SolidCount = faces;
        TriangleCount = tris;
        EdgeCount = edgeLines;
        _model.Content = group;
        if (faces > 0)
        {
            _center = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            _radius = extent;
            // A refit happens when nothing has been fitted yet, or when the new model's radius is
            // more than double or less than half the one last fitted. For example, at a fitted
            // radius of 1, a new radius of 2.5 counts as rescaled but 1.8 does not.
            bool rescaled = _fitRadius <= 0 || _radius > _fitRadius * 2 || _radius < _fitRadius / 2;
            // keepView blocks every refit except the very first. Without keepView, a view the user
            // has orbited or zoomed is kept unless the model was rescaled.
            if (_fitRadius <= 0 || !keepView && (!_userView || rescaled))
            {
                _dist = FitDist(); _fitRadius = _radius;
            }
        }
        UpdateCamera();
    }

    /// <summary>Keep the wire at a constant screen width as the viewport resizes.</summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        double h = info.NewSize.Height;
        // The rebuild runs only when the height has changed by more than a factor of 1.3 since the
        // last build. This avoids re-extruding everything on every small resize step.
        if (_shape != null && h > 1 && (_builtH < 1 || h > _builtH * 1.3 || h < _builtH / 1.3))
            SetShape(_shape, _sel, keepView: true); // same geometry, new tube width
        if (!_userView)
        {
            // Preview/publish want the whole object in frame in a WIDE panel too.
            _dist = FitDist();
            _fitRadius = _radius;
            UpdateCamera();
        }
    }

    /// <summary>Camera distance that fits the model's bounding sphere into the viewport.</summary>
    double FitDist()
    {
        double w = ActualWidth > 1 ? ActualWidth : Width, h = ActualHeight > 1 ? ActualHeight : Height;
        double aspect = w > 1 && h > 1 ? w / h : 1.3;
        double vHalf = _cam.FieldOfView * Math.PI / 360;
        // In a wide view the vertical angle is narrowed by the aspect ratio, which pushes the
        // camera further back.
        if (aspect > 1) vHalf = Math.Atan(Math.Tan(vHalf) / aspect);
        // The fit is done on the narrower half-angle so the bounding sphere fits both ways, with a
        // 6% margin. For example, FieldOfView 42 in a square view gives 1 / sin(21°) * 1.06 ≈ 2.96
        // radii.
        return _radius / Math.Sin(vHalf) * 1.06;
    }

    /// <summary>Render the symbol to a bitmap (family library + publish preview).</summary>
    public static System.Windows.Media.Imaging.BitmapSource? Thumb(EvnovikShape shape, int w, int h)
    {
        try
        {
            // Thumbnails always leave voids out.
            var v = new FamilyEdit3DView { Width = w, Height = h, ShowVoids = false, Background = Brushes.Transparent };
            v.Measure(new System.Windows.Size(w, h)); v.Arrange(new System.Windows.Rect(0, 0, w, h));
            v.SetShape(shape, null);
            if (v.SolidCount == 0) return null;
            // Library and publish previews always fit the whole object; only the
            // interactive preview keeps the artist's own angle.
            v.ResetView();
            v.UpdateLayout();
            // The bitmap is rendered at twice the size in pixels at 192 dpi, so it keeps the
            // logical size w by h at double resolution.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w * 2, h * 2, 192, 192,
                PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }
    }

    public void ResetView() { _yaw = -52; _pitch = 24; _userView = false; _dist = FitDist(); _fitRadius = _radius; UpdateCamera(); }

    void UpdateCamera()
    {
        double yr = _yaw * Math.PI / 180, pr = _pitch * Math.PI / 180;
        // This is a spherical direction with Z as up. The camera sits along d from the centre and
        // looks back at it.
        var d = new Vector3D(Math.Cos(pr) * Math.Cos(yr), Math.Cos(pr) * Math.Sin(yr), Math.Sin(pr));
        _cam.Position = _center + d * _dist;
        _cam.LookDirection = -d * _dist;
        // The near plane is 2% of the distance, with a small floor, which keeps depth precision
        // usable when zoomed in close.
        _cam.NearPlaneDistance = Math.Max(0.0005, _dist * 0.02);
        // The far plane reaches well past the whole bounding sphere at any allowed distance.
        _cam.FarPlaneDistance = _dist * 4 + _radius * 8;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A double-click returns to the auto-fitted default instead of starting an orbit.
        if (e.ClickCount >= 2) { ResetView(); e.Handled = true; return; }
        _orbit = true; _last = e.GetPosition(this); CaptureMouse(); e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_orbit) return;
        var p = e.GetPosition(this);
        Orbit(p.X - _last.X, p.Y - _last.Y);
        _last = p;
    }

    /// <summary>Rotate the view by pixel deltas.</summary>
    public void Orbit(double dx, double dy)
    {
        _yaw -= dx * 0.45;
        // Pitch stays inside ±88° so the look direction never becomes parallel to the camera's up
        // direction.
        _pitch = Math.Max(-88, Math.Min(88, _pitch + dy * 0.45));
        _userView = true;
        UpdateCamera();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); _orbit = false; if (IsMouseCaptured) ReleaseMouseCapture(); }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture can be lost without a button-up; stop orbiting here.
        _orbit = false;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel notch zooms by a factor of 1.15. The distance stays between 0.3 and 40 model
        // radii.
        _dist = Math.Max(_radius * 0.3, Math.Min(_radius * 40, _dist * (e.Delta > 0 ? 1 / 1.15 : 1.15)));
        _userView = true;
        UpdateCamera();
        e.Handled = true;
    }

    // Extrude the outer loop, minus its holes, along the solid's axis from From to To;
    // U and V name the model axes the loop's plane coordinates map to.
    static MeshGeometry3D? Extrude(EvnovikShapeSolid s)
    {
        var outer = s.Loops.FirstOrDefault(l => l.Kind != "hole");
        if (outer == null || outer.Pts.Count < 3 || Math.Abs(s.To - s.From) < 1e-9) return null;
        var holes = s.Loops.Where(l => l.Kind == "hole" && l.Pts.Count >= 3)
            .Select(l => Clean(l.Pts.Select(q => new Point(q.X, q.Y)).ToList()))
            .Where(h => h.Count >= 3).ToList();
        var pts = Clean(outer.Pts.Select(q => new Point(q.X, q.Y)).ToList());
        if (pts.Count < 3) return null;
        var mesh = new MeshGeometry3D();
        Point3D P(Point q, double w)
        {
            double x = 0, y = 0, z = 0;
            // Any axis name other than "x" or "y" maps to z.
            void Set(string a, double v) { if (a == "x") x = v; else if (a == "y") y = v; else z = v; }
            Set(s.U, q.X); Set(s.V, q.Y); Set(s.Axis, w);
            return new Point3D(x, y, z);
        }
        void Tri(Point3D a, Point3D b, Point3D c)
        {
            int k = mesh.Positions.Count;
            mesh.Positions.Add(a); mesh.Positions.Add(b); mesh.Positions.Add(c);
            mesh.TriangleIndices.Add(k); mesh.TriangleIndices.Add(k + 1); mesh.TriangleIndices.Add(k + 2);
        }
        foreach (var ring in new[] { pts }.Concat(holes))
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % ring.Count];
                var a0 = P(p, s.From); var b0 = P(q, s.From); var a1 = P(p, s.To); var b1 = P(q, s.To);
                Tri(a0, b0, b1); Tri(a0, b1, a1);
            }
        foreach (var t in Triangulate(pts, holes))
        {
            // The From cap takes the reversed winding (a, c, b) so it faces the opposite way to
            // the To cap.
            Tri(P(t.a, s.From), P(t.c, s.From), P(t.b, s.From));
            Tri(P(t.a, s.To), P(t.b, s.To), P(t.c, s.To));
        }
        return mesh;
    }

    /// <summary>Edges of a solid as thin square beams of width t: every loop edge at
    /// both ends of the extrusion, plus side edges where the outline bends.</summary>
    static MeshGeometry3D? Edges(EvnovikShapeSolid s, double t, out int count)
    {
        count = 0;
        if (Math.Abs(s.To - s.From) < 1e-9 || !(t > 0)) return null;
        var rings = s.Loops.Where(l => l.Pts.Count >= 3)
            .Select(l => Clean(l.Pts.Select(q => new Point(q.X, q.Y)).ToList())).Where(r => r.Count >= 3).ToList();
        if (rings.Count == 0) return null;
        var mesh = new MeshGeometry3D();
        int lines = 0;
        Point3D P(Point q, double w)
        {
            double x = 0, y = 0, z = 0;
            void Set(string a, double v) { if (a == "x") x = v; else if (a == "y") y = v; else z = v; }
            Set(s.U, q.X); Set(s.V, q.Y); Set(s.Axis, w);
            return new Point3D(x, y, z);
        }
        void Beam(Point3D a, Point3D b)
        {
            var axis = b - a;
            if (axis.Length < 1e-9) return;
            axis.Normalize();
            // The helper vector must not be nearly parallel to the beam, or the cross product
            // would degenerate. When the beam runs mostly along Z, X is used instead.
            var pick = Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0);
            var u = Vector3D.CrossProduct(axis, pick); u.Normalize();
            var v = Vector3D.CrossProduct(axis, u); v.Normalize();
            u *= t / 2; v *= t / 2;
            // Each beam is lengthened by half its width at both ends, so beams meeting at a corner
            // overlap instead of leaving a notch.
            a -= axis * (t / 2); b += axis * (t / 2);
            var cs = new[] { a + u + v, a - u + v, a - u - v, a + u - v,
                             b + u + v, b - u + v, b - u - v, b + u - v };
            int k = mesh.Positions.Count;
            foreach (var c in cs) mesh.Positions.Add(c);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                // Only the four sides are built and the ends stay open. The extension makes them
                // overlap at corners.
                mesh.TriangleIndices.Add(k + i); mesh.TriangleIndices.Add(k + j); mesh.TriangleIndices.Add(k + 4 + j);
                mesh.TriangleIndices.Add(k + i); mesh.TriangleIndices.Add(k + 4 + j); mesh.TriangleIndices.Add(k + 4 + i);
            }
            lines++;
        }
        foreach (var ring in rings)
        {
            if (ring.Count > 400) continue; // very dense rings get no edges
            for (int i = 0; i < ring.Count; i++)
            {
                var prev = ring[(i + ring.Count - 1) % ring.Count];
                var cur = ring[i];
                var nxt = ring[(i + 1) % ring.Count];
                Beam(P(cur, s.From), P(nxt, s.From));
                Beam(P(cur, s.To), P(nxt, s.To));
                // Side edges only at creases, not along smooth curves.
                double ax = cur.X - prev.X, ay = cur.Y - prev.Y;
                double bx = nxt.X - cur.X, by = nxt.Y - cur.Y;
                double al = Math.Sqrt(ax * ax + ay * ay), bl = Math.Sqrt(bx * bx + by * by);
                if (al < 1e-12 || bl < 1e-12) continue;
                // 0.906 is about cos 25°. A side edge is drawn only where the outline turns by
                // more than about 25°.
                double turn = (ax * bx + ay * by) / (al * bl); // cos of the turning angle
                if (turn < 0.906) Beam(P(cur, s.From), P(cur, s.To)); // only real bends
            }
        }
        count = lines;
        return mesh;
    }

    static List<Point> Clean(List<Point> pts)
    {
        var o = new List<Point>();
        // Consecutive duplicate points are dropped, and so is a closing point that repeats the
        // first one.
        foreach (var p in pts) if (o.Count == 0 || Dist2(o[^1], p) > 1e-16) o.Add(p);
        if (o.Count > 1 && Dist2(o[0], o[^1]) <= 1e-16) o.RemoveAt(o.Count - 1);
        return o;
    }

    static double Dist2(Point a, Point b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>Outer CCW, holes CW. Bridge each hole (rightmost first) into the outer
    /// ring through the closest vertex pair whose connection crosses no edge, then
    /// ear-clip.</summary>
    public static List<(Point a, Point b, Point c)> Triangulate(List<Point> outer, List<List<Point>> holes)
    {
        var ord = new List<Point>(outer);
        // The outer ring must be counter-clockwise and the holes clockwise for the convexity test
        // in the ear-clipper.
        if (Area(ord) < 0) ord.Reverse();
        var hs = holes.Select(h => { var o = new List<Point>(h); if (Area(o) > 0) o.Reverse(); return o; }).ToList();
        // Bridging the rightmost hole first keeps the earlier bridges away from the holes still to
        // be merged.
        foreach (var h in hs.OrderByDescending(h => h.Max(p => p.X)))
        {
            int oi = -1, hi = -1; double best = double.MaxValue;
            for (int i = 0; i < ord.Count; i++)
                for (int j = 0; j < h.Count; j++)
                {
                    double d = Dist2(ord[i], h[j]);
                    if (d >= best) continue;
                    bool blocked = false;
                    for (int k = 0; k < ord.Count && !blocked; k++)
                        blocked = SegCross(ord[i], h[j], ord[k], ord[(k + 1) % ord.Count]);
                    foreach (var other in hs)
                        for (int k = 0; k < other.Count && !blocked; k++)
                            blocked = SegCross(ord[i], h[j], other[k], other[(k + 1) % other.Count]);
                    if (!blocked) { best = d; oi = i; hi = j; }
                }
            // A hole with no unblocked bridge is not merged and so is left out of the caps.
            if (oi < 0) continue;
            var merged = new List<Point>(ord.Count + h.Count + 2);
            merged.AddRange(ord.Take(oi + 1));
            // This loop runs h.Count + 1 times, so the hole is walked fully around back to h[hi].
            // Adding ord[oi] after it closes a zero-width seam.
            for (int k = 0; k <= h.Count; k++) merged.Add(h[(hi + k) % h.Count]);
            merged.Add(ord[oi]);
            merged.AddRange(ord.Skip(oi + 1));
            ord = merged;
        }

        // Ear-clip: zero-area ears (bridge seams) are skipped, and when no ear is
        // found a collinear vertex is dropped instead.
        var tris = new List<(Point a, Point b, Point c)>();
        var idx = Enumerable.Range(0, ord.Count).ToList();
        // The guard bounds the loop at roughly n² passes, so a degenerate ring cannot spin
        // forever.
        int guard = ord.Count * ord.Count + 16;
        while (idx.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int k = 0; k < idx.Count; k++)
            {
                var a = ord[idx[(k + idx.Count - 1) % idx.Count]];
                var b = ord[idx[k]];
                var c = ord[idx[(k + 1) % idx.Count]];
                // In a counter-clockwise ring, only strictly convex corners can be ears. Collinear
                // and reflex corners are passed over.
                if (Cross(a, b, c) <= 1e-18) continue;
                bool empty = true;
                for (int m = 0; m < idx.Count && empty; m++)
                {
                    var p = ord[idx[m]];
                    // Points equal to a corner are ignored. Bridge seams duplicate vertices, and
                    // without this every ear touching a seam would count as blocked.
                    if (Dist2(p, a) < 1e-18 || Dist2(p, b) < 1e-18 || Dist2(p, c) < 1e-18) continue;
                    if (InTri(p, a, b, c)) empty = false;
                }
                if (empty) { tris.Add((a, b, c)); idx.RemoveAt(k); clipped = true; break; }
            }
            if (!clipped)
            {
                int zap = -1;
                for (int k = 0; k < idx.Count; k++)
                {
                    var a = ord[idx[(k + idx.Count - 1) % idx.Count]];
                    var b = ord[idx[k]];
                    var c = ord[idx[(k + 1) % idx.Count]];
                    if (Math.Abs(Cross(a, b, c)) <= 1e-18) { zap = k; break; }
                }
                if (zap < 0) break;
                idx.RemoveAt(zap);
            }
        }
        // The last three indices form the final triangle, unless they are collinear.
        if (idx.Count == 3 && Math.Abs(Cross(ord[idx[0]], ord[idx[1]], ord[idx[2]])) > 1e-18)
            tris.Add((ord[idx[0]], ord[idx[1]], ord[idx[2]]));
        return tris;
    }

    static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    static double Area(List<Point> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++) { var q = p[i]; var n = p[(i + 1) % p.Count]; a += q.X * n.Y - n.X * q.Y; }
        return a / 2;
    }

    static bool SegCross(Point a, Point b, Point c, Point d)
    {
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    static bool InTri(Point p, Point a, Point b, Point c)
    {
        double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        // Points on an edge count as inside, so an ear that touches another vertex is rejected.
        return !(neg && pos);
    }
}
