// The element record carries STATEMENT INPUTS — where it is, how big, what
// type, and its own instance values (`inst`) — never derived BIM output;
// geometry is derived downstream.

using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

public sealed record BimElement
{
    /// <summary>
    /// The one recognised <see cref="AttFace"/> value: the attached end sits on
    /// the core face.
    /// </summary>
    public const string FaceCore = "core";

    public string Id { get; init; } = "";
    public string Tpl { get; init; } = "";
    public string Fam { get; init; } = "";
    public string Type { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public double Rot { get; init; }      // degrees CCW about the element origin
    public string Base { get; init; } = "";
    public double BaseOff { get; init; }  // (mm)
    public string Top { get; init; } = "";
    public double TopOff { get; init; }   // (mm)
    public IReadOnlyList<string>? Grid { get; init; }
    public IReadOnlyDictionary<string, object> Inst { get; init; } = new Dictionary<string, object>(StringComparer.Ordinal);
    public string Note { get; init; } = "";

    // ---------- LINE — a second point turns the rectangle into a line:
    // direction (from the two points), span (their distance), plus end
    // extensions and justifications. X2=null ⇔ the rectangle path. All
    // additive & optional.
    public double? X2 { get; init; }
    public double? Y2 { get; init; }
    /// <summary>B-end grids, composing with Grid (start).</summary>
    public IReadOnlyList<string>? Grid2 { get; init; }
    public double StartOff { get; init; }   // extension past the first point (mm)
    public double EndOff { get; init; }     // extension past the second point (mm)
    public string YJust { get; init; } = "";   // "x" axis centerline | "w" wire line | "l" left — across to heading
    public string ZJust { get; init; } = "";   // "x" axis centerline | "w" wire line | "ab" soffit — vertical
    // ---------- ARC (spec 16): `bu` is the DXF bulge of the line; 0 is the
    // straight line. Radius and central angle are derived from (span, bu) at
    // read. Omitted ≡ 0.
    public double Bulge { get; init; }
    // Vertical end rises; both 0 = a level prism; a positive ZA raises the
    // A (first-point) end.
    public double ZA { get; init; }
    public double ZB { get; init; }

    /// <summary>
    /// Closed planar boundary loops in element-local XY (mm); null for every
    /// element that is not a sketch. The first loop needs three or more
    /// vertices for the element to count as a sketch.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>>? Sketch { get; init; }

    /// <summary>Per-edge bulges, index-parallel to <see cref="Sketch"/>; null when every edge is straight.</summary>
    public IReadOnlyList<IReadOnlyList<double>>? SketchB { get; init; }

    /// <summary>Join overrides keyed by the other element's id; values x/w/l only.</summary>
    public IReadOnlyDictionary<string, string>? Jo { get; init; }

    public bool Mirror { get; init; }
    public string Host { get; init; } = "";
    public double HostT { get; init; }
    public bool Facing { get; init; }

    public bool IsHosted => Host.Length > 0;

    /// <summary>
    /// Later loops are not size-checked here; only the first loop decides whether the element
    /// counts as a sketch.
    /// </summary>
    public bool IsSketch => Sketch is { Count: > 0 } && Sketch[0].Count >= 3;

    /// <summary>
    /// Sloped top planes over the same footprint as <see cref="Sketch"/>;
    /// read and written only for sketches. Null = every existing element,
    /// byte-for-byte. PLAN §10 T1.
    /// </summary>
    public SlabSlope? Slope { get; init; }

    /// <summary>
    /// A54 general multi-face planar solid: oriented planes cut the extrusion
    /// of the same sketch footprint. Null = every existing element byte-for-byte.
    /// </summary>
    public SlabShape? Shape { get; init; }

    /// <summary>
    /// Grid anchor of a sketch in its own local units (mm); read and written
    /// only for sketches. Null on every other element.
    /// </summary>
    public GridAnchor? GridO { get; init; }

    /// <summary>
    /// Roof edges per sketch loop, per edge — the <see cref="RoofEdge"/>
    /// family. Subordinate to <see cref="Sketch"/>; null when every edge is
    /// the default.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<RoofEdge>>? RoofE { get; init; }

    /// <summary>
    /// Persisted per-vertex edge ids of each sketch loop. Null when absent or
    /// when the stored ids do not fit the loops they came with.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>>? EdgeIds { get; init; }

    /// <summary>
    /// Structural validity of <see cref="EdgeIds"/>: one positive DISTINCT id
    /// per vertex of the SAME loop. A loop rewritten under a stale list is not
    /// valid and its ids are not written.
    /// </summary>
    public bool EdgeIdsValid => EdgeIdsFit(EdgeIds, Sketch);

    // ---------- port attachment (PLAN §7 L4) ----------
    /// <summary>
    /// Distinct ids of the elements a line end is attached over; null when
    /// the line is free.
    /// </summary>
    public IReadOnlyList<string>? AttTop { get; init; }
    /// <summary>
    /// The mate itself — today only <see cref="FaceCore"/>; blank is the
    /// zero-offset air-gap.
    /// </summary>
    public string AttFace { get; init; } = "";

    /// <summary>
    /// PackAtt never yields an empty list, so a non-null AttTop from Parse always has at least one
    /// id.
    /// </summary>
    public bool IsAttached => AttTop is { Count: > 0 };

    /// <summary>Pure packing rule, unit-tested: null for null/empty, else
    /// distinct ids in input order minus the element's own (an element never
    /// attaches over itself).</summary>
    public static IReadOnlyList<string>? PackAtt(IEnumerable<string>? ids, string self)
    {
        // A null input gives null. An input whose ids are all blank, self or repeats also gives
        // null, never an empty list.
        if (ids is null) return null;
        var list = new List<string>();
        foreach (var i in ids)
            if (!string.IsNullOrEmpty(i) && i != self && !list.Contains(i)) list.Add(i);
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// L1 structural fit, pure and unit-tested: true only when there is one
    /// list per loop and one positive DISTINCT id per vertex of the SAME loop;
    /// null ids or loops never fit.
    /// </summary>
    public static bool EdgeIdsFit(IReadOnlyList<IReadOnlyList<int>>? ids,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>>? loops)
    {
        // The list count must equal the loop count; a missing list for any loop fails the whole
        // fit.
        if (ids is null || loops is null || ids.Count != loops.Count) return false;
        // One set spans every loop, so ids must be distinct across the whole sketch. Loops of 3
        // and 4 vertices need 7 different positive ids.
        var seen = new HashSet<int>();
        for (int k = 0; k < ids.Count; k++)
        {
            if (ids[k] is null || loops[k] is null || ids[k].Count != loops[k].Count) return false;
            foreach (var id in ids[k])
                if (id <= 0 || !seen.Add(id)) return false;
        }
        return true;
    }

    /// <summary>Fresh distinct positive ids for the given loops, one per vertex, in
    /// list order, counting up from 1.</summary>
    public static List<IReadOnlyList<int>> FreshEdgeIds(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops)
    {
        var ids = new List<IReadOnlyList<int>>(loops.Count);
        int n = 0;
        // The counter runs on across loops. Loops of 3 and 4 vertices get [1,2,3] and [4,5,6,7]. A
        // null loop gets an empty list, which then fails EdgeIdsFit against that loop.
        foreach (var lp in loops)
            ids.Add(Enumerable.Range(0, lp?.Count ?? 0).Select(_ => ++n).ToList());
        return ids;
    }

    /// <summary>
    /// L1 persistence — written exactly when the element is a sketch and
    /// <see cref="EdgeIdsValid"/>; the SAME gate decides null on the way out, so a
    /// cache built from the returned list is valid by construction.
    /// </summary>
    public JsonArray? EdgeIdsJson()
        => IsSketch && EdgeIdsValid
            ? new JsonArray(EdgeIds!.Select(L =>
                (JsonNode)new JsonArray(L.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray())).ToArray())
            : null;

    /// <summary>
    /// Adopt a parsed array iff structurally fit for the loops it came with;
    /// anything else is null — stale ids must not reach a cache at all.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>>? EdgeIdsFrom(JsonNode? n,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>>? sk)
    {
        if (n is not JsonArray jl || sk is null) return null;
        var ids = new List<IReadOnlyList<int>>();
        foreach (var k in jl)
        {
            if (k is not JsonArray ja) return null;
            var row = new List<int>(ja.Count);
            foreach (var q in ja)
            {
                if (q is not JsonValue jv) return null;
                // Integral doubles are accepted as ids, so 3.0 reads as 3. A value like 3.5, a
                // zero, a negative or a string rejects the whole array, not just that entry.
                if (jv.TryGetValue<int>(out var v)) row.Add(v);
                else if (jv.TryGetValue<double>(out var d)
                         && Math.Abs(d - Math.Round(d)) < 1e-9 && d > 0 && d < int.MaxValue)
                    row.Add((int)Math.Round(d));
                else return null;
            }
            ids.Add(row);
        }
        // Ids parse but still fail the fit when counts differ from the loops or any id repeats.
        return EdgeIdsFit(ids, sk) ? ids : null;
    }

    /// <summary>
    /// Resolve edge <paramref name="i"/> of loop <paramref name="k"/> to its roof edge.
    /// Missing, malformed, or out-of-window entries demote to <see cref="RoofEdge.Default"/>.
    /// </summary>
    public RoofEdge RoofAt(int k, int i)
    {
        if (RoofE is null || Sketch is null || k < 0 || k >= RoofE.Count || k >= Sketch.Count)
            return RoofEdge.Default;
        var loop = RoofE[k];
        // A roof row whose length differs from its loop's vertex count is ignored entirely. Every
        // edge of that loop then resolves to Default, not just the missing tail.
        return loop.Count != Sketch[k].Count || i < 0 || i >= loop.Count || loop[i] is not { } e ? RoofEdge.Default : e;
    }

    /// <summary>
    /// The normalized per-vertex row: exactly one roof edge for every vertex in loop
    /// <paramref name="k"/>, even when the original JSON/author rows are sparse or
    /// malformed.
    /// </summary>
    public List<RoofEdge> RoofOf(int k)
    {
        int n = Sketch is not null && k >= 0 && k < Sketch.Count ? Sketch[k].Count : 0;
        var row = new List<RoofEdge>(n);
        for (int i = 0; i < n; i++)
            row.Add(RoofAt(k, i));
        return row;
    }

    /// <summary>
    /// An all-Default document packs to null; otherwise every loop has one
    /// exact edge row.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<RoofEdge>>? PackRoof(IEnumerable<IReadOnlyList<RoofEdge>>? loops)
    {
        if (loops is null) return null;
        // Null entries become Default and a null row becomes empty, so no null reaches RoofAt. The
        // document packs to null when nothing differs from Default.
        var list = loops.Select(r => r is not null
            ? (IReadOnlyList<RoofEdge>)r.Select(x => x ?? RoofEdge.Default).ToList()
            : (IReadOnlyList<RoofEdge>)new List<RoofEdge>()).ToList();
        return list.Any(r => r.Any(x => !x.IsDefault)) ? list : null;
    }

    /// <summary>Serialization rule: null unless some edge of some loop carries
    /// a non-default roof edge; rows are normalized to one entry per vertex.</summary>
    public JsonArray? RoofJson()
    {
        if (RoofE is null || Sketch is null) return null;
        // Rows are rebuilt through RoofOf, so the output always has one row per sketch loop and
        // one entry per vertex, even when RoofE is shorter or mis-sized.
        var fitted = Enumerable.Range(0, Sketch.Count).Select(RoofOf).ToList();
        if (!fitted.Any(r => r.Any(x => !x.IsDefault))) return null;   // none carry a ridge
        return new JsonArray(fitted.Select(r =>
            (JsonNode)new JsonArray(r.Select(x => x.ToJson()).ToArray())).ToArray());
    }

    /// <summary>Rigid re-frame of <see cref="GridO"/> from this element's frame
    /// to the frame at (x, y, rot).</summary>
    public GridAnchor? GridORebased(double x, double y, double rot)
    {
        if (GridO is null) return null;
        // The anchor is taken first to world coordinates using this element's own X, Y and Rot,
        // then into the target frame by the inverse rotation. For example, with X=100, Y=0, Rot=0
        // and GridO=(10,0), re-basing to (0, 0, 90) gives world (110, 0) and then local (0, -110).
        double a0 = Rot * Math.PI / 180.0;                    // FRAME → WORLD
        double cos0 = Math.Cos(a0), sin0 = Math.Sin(a0);
        double a1 = rot * Math.PI / 180.0;                    // WORLD → NEW FRAME
        double cos1 = Math.Cos(a1), sin1 = Math.Sin(a1);
        double wx = X + GridO.X * cos0 - GridO.Y * sin0 - x;
        double wy = Y + GridO.X * sin0 + GridO.Y * cos0 - y;
        return GridO with { X = wx * cos1 + wy * sin1, Y = -wx * sin1 + wy * cos1 };
    }

    /// <summary>SHAPE as a rigid two-frame re-base (sibling of
    /// <see cref="GridORebased"/>): world via the element's OWN Rot/X/Y, then
    /// world→new-frame about (x,y,rot).</summary>
    public SlabShape? ShapeRebased(double x, double y, double rot)
    {
        if (Shape is null) return null;
        double a0 = Rot * Math.PI / 180.0;
        double c0 = Math.Cos(a0), s0 = Math.Sin(a0);
        double a1 = rot * Math.PI / 180.0;
        double c1 = Math.Cos(a1), s1 = Math.Sin(a1);
        // The origin is copied into locals before the lambda; the mapping is the same two-frame
        // composition as GridORebased, applied to every point of the shape.
        double ox = X, oy = Y;
        return Shape.Map(q =>
        {
            double wx = ox + q.X * c0 - q.Y * s0 - x;
            double wy = oy + q.X * s0 + q.Y * c0 - y;
            return (wx * c1 + wy * s1, -wx * s1 + wy * c1);
        });
    }

    /// <summary>SLOPE as a rigid two-frame re-base (sibling of
    /// <see cref="GridORebased"/>/<see cref="ShapeRebased"/>): the same
    /// horizontal composition, without a height move.</summary>
    public SlabSlope? SlopeRebased(double x, double y, double rot)
    {
        if (Slope is null) return null;
        double a0 = Rot * Math.PI / 180.0;
        double c0 = Math.Cos(a0), s0 = Math.Sin(a0);
        double a1 = rot * Math.PI / 180.0;
        double c1 = Math.Cos(a1), s1 = Math.Sin(a1);
        // This uses the same horizontal mapping as ShapeRebased, applied to the slope's points.
        double ox = X, oy = Y;
        return Slope.Map(q =>
        {
            double wx = ox + q.X * c0 - q.Y * s0 - x;
            double wy = oy + q.X * s0 + q.Y * c0 - y;
            return (wx * c1 + wy * s1, -wx * s1 + wy * c1);
        }, false);
    }

    // ---------- spec-16 arc accessors -----

    /// <summary>Bulge of edge <paramref name="i"/> of loop <paramref name="k"/>;
    /// absent, malformed or out-of-window entries demote to the straight edge (0).</summary>
    public double BulgeAt(int k, int i)
    {
        if (SketchB is null || Sketch is null || k < 0 || k >= SketchB.Count || k >= Sketch.Count) return 0;
        var loop = SketchB[k];
        // Non-finite bulges and rows of the wrong length read as straight edges (0).
        return loop.Count != Sketch[k].Count || i < 0 || i >= loop.Count || !double.IsFinite(loop[i]) ? 0 : loop[i];
    }

    /// <summary>Normalized per-vertex bulge row for loop <paramref name="k"/>,
    /// index-parallel to Sketch.</summary>
    public List<double> BulgesOf(int k)
    {
        int n = Sketch is not null && k >= 0 && k < Sketch.Count ? Sketch[k].Count : 0;
        var row = new List<double>(n);
        for (int i = 0; i < n; i++) row.Add(BulgeAt(k, i));
        return row;
    }

    /// <summary>Any loop carrying a nonzero bulge.</summary>
    public bool HasArcEdges => SketchB is not null && Sketch is not null
        && Enumerable.Range(0, Math.Min(SketchB.Count, Sketch.Count)).Any(k => BulgesOf(k).Any(b => Math.Abs(b) > 1e-9));

    /// <summary>All-straight document packs to null (byte-identical to before);
    /// each row is index-parallel to its Sketch loop, non-finite entries scrubbed.</summary>
    public static IReadOnlyList<IReadOnlyList<double>>? PackBulges(IEnumerable<IReadOnlyList<double>>? loops)
    {
        if (loops is null) return null;
        var list = loops.Select(b => b is not null
            ? (IReadOnlyList<double>)b.Select(v => double.IsFinite(v) && Math.Abs(v) > 1e-9 ? Math.Round(v, 12) : 0.0).ToList()
            : (IReadOnlyList<double>)new List<double>()).ToList();
        // A sketch with only straight edges keeps SketchB null, and every point is then written as
        // plain [x, y].
        return list.Any(b => b.Any(v => v != 0.0)) ? list : null;
    }

    // ---------- LINE accessors ----------

    public bool IsLine => X2.HasValue && Y2.HasValue;

    /// <summary>Span = the two points' distance, 0 for a rectangle.</summary>
    public double Span => IsLine ? Math.Sqrt((X2!.Value - X) * (X2!.Value - X) + (Y2!.Value - Y) * (Y2!.Value - Y)) : 0;

    // ---------- ARC geometry (spec 16) ----------

    /// <summary>A line with a nonzero bulge.</summary>
    public bool IsArc => IsLine && Math.Abs(Bulge) > 1e-9;

    /// <summary>Length along the arc (= Span for a straight line).</summary>
    public double PathLength => IsArc ? ArcLength(Span, Bulge) : Span;

    /// <summary>Arc length for chord c and DXF bulge b: radius R=(c/2)/sin(θ/2) at
    /// central angle θ=4·atan|bulge|, so L=R·θ=(c/2)/sin(θ/2)·θ.</summary>
    public static double ArcLength(double c, double b)
    {
        // The central angle is θ = 4·atan|b|. For b = 1, θ = π, a half circle: with chord c = 2, R
        // = 1 and L = π ≈ 3.1416. The 1e-12 cut returns the chord, avoiding 0/0 as sin(θ/2) goes
        // to 0.
        double t = 4 * Math.Atan(Math.Abs(b));
        return t < 1e-12 ? c : c / (2 * Math.Sin(t / 2)) * t;
    }

    /// <summary>The attach key.</summary>
    public string Key => KeyPrefix + Id;
    public const string KeyPrefix = "el:";

    /// <summary>
    /// The id is "el" followed by the first 10 hex digits of a new GUID, 12 characters in all.
    /// </summary>
    public static string NewId() => "el" + Guid.NewGuid().ToString("N")[..10];

    // ---------- canonical persistence ----------

    /// <summary>Canonical JSON: FLAT keys, inst serialized in ordinal key order
    /// so two serializations of an equal element are byte-identical.</summary>
    public string ToJson()
    {
        var obj = new JsonObject
        {
            ["id"] = Id, ["tpl"] = Tpl, ["fam"] = Fam, ["type"] = Type,
            ["x"] = X, ["y"] = Y, ["rot"] = Rot,
            ["base"] = Base, ["baseOff"] = BaseOff,
            ["top"] = Top, ["topOff"] = TopOff,
        };
        if (Grid is not null) obj["grid"] = new JsonArray(Grid.Select(g => (JsonNode)JsonValue.Create(g)!).ToArray());
        if (IsLine)
        {
            obj["x2"] = X2!.Value;
            obj["y2"] = Y2!.Value;
            if (Grid2 is not null) obj["grid2"] = new JsonArray(Grid2.Select(g => (JsonNode)JsonValue.Create(g)!).ToArray());
            obj["so"] = StartOff;
            obj["eo"] = EndOff;
            if (YJust.Length > 0) obj["yj"] = YJust;   // elision: absent ⇔ empty
            if (ZJust.Length > 0) obj["zj"] = ZJust;
            if (IsArc) obj["bu"] = Bulge;
            if (ZA != 0) obj["za"] = ZA;   // elision: absent ⇔ 0
            if (ZB != 0) obj["zb"] = ZB;
        }
        if (IsSketch) obj["sk"] = new JsonArray(Sketch!.Select((L, k) => (JsonNode)new JsonArray(
            L.Select((q, i) =>
            {
                double b = BulgeAt(k, i);
                // The bulge is written as a third point entry only when nonzero; Parse reads a
                // missing third entry as 0.
                return b == 0 ? new JsonArray(JsonValue.Create(q.X)!, JsonValue.Create(q.Y)!) as JsonNode
                    : new JsonArray(JsonValue.Create(q.X)!, JsonValue.Create(q.Y)!, JsonValue.Create(b)!);
            }).ToArray())).ToArray());
        var fo = new JsonObject();
        // Inst is sorted by ordinal key so equal elements serialise byte-identically. Non-finite
        // doubles and values that are not double, bool or string are written as JSON null.
        foreach (var e in Inst.OrderBy(k => k.Key, StringComparer.Ordinal))
            fo[e.Key] = e.Value switch { double d when double.IsFinite(d) => JsonValue.Create(d), bool b => JsonValue.Create(b), string s => JsonValue.Create(s), _ => null };
        obj["inst"] = fo;
        if (Note.Length > 0) obj["note"] = Note;
        if (Jo is { Count: > 0 }) obj["jo"] = JoJson(Jo);
        if (Mirror && !IsSketch) obj["mi"] = true;   // room sketches REJECT mirror
        if (IsSketch && Slope is not null) obj["sl"] = Slope.ToJson();         // omit-when-empty
        if (IsSketch && Shape is not null) obj["sh"] = Shape.ToJson();         // omit-when-empty
        if (IsSketch && RoofE is not null)
        {
            var rj = RoofJson();
            if (rj is not null) obj["re"] = rj;             // omit-when-empty
        }
        // EdgeIdsJson applies the sketch and fit gate itself, so no IsSketch check is needed here.
        var ei = EdgeIdsJson();
        if (ei is not null) obj["ei"] = ei;                   // omit-when-empty
        if (IsSketch && GridO is not null) obj["go"] = GridO.ToJson();         // omit-when-empty
        if (IsHosted) { obj["host"] = Host; obj["ht"] = HostT; if (Facing) obj["fc"] = true; }
        // Attachments are written only for lines; Parse likewise reads "at" only when x2 and y2
        // are present.
        if (IsLine && IsAttached) obj["at"] = new JsonArray(AttTop!.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
        if (IsLine && IsAttached && AttFace == FaceCore) obj["af"] = FaceCore;   // elision: absent ⇔ air-gap
        return obj.ToJsonString();
    }

    public static JsonObject JoJson(IReadOnlyDictionary<string, string> jo)
    {
        var o = new JsonObject();
        // Keys are sorted ordinally for byte-stable output; invalid values are skipped, so the
        // resulting object may be empty.
        foreach (var e in jo.OrderBy(k => k.Key, StringComparer.Ordinal))
            if (IsJoinValue(e.Value)) o[e.Key] = e.Value;
        return o;
    }

    public static bool IsJoinValue(string v) => v is "x" or "w" or "l";   // x/w/l ONLY

    /// <summary>The membrane contract: any parse failure ⇒ null.</summary>
    public static BimElement? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            // A missing or non-string value reads as "", and a missing or non-finite number reads
            // as 0. Wrong types therefore never fail the parse.
            string S(string n) => o[n] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            double N(string n) => o[n] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : 0;
            var inst = new Dictionary<string, object>(StringComparer.Ordinal);
            // A JSON null, object or array under "inst" is kept as a null entry rather than
            // dropped. A round trip keeps the key with a null value.
            if (o["inst"] is JsonObject fo)
                foreach (var kv in fo)
                    if (kv.Value is not JsonValue v) inst[kv.Key] = null!;
                    else if (v.TryGetValue<bool>(out var b)) inst[kv.Key] = b;
                    else if (v.TryGetValue<double>(out var d)) inst[kv.Key] = d;
                    else if (v.TryGetValue<string>(out var s)) inst[kv.Key] = s;
                    else inst[kv.Key] = null!;
            List<string>? grid = null;
            if (o["grid"] is JsonArray ga)
                grid = ga.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList();
            List<string>? grid2 = null;
            if (o["grid2"] is JsonArray g2)
                grid2 = g2.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList();
            double? NN(string n) => o[n] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;
            var x2 = NN("x2"); var y2 = NN("y2");
            bool isLine = x2.HasValue && y2.HasValue;
            // sketch footprint: read only for non-line elements
            List<IReadOnlyList<(double X, double Y)>>? sk = null;
            // Sketch loops are read only for non-line elements. A record carrying both "x2"/"y2"
            // and "sk" parses as a line, and its sketch is dropped.
            if (!isLine && o["sk"] is JsonArray ska)
            {
                sk = new List<IReadOnlyList<(double X, double Y)>>();
                foreach (var loopNode in ska.OfType<JsonArray>())
                {
                    var qs = loopNode.OfType<JsonArray>().Where(q => q.Count is 2 or 3).ToList();
                    sk.Add(qs.Select(q => (Dbl(q[0]), Dbl(q[1]))).ToList());
                }
                // The whole sketch is discarded when the first loop ends up with fewer than three
                // valid points, for example after 1- or 4-entry points are filtered out. Later
                // loops are kept whatever their size.
                if (sk.Count == 0 || sk[0].Count < 3) sk = null;
            }
            List<IReadOnlyList<double>>? bu = null;   // spec 16: per-edge bulge, index-parallel to sk
            // The second pass applies the same per-point filter as the first: arrays of 2 or 3
            // entries only. That keeps each bulge row index-parallel to its sketch loop. A point
            // like [x, y, b] gives vertex (x, y) and bulge b for the edge that starts at it; a
            // 2-entry point gives bulge 0.
            if (!isLine && sk is not null && o["sk"] is JsonArray ska2)
            {
                bu = new List<IReadOnlyList<double>>();
                foreach (var loopNode in ska2.OfType<JsonArray>())
                {
                    var qs = loopNode.OfType<JsonArray>().Where(q => q.Count is 2 or 3).ToList();
                    bu.Add(qs.Select(q => q.Count == 3 ? Dbl(q[2]) : 0.0).ToList());
                }
            }
            var id0 = S("id");
            // Without an id the record is rejected outright, not returned with a blank Id.
            if (id0.Length == 0) return null;     // the firm-id invariant
            // `jo`: strictly x/w/l, keyed by other elements' ids; empty ⇒ null.
            Dictionary<string, string>? jo = null;
            if (o["jo"] is JsonObject jo0)
                foreach (var kv in jo0)
                    if (kv.Key.Length > 0 && kv.Key != id0
                        && kv.Value is JsonValue jv0 && jv0.TryGetValue<string>(out var jv1) && IsJoinValue(jv1))
                        (jo ??= new Dictionary<string, string>(StringComparer.Ordinal))[kv.Key] = jv1;
            var r = new BimElement
            {
                Id = id0,
                Tpl = S("tpl"), Fam = S("fam"), Type = S("type"),
                X = N("x"), Y = N("y"), Rot = N("rot"),
                Base = S("base"), BaseOff = N("baseOff"),
                Top = S("top"), TopOff = N("topOff"),
                Grid = grid, Inst = inst,
                Note = S("note"),
                X2 = isLine ? x2 : null, Y2 = isLine ? y2 : null, Grid2 = isLine ? grid2 : null,
                StartOff = isLine ? N("so") : 0, EndOff = isLine ? N("eo") : 0,
                YJust = isLine ? S("yj") : "", ZJust = isLine ? S("zj") : "",
                Sketch = sk, SketchB = PackBulges(bu), Jo = jo,
                Bulge = isLine ? N("bu") : 0, ZA = isLine ? N("za") : 0, ZB = isLine ? N("zb") : 0,
                Mirror = sk is null && (o["mi"] as JsonValue)?.TryGetValue<bool>(out var mi) == true && mi,
                Host = isLine || sk is not null ? "" : S("host"), HostT = isLine || sk is not null ? 0 : N("ht"),
                Facing = (o["fc"] as JsonValue)?.TryGetValue<bool>(out var fc) == true && fc,
                Slope = sk is not null ? SlabSlope.FromJson(o["sl"]) : null,   // omit-when-empty read
                Shape = sk is not null ? SlabShape.FromJson(o["sh"]) : null,
                RoofE = sk is not null && o["re"] is JsonArray rea
                    ? PackRoof(rea.Select(L => L is not JsonArray ja ? null : (IReadOnlyList<RoofEdge>)ja
                        .Select(RoofEdge.FromJson).ToList()))
                    : null,
                GridO = sk is not null ? GridAnchor.FromJson(o["go"]) : null,
                EdgeIds = sk is not null ? EdgeIdsFrom(o["ei"], sk) : null,
                AttTop = isLine && o["at"] is JsonArray
                    ? PackAtt(((JsonArray)o["at"]!).Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : ""), id0)
                    : null,
                AttFace = isLine && o["at"] is JsonArray && S("af") == FaceCore ? FaceCore : "",
            };
            return r;
        }
        catch (Exception) { return null; }   // membrane: tolerant read, never partial
    }

    /// <summary>A finite number from a JSON value, else 0.</summary>
    internal static double Dbl(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : 0;
}
