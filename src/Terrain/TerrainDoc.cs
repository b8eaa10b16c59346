/*
 * Holds a drawing's terrain settings and features (ground mesh, geological layers, pits, walls,
 * areas, boreholes) and moves them to and from JSON with the shared JsonOpts. Reading goes through
 * Parse, which deserializes and then runs Normalize, and Clone round-trips through ToJson and
 * Parse, so a successful clone comes back normalized too. Normalize repairs the object in place:
 * it resets non-finite or out-of-range numbers, drops null or malformed entries, and renumbers
 * mesh indices after dropping points. It also sets default-valued optional fields to null so they
 * are left out on write. Across items it makes each hosted pit point at an existing unhosted pit
 * and keeps wall Ids apart from pit Ids, which SheetHost relies on when it searches pits before
 * walls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Terrain;

/// <summary>
/// Tài liệu Địa hình của một bản vẽ (đọc/ghi JSON).
/// </summary>
public sealed class TerrainDoc
{
    /// <summary>Phiên bản định dạng Địa hình hiện hành.</summary>
    public const string FormatName = "innoterrain/1";

    /// <summary>
    /// One static options instance is shared by ToJson and Parse. Names are written camelCase but
    /// read case-insensitively, and null properties are skipped on write. That is why Normalize
    /// turns many default values into null: they then vanish from the file.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // "0.5" đọc như số
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Định dạng (chỉ ghi, để sau này migrate theo phiên bản).</summary>
    public string Format { get; set; } = FormatName;

    public bool Visible { get; set; } = true;

    /// <summary>0.05–1.</summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>Khoảng cách đường đồng mức, mét.</summary>
    public double Contour { get; set; } = 0.5;

    public bool Block { get; set; } = true;

    /// <summary>Chiều sâu khối đất (m), tối thiểu 1.</summary>
    public double BaseDepth { get; set; } = 15.0;

    /// <summary>Các lớp địa chất (tối đa 8).</summary>
    public List<TerrainLayer> Layers { get; set; } = new();

    /// <summary>
    /// May stay null; Normalize only cleans the ground when it is present.
    /// </summary>
    public TerrainGround Ground { get; set; }

    /// <summary>
    /// Normalize replaces an extent whose Valid is false with null rather than repairing it.
    /// </summary>
    public TerrainExtent Extent { get; set; }

    /// <summary>Hố đào.</summary>
    public List<TerrainPit> Pits { get; set; } = new();

    /// <summary>Tường vây / cừ.</summary>
    public List<TerrainWall> Walls { get; set; } = new();

    /// <summary>Khu thi công.</summary>
    public List<TerrainArea> Areas { get; set; } = new();

    /// <summary>Hố khoan.</summary>
    public List<TerrainBorehole> Boreholes { get; set; } = new();

    /// <summary>Hệ toạ độ hố khoan. "project": x,y là TỌA ĐỘ PHẲNG (mét). "geo": lat/lon độ thập phân.</summary>
    public string HoleCs { get; set; } = "project";

    /// <summary>
    /// Plain flag; Normalize leaves it untouched.
    /// </summary>
    public bool ShowHoles { get; set; } = true;

    /// <summary>Ba lớp địa chất mặc định.</summary>
    public static List<TerrainLayer> DefaultLayers() =>
        new()
        {
            new TerrainLayer { Id = "L1", Name = "Lớp 1: Đất san lấp", Color = TerrainSoils.DefaultColor(0), Thick = 1, Grade = "I", Soil = "muon" },
            new TerrainLayer { Id = "L2", Name = "Lớp 2: Sét pha", Color = TerrainSoils.DefaultColor(1), Thick = 3, Grade = "II", Soil = "thit" },
            new TerrainLayer { Id = "L3", Name = "Lớp 3: Sét", Color = TerrainSoils.DefaultColor(2), Thick = 0, Grade = "III", Soil = "set" },
        };

    /// <summary>Mọi host cừ/tường: hố đào trước, rồi tường.</summary>
    public IEnumerable<ITerrainSheetHost> SheetHosts() => Pits.Cast<ITerrainSheetHost>().Concat(Walls);

    /// <summary>Tra host theo Id (hố đào trước tường).</summary>
    public ITerrainSheetHost SheetHost(string id)
    {
        // A null or empty id finds nothing, even if some pit or wall has an empty Id.
        if (string.IsNullOrEmpty(id))
            return null;
        // Pits are searched first, so if a pit and a wall shared an Id the pit would win.
        // Normalize gives clashing walls new Ids to avoid that.
        return Pits.FirstOrDefault(p => p.Id == id) is ITerrainSheetHost h ? h
               : Walls.FirstOrDefault(w => w.Id == id);
    }

    /// <summary>Chuỗi JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>Bản sao sâu (round-trip JSON).</summary>
    public TerrainDoc Clone() => Parse(ToJson());

    /// <summary>Đọc từ JSON; rỗng/hỏng → Địa hình trống.</summary>
    public static TerrainDoc Parse(string json)
    {
        // Same as the two-argument overload, with the failure flag thrown away.
        return Parse(json, out _);
    }

    /// <summary>
    /// Đọc từ JSON; <paramref name="failed"/> = True khi chuỗi không đọc được (file hỏng) và đã đổ về bản trống.
    /// </summary>
    public static TerrainDoc Parse(string json, out bool failed)
    {
        // Blank input counts as empty, not as failed, so failed stays false.
        failed = false;
        if (string.IsNullOrWhiteSpace(json))
            return new TerrainDoc();
        // Any exception, whether thrown while deserializing or inside Normalize, lands in the
        // catch below.
        try
        {
            // The JSON literal null deserializes to null, so it also yields a default document,
            // which is then normalized.
            var d = JsonSerializer.Deserialize<TerrainDoc>(json, JsonOpts) ?? new TerrainDoc();
            // Only this path normalizes; the fresh documents returned elsewhere already hold their
            // initializer defaults.
            d.Normalize();
            return d;
        }
        catch (Exception)
        {
            // The caller learns the input was unreadable, while still getting a usable empty
            // document.
            failed = true;
            return new TerrainDoc();
        }
    }

    /// <summary>Giữ dữ liệu trong khuôn biên sau khi deserialize.</summary>
    public void Normalize()
    {
        // Whatever format string was read is overwritten, so every saved file carries the current
        // FormatName.
        Format = FormatName;
        // finite TRƯỚC Clamp
        if (!double.IsFinite(Opacity)) Opacity = 1.0;
        // Example: 0 becomes 0.05 and 3 becomes 1.0.
        Opacity = Math.Clamp(Opacity, 0.05, 1.0);
        // Zero is kept; only negative or non-finite spacing falls back to 0.5.
        if (!double.IsFinite(Contour) || Contour < 0) Contour = 0.5;
        // Values below 1 reset to 15, not to 1. Example: 0.5 becomes 15.
        if (!double.IsFinite(BaseDepth) || BaseDepth < 1) BaseDepth = 15.0;
        if (Extent is { Valid: false }) Extent = null;
        if (Ground is not null)
        {
            // Anything but "points" becomes "plane".
            Ground.Source = Ground.Source == "points" ? "points" : "plane";
            // Anything but "project" becomes "geo". This is the reverse of HoleCs further down,
            // where anything but "geo" becomes "project".
            Ground.Cs = Ground.Cs == "project" ? "project" : "geo";
            if (!double.IsFinite(Ground.Level)) Ground.Level = 0.0;
            // Lọc điểm mặt lưới TRƯỚC, rồi đánh số lại tam giác + đường.
            var raw = Ground.Points ?? new List<double[]>();
            // remap maps each original point index to its new index, or to -1 if the point was
            // dropped. Example: points [A, null, C, D with NaN] give remap [0, -1, 1, -1] and kept
            // [A, C].
            var remap = new int[raw.Count];
            var kept = new List<double[]>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                var p = raw[i];
                if (p is not null && p.Length >= 3
                    && double.IsFinite(p[0]) && double.IsFinite(p[1]) && double.IsFinite(p[2]))
                {
                    remap[i] = kept.Count;
                    // Only the first three coordinates are copied; any extra values in a point are
                    // dropped.
                    kept.Add(new[] { p[0], p[1], p[2] });
                }
                else remap[i] = -1;
            }
            Ground.Points = kept;
            if (Ground.Faces is not null)
            {
                var keep = new List<int[]>(Ground.Faces.Count);
                foreach (var f in Ground.Faces)
                {
                    // Faces with indices outside the original point list are skipped before remap
                    // is read, which keeps the array access in range.
                    if (f is null || f.Length < 3 || f[0] < 0 || f[1] < 0 || f[2] < 0
                        || f[0] >= remap.Length || f[1] >= remap.Length || f[2] >= remap.Length)
                        continue;
                    // With the remap above, face [0, 2, 3] maps to 0, 1, -1 and is dropped. Face
                    // [0, 2, 2] maps to 0, 1, 1 and is dropped as degenerate.
                    int a = remap[f[0]], b = remap[f[1]], c = remap[f[2]];
                    // Tam giác mà 1 đỉnh biến mất hoặc suy biến thì BỎ.
                    if (a >= 0 && b >= 0 && c >= 0 && a != b && b != c && a != c)
                        keep.Add(new[] { a, b, c });
                }
                // An empty result becomes null, so the property is left out of the JSON.
                Ground.Faces = keep.Count > 0 ? keep : null;
            }
            if (Ground.Lines is not null)
            {
                // Đường GẤP KHÚC qua điểm đã lọc: đánh số lại, cắt đường tại điểm bị bỏ, bỏ đoạn <2 điểm
                // và KHỬ ĐIỂM KỀ NHAU trùng nhau.
                var lines = new List<int[]>(Ground.Lines.Count);
                // Each input line may split into several output lines. Example with remap [0, 1,
                // -1, 2]: [0, 0, 1, 2, 3] gives run [0, 1], which is cut at the dropped index 2.
                // Index 3 then starts run [2], and that single-point run is discarded, so the
                // result is [[0, 1]].
                foreach (var seg in Ground.Lines)
                {
                    if (seg is null) continue;
                    var run = new List<int>();
                    // The local function assigns a fresh list to the captured run, so the array
                    // already added to lines is never changed afterwards.
                    void Flush() { if (run.Count >= 2) lines.Add(run.ToArray()); run = new List<int>(); }
                    foreach (var o in seg)
                    {
                        // Out-of-range or negative indices are treated like dropped points and cut
                        // the line there.
                        int ni = o >= 0 && o < remap.Length ? remap[o] : -1;
                        if (ni < 0) { Flush(); continue; }
                        // Kept points map to distinct new indices, so this only catches the same
                        // original index repeated back to back.
                        if (run.Count > 0 && run[^1] == ni) continue; // kề nhau = cùng vị trí
                        run.Add(ni);
                    }
                    // Emits the last run of each input line.
                    Flush();
                }
                Ground.Lines = lines.Count > 0 ? lines : null;
            }
        }
        // Null layers are removed before Take, so up to eight non-null layers are kept, in their
        // original order.
        Layers = (Layers ?? new List<TerrainLayer>())
            .Where(l => l is not null)
            .Take(8)
            .ToList();
        for (int i = 0; i < Layers.Count; i++)
        {
            var l = Layers[i];
            if (string.IsNullOrEmpty(l.Id))
                l.Id = "L" + Guid.NewGuid().ToString("N")[..6];
            l.Name ??= "";
            if (!TerrainSoils.IsColor(l.Color))
                l.Color = TerrainSoils.DefaultColor(i);
            if (!double.IsFinite(l.Thick) || l.Thick < 0) l.Thick = 0;
            // Unknown or null soil keys become "muon".
            if (!TerrainSoils.Names.ContainsKey(l.Soil ?? "")) l.Soil = "muon";
            l.Grade ??= "";
        }
        // These out variables are reused by every NormalizeLink call below. Each result must be
        // copied back before the next call.
        string linkRef, linkName;
        double? linkStart, linkFinish;
        // Loại <see cref="TerrainPit"/> null tránh NRE ở khối bên dưới.
        Pits = (Pits ?? new List<TerrainPit>())
            .Where(p => p != null)
            .ToList();
        foreach (var p in Pits)
        {
            if (string.IsNullOrEmpty(p.Id)) p.Id = TerrainSoils.NewPitId();
            p.Name ??= "";
            // Notes are trimmed, and blank notes become null so they are not written.
            p.Note = string.IsNullOrWhiteSpace(p.Note) ? null : p.Note.Trim();
            // Vertices keep only x and y; entries that are too short or not finite are dropped.
            // EdgeWalls below relies on this cleaned count.
            p.Poly = (p.Poly ?? new List<double[]>())
                     .Where(q => q is not null && q.Length >= 2 && double.IsFinite(q[0]) && double.IsFinite(q[1]))
                     .Select(q => new[] { q[0], q[1] })
                     .ToList();
            if (!double.IsFinite(p.Bottom)) p.Bottom = 0;
            if (!TerrainSoils.Walls.ContainsKey(p.Wall ?? "")) p.Wall = "auto";
            // A negative or non-finite M falls back to 1.0, while zero is kept.
            if (!double.IsFinite(p.M) || p.M < 0) p.M = 1.0;
            // Non-finite stage values are removed; the rest keep their order.
            p.Stages = (p.Stages ?? new List<double>()).Where(double.IsFinite).ToList();
            if (p.Embed is { } em && (!double.IsFinite(em) || em < 0)) p.Embed = null;
            if (p.Sheet is not null && !TerrainSoils.Sheets.ContainsKey(p.Sheet)) p.Sheet = null;
            // Lengths below 1 or not finite become null, and longer ones are capped. Example: 0.5
            // becomes null and 55 becomes 40.
            if (p.SheetLen is { } sl) p.SheetLen = double.IsFinite(sl) && sl >= 1 ? Math.Min(40.0, sl) : (double?)null;
            // Non-positive values become null, and values above 3.0 become 3.0.
            if (p.SheetUp is { } su) p.SheetUp = double.IsFinite(su) && su > 0 ? Math.Min(3.0, su) : (double?)null;
            // Only "low" survives; any other value is stored as null.
            if (p.SheetLod != "low") p.SheetLod = null;
            if (p.PwKind is not null && !TerrainSoils.PwKinds.ContainsKey(p.PwKind)) p.PwKind = null;
            if (p.PwLayout is not null && !TerrainSoils.PwLayouts.ContainsKey(p.PwLayout)) p.PwLayout = null;
            // These bounds, handed to TerrainSoils.Clamp, are repeated for walls below, so the two
            // lists must be changed together.
            p.PwD = TerrainSoils.Clamp(p.PwD, 0.15, 0.8);
            p.PwGap = TerrainSoils.Clamp(p.PwGap, 0.0, 3.0);
            p.PwRow = TerrainSoils.Clamp(p.PwRow, 0.0, 3.0);
            p.PwLen = TerrainSoils.Clamp(p.PwLen, 1.0, 40.0);
            p.PwSeg = TerrainSoils.Clamp(p.PwSeg, 1.0, 15.0);
            p.PwCapB = TerrainSoils.Clamp(p.PwCapB, 0.2, 3.0);
            p.PwCapH = TerrainSoils.Clamp(p.PwCapH, 0.15, 2.0);
            if (p.PwCap != false) p.PwCap = null; // true = mặc định; CHỈ false mới ghi (file gọn)
            p.DwGrab = TerrainSoils.Clamp(p.DwGrab, 1.5, 5.0);
            p.DwT = TerrainSoils.Clamp(p.DwT, 0.3, 2.0);
            // Only the value 3 is kept.
            if (p.DwBites != 3) p.DwBites = null;
            p.DwLen = TerrainSoils.Clamp(p.DwLen, 1.0, 15.0);
            p.DwArm = TerrainSoils.Clamp(p.DwArm, 0.5, 10.0);
            p.DwMax = TerrainSoils.Clamp(p.DwMax, 1.0, 30.0);
            // "alt" is rejected even if DwOrders contains it, as is any unknown key.
            if (p.DwOrder is not null && (p.DwOrder == "alt" || !TerrainSoils.DwOrders.ContainsKey(p.DwOrder))) p.DwOrder = null;
            // Values below 1, and exactly 2, become null; others are capped at 20. Example: 25
            // becomes 20.
            if (p.DwLead is { } dl) p.DwLead = dl >= 1 && dl != 2 ? Math.Min(20, dl) : (int?)null;
            // Values of 1 or less become null; the cap is 9999.
            if (p.DwStart is { } ds) p.DwStart = ds <= 1 ? null : Math.Min(9999, ds);
            // Only true is stored; false and null both end up null.
            if (p.DwRev != true) p.DwRev = null;
            p.DwSeq = string.IsNullOrWhiteSpace(p.DwSeq) ? null : p.DwSeq.Trim();
            // "cws" is rejected even if DwJoints lists it.
            if (p.DwJoint != null && (p.DwJoint == "cws" || !TerrainSoils.DwJoints.ContainsKey(p.DwJoint))) p.DwJoint = null;
            // Values of 1 or less become null; the cap is 8.
            if (p.DwRigs is { } dr) p.DwRigs = dr <= 1 ? null : Math.Min(8, dr);
            if (p.DwGuide != false) p.DwGuide = null;
            p.DwGuideH = TerrainSoils.Clamp(p.DwGuideH, 0.5, 3.0);
            p.DwGuideB = TerrainSoils.Clamp(p.DwGuideB, 0.1, 0.6);
            // Only "contact" survives.
            if (p.SheetMode is not null && p.SheetMode != "contact") p.SheetMode = null;
            if (p.SheetBack != "in") p.SheetBack = null;
            if (p.EdgeWalls is not null)
            {
                // Mỗi cạnh của Poly một loại tường; độ dài mảng khớp số đỉnh, tất cả null thì bỏ
                var ek = p.EdgeWalls.Select(k => k is not null && TerrainSoils.EdgeWallKinds.ContainsKey(k) ? k : null).Take(p.Poly.Count).ToList();
                while (ek.Count < p.Poly.Count) ek.Add(null);
                // A list holding only nulls is dropped entirely.
                p.EdgeWalls = ek.Any(k => k is not null) ? ek : null;
            }
            p.SheetTypeId = TerrainSoils.CleanId(p.SheetTypeId);
            p.PwTypeId = TerrainSoils.CleanId(p.PwTypeId);
            p.DwTypeId = TerrainSoils.CleanId(p.DwTypeId);
            p.FillLevel = p.FillLevel is { } fl && double.IsFinite(fl) ? fl : null;
            // Values outside 0.8–1.0 fall back to 0.95.
            if (!double.IsFinite(p.FillK) || p.FillK < 0.8 || p.FillK > 1.0) p.FillK = 0.95;
            // Negative or non-finite values reset to 0.
            if (!double.IsFinite(p.FillStruct) || p.FillStruct < 0) p.FillStruct = 0;
            p.FillCoef = TerrainSoils.UserCoef(p.FillCoef);
            // Liên kết công việc: chuẩn hoá từng nhóm Ref/Name/Start/Finish.
            TerrainTasks.NormalizeLink(p.TaskRef, p.TaskName, p.TaskStart, p.TaskFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.TaskRef = linkRef; p.TaskName = linkName; p.TaskStart = linkStart; p.TaskFinish = linkFinish;
            TerrainTasks.NormalizeLink(p.FillTaskRef, p.FillTaskName, p.FillStart, p.FillFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.FillTaskRef = linkRef; p.FillTaskName = linkName; p.FillStart = linkStart; p.FillFinish = linkFinish;
            TerrainTasks.NormalizeLink(p.SheetTaskRef, p.SheetTaskName, p.SheetStart, p.SheetFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.SheetTaskRef = linkRef; p.SheetTaskName = linkName; p.SheetStart = linkStart; p.SheetFinish = linkFinish;
            TerrainTasks.NormalizeLink(p.SheetOutRef, p.SheetOutName, p.SheetOutStart, p.SheetOutFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.SheetOutRef = linkRef; p.SheetOutName = linkName; p.SheetOutStart = linkStart; p.SheetOutFinish = linkFinish;
            TerrainTasks.NormalizeLink(p.KpTaskRef, p.KpTaskName, p.KpStart, p.KpFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.KpTaskRef = linkRef; p.KpTaskName = linkName; p.KpStart = linkStart; p.KpFinish = linkFinish;
            TerrainTasks.NormalizeLink(p.KpOutRef, p.KpOutName, p.KpOutStart, p.KpOutFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            p.KpOutRef = linkRef; p.KpOutName = linkName; p.KpOutStart = linkStart; p.KpOutFinish = linkFinish;
            if (p.PartLinks is not null)
            {
                // With duplicate Keys the first link wins. Because of short-circuiting, Add runs
                // only after the other tests pass, so a dropped link does not block a later one
                // with the same Key.
                var seenKeys = new HashSet<string>(StringComparer.Ordinal);
                // The links are normalized before the filter, so HasLinks sees the cleaned values.
                foreach (var link in p.PartLinks.Where(l => l is not null))
                {
                    TerrainTasks.NormalizeLink(link.InRef, link.InName, link.InStart, link.InFinish, out linkRef, out linkName, out linkStart, out linkFinish);
                    link.InRef = linkRef; link.InName = linkName; link.InStart = linkStart; link.InFinish = linkFinish;
                    TerrainTasks.NormalizeLink(link.OutRef, link.OutName, link.OutStart, link.OutFinish, out linkRef, out linkName, out linkStart, out linkFinish);
                    link.OutRef = linkRef; link.OutName = linkName; link.OutStart = linkStart; link.OutFinish = linkFinish;
                }
                p.PartLinks = p.PartLinks.Where(l => l is not null && !string.IsNullOrWhiteSpace(l.Key)
                    && l.HasLinks && seenKeys.Add(l.Key)).ToList();
                if (p.PartLinks.Count == 0) p.PartLinks = null;
            }
            // Các mảnh hố: Bottom = ĐÁY SÂU NHẤT; mảnh dưới 3 đỉnh loại.
            if (p.Parts is not null)
            {
                // New part objects are built that carry only Poly, Bottom and Kind. Parts with a
                // non-finite Bottom, or fewer than three valid vertices, are dropped.
                p.Parts = p.Parts
                    .Where(q => q is not null && double.IsFinite(q.Bottom))
                    .Select(q => new TerrainPitPart
                    {
                        Poly   = (q.Poly ?? new List<double[]>())
                                 .Where(v => v is not null && v.Length >= 2 && double.IsFinite(v[0]) && double.IsFinite(v[1]))
                                 .Select(v => new[] { v[0], v[1] })
                                 .ToList(),
                        Bottom = q.Bottom,
                        Kind   = q.Kind,
                    })
                    .Where(q => q.Poly.Count >= 3).ToList();
                // When parts remain, the pit's Bottom is overwritten with the lowest part bottom.
                // Example: parts at -3 and -5.5 make Bottom -5.5, replacing the value cleaned
                // earlier.
                if (p.Parts.Count == 0) p.Parts = null;
                else p.Bottom = p.Parts.Min(q => q.Bottom);
            }
            // A negative or non-finite value becomes null, not zero.
            if (p.PartClear is { } pc && (!double.IsFinite(pc) || pc < 0)) p.PartClear = null;
            if (p.PartLean is { } pl && (!double.IsFinite(pl) || pl < 0)) p.PartLean = null;
            // Host + Ramp đi thành cặp: thiếu một nửa thì bỏ cả hai.
            if (string.IsNullOrEmpty(p.Host)) { p.Host = null; p.Ramp = null; }
            else if (p.Ramp is null) p.Host = null;
            else
            {
                // The ramp is repaired in place rather than replaced.
                var rm = p.Ramp;
                if (!double.IsFinite(rm.X)) rm.X = 0;
                if (!double.IsFinite(rm.Y)) rm.Y = 0;
                if (!double.IsFinite(rm.Dir)) rm.Dir = 0;
                // Widths below 1 reset to 4.
                if (!double.IsFinite(rm.Width) || rm.Width < 1) rm.Width = 4;
                // Slopes outside 0.02–1 reset to 0.15.
                if (!double.IsFinite(rm.Slope) || rm.Slope < 0.02 || rm.Slope > 1) rm.Slope = 0.15;
            }
            // This runs after the Host check, because a hosted pit loses its shoring and its dig
            // data.
            if (p.Shoring is not null)
            {
                if (p.Host is not null) p.Shoring = null;
                else p.Shoring.Normalize();
            }
            if (p.Dig is not null)
            {
                if (p.Host is not null) p.Dig = null;
                else p.Dig.Normalize();
            }
        }
        // Hố có host đã bị xoá thì bỏ theo.
        var ids = new HashSet<string>(Pits.Where(p => p.Host == null).Select(p => p.Id));
        // A hosted pit whose Host names another hosted pit is removed too, so hosting never goes
        // deeper than one level.
        Pits.RemoveAll(p => p.Host != null && !ids.Contains(p.Host));
        // Khu thi công: cùng quy tắc Id/mức + normalize từng trường.
        Areas = (Areas ?? new List<TerrainArea>())
            .Where(a => a != null)
            .ToList();
        // Areas go through the same Id, name, polygon and link cleanup as pits, with their own
        // defaults.
        foreach (var a in Areas)
        {
            if (string.IsNullOrEmpty(a.Id)) a.Id = TerrainSoils.NewAreaId();
            a.Name ??= "";
            // Unknown or null kinds become "grade".
            if (!TerrainSoils.AreaKinds.ContainsKey(a.Kind ?? "")) a.Kind = "grade";
            a.Poly = (a.Poly ?? new List<double[]>())
                     .Where(q => q is not null && q.Length >= 2 && double.IsFinite(q[0]) && double.IsFinite(q[1]))
                     .Select(q => new[] { q[0], q[1] })
                     .ToList();
            if (!double.IsFinite(a.Level)) a.Level = 0;
            // Cut slope falls back to 1.0 and fill slope to 1.5 when negative or not finite.
            if (!double.IsFinite(a.MCut) || a.MCut < 0) a.MCut = 1.0;
            if (!double.IsFinite(a.MFill) || a.MFill < 0) a.MFill = 1.5;
            // Same 0.8–1.0 rule as a pit's FillK, with 0.95 as fallback.
            if (!double.IsFinite(a.K) || a.K < 0.8 || a.K > 1.0) a.K = 0.95;
            a.Coef = TerrainSoils.UserCoef(a.Coef);
            if (!double.IsFinite(a.Thick) || a.Thick < 0) a.Thick = 0;
            // An invalid color becomes null; unlike layers, no default color is assigned.
            if (a.Color is not null && !TerrainSoils.IsColor(a.Color)) a.Color = null;
            TerrainTasks.NormalizeLink(a.TaskRef, a.TaskName, a.TaskStart, a.TaskFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            a.TaskRef = linkRef; a.TaskName = linkName; a.TaskStart = linkStart; a.TaskFinish = linkFinish;
        }
        // Tường: Id trùng với hố hoặc tường khác → tự gán Id mới.
        var pitIds = new HashSet<string>(Pits.Select(p => p.Id), StringComparer.Ordinal);
        // Null walls are removed before any wall is touched.
        Walls = (Walls ?? new List<TerrainWall>())
            .Where(w => w != null)
            .ToList();
        foreach (var w in Walls)
        {
            // Walls with an empty Id, or an Id already taken by a pit or an earlier wall, get a
            // new one.
            if (string.IsNullOrEmpty(w.Id) || pitIds.Contains(w.Id)) w.Id = TerrainSoils.NewWallId();
            pitIds.Add(w.Id);
            // A blank name gets a default chosen by IsDw first, then IsSheet; other names are
            // trimmed.
            w.Name = string.IsNullOrWhiteSpace(w.Name)
                ? (w.IsDw ? "Tường vây" : w.IsSheet ? "Cừ Larsen" : "Tường cọc")
                : w.Name.Trim();
            w.Note = string.IsNullOrWhiteSpace(w.Note) ? null : w.Note.Trim();
            var clean = new List<double[]>();
            // Consecutive points closer than 0.0001 on both axes are merged. Example: (0,0),
            // (0.00005,0), (5,0) give (0,0), (5,0).
            foreach (var q in w.Pts ?? new List<double[]>())
                if (q is not null && q.Length >= 2 && double.IsFinite(q[0]) && double.IsFinite(q[1])
                    && (clean.Count == 0
                        || Math.Abs(clean[^1][0] - q[0]) >= 0.0001
                        || Math.Abs(clean[^1][1] - q[1]) >= 0.0001))
                    clean.Add(new[] { q[0], q[1] });
            // For closed walls, a last point that repeats the first is removed, because closing is
            // implied.
            if (w.Closed && clean.Count > 2
                && Math.Abs(clean[0][0] - clean[^1][0]) < 0.0001
                && Math.Abs(clean[0][1] - clean[^1][1]) < 0.0001)
                clean.RemoveAt(clean.Count - 1);
            w.Pts = clean;
            // Fewer than three points cannot form a closed wall.
            if (w.Pts.Count < 3) w.Closed = false;
            // Unknown or null kinds become "larsen".
            if (!TerrainSoils.WallKinds.ContainsKey(w.Kind ?? "")) w.Kind = "larsen";
            if (w.Sheet is not null && !TerrainSoils.Sheets.ContainsKey(w.Sheet)) w.Sheet = null;
            w.SheetLen = TerrainSoils.Clamp(w.SheetLen, 1.0, 40.0);
            if (w.SheetUp is { } su2) w.SheetUp = double.IsFinite(su2) && su2 > 0 ? Math.Min(3.0, su2) : (double?)null;
            if (w.SheetLod != "low") w.SheetLod = null;
            if (w.SheetBack != "in") w.SheetBack = null;
            if (w.PwKind is not null && !TerrainSoils.PwKinds.ContainsKey(w.PwKind)) w.PwKind = null;
            w.PwD = TerrainSoils.Clamp(w.PwD, 0.15, 0.8);
            w.PwGap = TerrainSoils.Clamp(w.PwGap, 0.0, 3.0);
            w.PwRow = TerrainSoils.Clamp(w.PwRow, 0.0, 3.0);
            w.PwLen = TerrainSoils.Clamp(w.PwLen, 1.0, 40.0);
            w.PwSeg = TerrainSoils.Clamp(w.PwSeg, 1.0, 15.0);
            w.PwCapB = TerrainSoils.Clamp(w.PwCapB, 0.2, 3.0);
            w.PwCapH = TerrainSoils.Clamp(w.PwCapH, 0.15, 2.0);
            if (w.PwCap != false) w.PwCap = null; // cùng quy ước hố đào: true = mặc định; chỉ false mới ghi
            w.DwGrab = TerrainSoils.Clamp(w.DwGrab, 1.5, 5.0);
            w.DwT = TerrainSoils.Clamp(w.DwT, 0.3, 2.0);
            if (w.DwBites != 3) w.DwBites = null;
            w.DwLen = TerrainSoils.Clamp(w.DwLen, 1.0, 15.0);
            w.DwArm = TerrainSoils.Clamp(w.DwArm, 0.5, 10.0);
            w.DwMax = TerrainSoils.Clamp(w.DwMax, 1.0, 30.0);
            if (w.DwOrder is not null && (w.DwOrder == "alt" || !TerrainSoils.DwOrders.ContainsKey(w.DwOrder))) w.DwOrder = null;
            if (w.DwLead is { } wd) w.DwLead = wd >= 1 && wd != 2 ? Math.Min(20, wd) : (int?)null;
            if (w.DwStart is { } ws) w.DwStart = ws <= 1 ? null : Math.Min(9999, ws);
            if (w.DwRev != true) w.DwRev = null;
            w.DwSeq = string.IsNullOrWhiteSpace(w.DwSeq) ? null : w.DwSeq.Trim();
            if (w.DwJoint != null && (w.DwJoint == "cws" || !TerrainSoils.DwJoints.ContainsKey(w.DwJoint))) w.DwJoint = null;
            if (w.DwRigs is { } wr) w.DwRigs = wr <= 1 ? null : Math.Min(8, wr);
            if (w.DwGuide != false) w.DwGuide = null;
            w.DwGuideH = TerrainSoils.Clamp(w.DwGuideH, 0.5, 3.0);
            w.DwGuideB = TerrainSoils.Clamp(w.DwGuideB, 0.1, 0.6);
            // Only walls carry DwDepth; its bounds are 3–80.
            w.DwDepth = TerrainSoils.Clamp(w.DwDepth, 3.0, 80.0);
            w.SheetTypeId = TerrainSoils.CleanId(w.SheetTypeId);
            w.PwTypeId = TerrainSoils.CleanId(w.PwTypeId);
            w.DwTypeId = TerrainSoils.CleanId(w.DwTypeId);
            TerrainTasks.NormalizeLink(w.SheetTaskRef, w.SheetTaskName, w.SheetStart, w.SheetFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            w.SheetTaskRef = linkRef; w.SheetTaskName = linkName; w.SheetStart = linkStart; w.SheetFinish = linkFinish;
            TerrainTasks.NormalizeLink(w.SheetOutRef, w.SheetOutName, w.SheetOutStart, w.SheetOutFinish, out linkRef, out linkName, out linkStart, out linkFinish);
            w.SheetOutRef = linkRef; w.SheetOutName = linkName; w.SheetOutStart = linkStart; w.SheetOutFinish = linkFinish;
            if (w.PartLinks is not null)
            {
                var seenKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var link in w.PartLinks.Where(l => l is not null))
                {
                    TerrainTasks.NormalizeLink(link.InRef, link.InName, link.InStart, link.InFinish, out linkRef, out linkName, out linkStart, out linkFinish);
                    link.InRef = linkRef; link.InName = linkName; link.InStart = linkStart; link.InFinish = linkFinish;
                    TerrainTasks.NormalizeLink(link.OutRef, link.OutName, link.OutStart, link.OutFinish, out linkRef, out linkName, out linkStart, out linkFinish);
                    link.OutRef = linkRef; link.OutName = linkName; link.OutStart = linkStart; link.OutFinish = linkFinish;
                }
                w.PartLinks = w.PartLinks.Where(l => l is not null && !string.IsNullOrWhiteSpace(l.Key)
                    && l.HasLinks && seenKeys.Add(l.Key)).ToList();
                if (w.PartLinks.Count == 0) w.PartLinks = null;
            }
        }
        // Runs after the loop, so short walls already reserved their new Ids in pitIds before
        // being removed.
        Walls.RemoveAll(w => w.Pts.Count < 2);

        // Hố khoan: x/y PHẢI hữu hạn; các dòng lớp sắp theo độ sâu đáy.
        HoleCs = HoleCs == "geo" ? "geo" : "project";
        // Boreholes with non-finite x or y are dropped outright, not reset, and this happens
        // before Ids are assigned.
        Boreholes = (Boreholes ?? new List<TerrainBorehole>())
            .Where(h => h is not null && double.IsFinite(h.X) && double.IsFinite(h.Y))
            .ToList();
        foreach (var h in Boreholes)
        {
            if (string.IsNullOrEmpty(h.Id)) h.Id = TerrainSoils.NewHoleId();
            // A blank name falls back to the borehole's Id.
            h.Name = string.IsNullOrWhiteSpace(h.Name) ? h.Id : h.Name.Trim();
            // A non-finite Z becomes null, leaving the elevation unset.
            if (h.Z is { } hz && !double.IsFinite(hz)) h.Z = null;
            // Rows without a layer, or with a bottom that is not finite or not positive, are
            // dropped. The rest are sorted by bottom depth, smallest first.
            h.Rows = (h.Rows ?? new List<TerrainHoleRow>())
                .Where(r => r is not null && !string.IsNullOrEmpty(r.Layer)
                            && double.IsFinite(r.Bottom) && r.Bottom > 0)
                .OrderBy(r => r.Bottom)
                .ToList();
        }
    }

    /// <summary>
    /// Plain flag that Normalize leaves alone. Being a non-nullable bool, it is always written to
    /// JSON.
    /// </summary>
    public bool ShowFill { get; set; } = false;
}
