using System.Text.Json;
using GalvoFen.Evnovik;

namespace GalvoFen.Anim4D;

/// <summary>Public application logic for editing site paths and plant lines.</summary>
public static class SitePathEdit
{
    /// <summary>JSON string field.</summary>
    private static string? Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>Expose ptsFromJson as a public helper.</summary>
    public static List<double[]> PtsOf(JsonElement a, string key = "pts")
    {
        // Returns only points with at least three finite numeric coordinates; entries that are not
        // arrays, are shorter or hold a non-number or NaN/Infinity are skipped. Extra elements
        // past the third are ignored. A missing key or non-object input gives an empty list.
        var L = new List<double[]>();
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(key, out var arr)
            || arr.ValueKind != JsonValueKind.Array) return L;
        foreach (var p in arr.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) continue;
            var pt = new double[3];
            bool ok = true;
            for (int j = 0; j < 3; j++)
            {
                var c = p[j];
                if (c.ValueKind != JsonValueKind.Number || !double.IsFinite(c.GetDouble())) { ok = false; break; }
                pt[j] = c.GetDouble();
            }
            if (ok) L.Add(pt);
        } return L;
    }
    /// <summary>Expose ApplyRoute as a public helper.</summary>
    public static int ApplyRoute(SiteLayoutDoc doc, JsonElement msg, out string text, out string? focus)
    {
        text = ""; focus = null;
        if (msg.ValueKind != JsonValueKind.Object) return 0;
        // A missing "op" means "set"; any other unknown op returns 0 without touching the
        // document.
        var op = Str(msg, "op") ?? "set";
        if (op != "set" && op != "copy" && op != "delete") return 0;
        if (doc.Routes == null) return 0;
        if (op == "delete")
        {
            var wantedD = SiteLayoutService.IdsOf(msg);
            // Names are captured before RemoveAll so the single-delete message can still quote the
            // removed route.
            var names = doc.Routes.Where(r => wantedD.Contains(r.Id)).Select(r => r.Name).ToList();
            int n = doc.Routes.RemoveAll(r => wantedD.Contains(r.Id));
            if (n > 0) text = n == 1 ? $"Đã xoá tuyến \"{names[0]}\"." : $"Đã xoá {n} tuyến.";
            return n;
        }
        if (!msg.TryGetProperty("routes", out var arrEl) || arrEl.ValueKind != JsonValueKind.Array) return 0;
        int applied = 0; string? last = null;
        // tên tuyến không được trùng (chép thì tự sinh tên còn trống).
        var used = new HashSet<string>(doc.Routes.Select(r => r.Name), StringComparer.CurrentCultureIgnoreCase);
        // cặp (gốc, bản chép) để xếp bản chép vào phase y đường gốc (best-effort)
        var spairs = new List<(string, string)>();
        foreach (var r in arrEl.EnumerateArray())
        {
            // A copy reads its source from "src"; set reads the route to edit from "id". Entries
            // with an unknown id or fewer than two valid points are skipped and not counted.
            var id = Str(r, op == "copy" ? "src" : "id");
            var orig = id == null ? null : doc.Routes.FirstOrDefault(x => x.Id == id);
            var pts = PtsOf(r, "pts");
            if (orig == null || pts.Count < 2) continue;
            bool flipT = r.TryGetProperty("flipT", out var ft) && ft.ValueKind == JsonValueKind.True;
            if (op == "copy")
            {
                // Serialize-then-deserialize round trip gives a deep copy, so later changes to the
                // copy's lists cannot reach the original route.
                var copy = JsonSerializer.Deserialize<SiteRoute>(JsonSerializer.Serialize(orig, SiteLayoutDoc.JsonOpts),
                           SiteLayoutDoc.JsonOpts) ?? new SiteRoute();
                var nid = Str(r, "nid");
                // A client-supplied "nid" is kept only if it matches the route id pattern and is
                // not already taken; otherwise a fresh id is generated.
                copy.Id = nid != null && RouteIdRx.IsMatch(nid) && !doc.Routes.Any(x => x.Id == nid)
                    ? nid : SiteRoute.NewId();
                while (doc.Routes.Any(x => x.Id == copy.Id && !ReferenceEquals(x, copy))) copy.Id = SiteRoute.NewId();
                copy.Name = SiteRoadEdit.CopyName(used, orig.Name);
                used.Add(copy.Name);
                copy.Pts = pts; if (flipT) copy.Flip = !copy.Flip;
                // Adjacent-link references are cleared so the copy does not claim the original's
                // neighbours.
                copy.FromRef = copy.ToRef = null; // chép tuyến — bỏ gắn liền kề
                copy.Normalize(); doc.Routes.Add(copy);
                // Pairs use the "route:" prefix and are collected so phases are synced once, after
                // all copies are added.
                spairs.Add(("route:" + orig.Id, "route:" + copy.Id));
                focus = copy.Id; last = copy.Name;
            }
            else
            {
                orig.Pts = pts;
                // "closed" is applied only when sent as a boolean; true still yields an open route
                // when fewer than three points are given.
                if (r.TryGetProperty("closed", out var cl) && cl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    orig.Closed = cl.ValueKind == JsonValueKind.True && pts.Count >= 3;
                if (pts.Count < 3) orig.Closed = false; // đường ≤ 2 điểm không thể đóng
                if (flipT) orig.Flip = !orig.Flip;
                orig.Normalize();
                focus = orig.Id; last = orig.Name;
            }
            applied++;
        }
        // Chép tuyến → phase-sync (best-effort, KHÔNG chặn phần đã lưu).
        if (spairs.Count > 0)
        {
            // Failures are swallowed so already-added copies stay in the document even if phase
            // sync throws.
            try { ElementEdit.CopyPhases(spairs); }
            catch { /* phase-sync chép là best-effort */ }
        }
        if (applied > 0)
            text = op == "copy"
                ? (applied == 1 ? $"Đã chép thành tuyến \"{last}\" (chưa gắn tiến độ)." : $"Đã chép {applied} tuyến (chưa gắn tiến độ).")
                : (applied == 1 ? $"Đã sửa đường đi tuyến \"{last}\" từ mặt bằng." : $"Đã sửa đường đi {applied} tuyến từ mặt bằng.");
        return applied;
    }
    // ---- ĐỢT VẼ 3D (bố trí theo nhóm) — dùng chung riêng/đa ----

    /// <summary>Expose StorePlantSet as a public helper.</summary>
    public static void StorePlantSet(SiteLayoutDoc doc, string? group, JsonElement? src, string? kindHint = null)
    {
        // Blank group, absent source or non-object source leaves any stored set for the group
        // unchanged.
        if (string.IsNullOrWhiteSpace(group) || src is not JsonElement s || s.ValueKind != JsonValueKind.Object) return;
        var pts = PtsOf(s, "pts");
        if (pts.Count < 2) return; // không rải được thì giữ đường cũ
        // kiểu đường: gửi kèm nếu có → kind gợi ý → mặc định "row"
        var set = new SitePlantSet
        {
            Group = group!.Trim(),
            Kind = Str(s, "kind") ?? kindHint ?? "row",
            Pts = pts,
            Opts = s.TryGetProperty("opts", out var o) && o.ValueKind == JsonValueKind.Object ? o.Clone() : null,
        };
        set.Normalize();
        doc.PlantSets ??= new List<SitePlantSet>();
        // At most one plant set per trimmed group name: the previous one is replaced.
        doc.PlantSets.RemoveAll(x => x.Group == set.Group);
        doc.PlantSets.Add(set);
    }

    /// <summary>Tên hiện trường bỏ hậu tố số "{tên} N" ⇒ rải lại được gọi y tên cũ, không
    /// nối chồng. Chỉ cắt khi trước N còn có chữ ("F2 2" → "F2"; bare "F2" giữ nguyên).</summary>
    private static string BaseName(string name)
    {
        var s = (name ?? "").Trim();
        var parts = s.Split(' ');
        // Only the last space-separated token is checked: "F2 2" becomes "F2", "Row 10" becomes
        // "Row", and a single token such as "12" stays as is.
        if (parts.Length > 1 && int.TryParse(parts[^1], out _))
            s = string.Join(" ", parts[..^1]);
        return s;
    }

    /// <summary>Rải lại đợt theo nhóm: thay các item cũ của nhóm bằng các item gửi lên. Giữ nhóm, chủng loại (item.lib),
    /// vị trí, yaw, pose; lịch (stages) chép từ item đầu của nhóm cũ. Nhóm rỗng hoặc có item khoá → từ chối.
    /// Tên = tên hiện trường cũ (bỏ hậu tố số) + " N". Trả số item mới (0 khi không áp dụng).</summary>
    public static int ApplyPlant(SiteLayoutDoc doc, JsonElement msg, Func<string, string?>? rigName,
                                   out string text, out string? group, out string? firstId)
    {
        text = ""; group = null; firstId = null;
        if (msg.ValueKind != JsonValueKind.Object) return 0;
        var g = Str(msg, "group")?.Trim();
        if (string.IsNullOrEmpty(g)) return 0;
        var old = doc.Items.Where(i => i.Group == g).ToList();
        // A group that does not exist or contains any locked item is refused before anything is
        // removed.
        if (old.Count == 0 || old.Any(i => i.Locked)) return 0;
        // phẳng hoá items gửi lên: vị trí có đúng 3 số hữu hạn, yaw là số, pose lọc số hữu hạn
        var fresh = new List<(string lib, double[] pos, double yaw, Dictionary<string, double>? pose)>();
        if (msg.TryGetProperty("items", out var arrEl) && arrEl.ValueKind == JsonValueKind.Array)
            foreach (var it in arrEl.EnumerateArray())
            {
                var lib = Str(it, "lib");
                if (string.IsNullOrWhiteSpace(lib) || !it.TryGetProperty("pos", out var p)
                    || p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) continue;
                var ip = new double[3]; bool ok = true;
                for (int j = 0; j < 3; j++)
                {
                    var c = p[j];
                    if (c.ValueKind != JsonValueKind.Number || !double.IsFinite(c.GetDouble())) { ok = false; break; }
                    ip[j] = c.GetDouble();
                }
                if (!ok) continue;
                // A missing or non-number yaw defaults to 0; unlike pos, yaw is not checked for
                // finiteness.
                double yaw = it.TryGetProperty("yaw", out var Y) && Y.ValueKind == JsonValueKind.Number ? Y.GetDouble() : 0;
                Dictionary<string, double>? pose = null;
                if (it.TryGetProperty("pose", out var po) && po.ValueKind == JsonValueKind.Object)
                    foreach (var pr in po.EnumerateObject())
                        if (pr.Value.ValueKind == JsonValueKind.Number && double.IsFinite(pr.Value.GetDouble()))
                            (pose ??= new Dictionary<string, double>())[pr.Name] = pr.Value.GetDouble();
                fresh.Add((lib, ip, yaw, pose));
            }
        // Returns before any removal, so a message with no usable items leaves the old group
        // intact.
        if (fresh.Count == 0) return 0;
        // lịch: nhân bản DEEP các mốc có Show từ item đầu
        var first = old[0];
        // Only stages with Show set are copied from the first old item, and later each new item
        // gets its own stage objects, so editing one item's schedule cannot affect another.
        var schedule = first.Stages?.Where(s => s.Show != null)
            .Select(s => new SiteStage { Date = s.Date, Show = s.Show, Note = s.Note, TaskName = s.TaskName, TaskRef = s.TaskRef })
            .ToList();
        // One base name per library, taken from the first old item of that library with any
        // trailing number removed.
        var baseName = old.GroupBy(i => i.Lib).ToDictionary(k => k.Key, k => BaseName(k.First().Name));
        // Index is found before removal so new items take the old group's first position in the
        // list.
        int at = doc.Items.FindIndex(i => i.Group == g); // chèn item mới đúng chỗ nhóm cũ ⇒ giữ thứ tự
        var oldIds = new HashSet<string>(old.Select(i => i.Id));
        doc.Items.RemoveAll(i => oldIds.Contains(i.Id));
        // Built after the old items are removed, so their names become free to reuse.
        var used = new HashSet<string>(doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
        var seq = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        var made = new List<SiteItem>();
        foreach (var f in fresh)
        {
            // A name from the rig callback wins; otherwise the old base name for that library,
            // otherwise the library itself.
            var baseN = rigName != null ? rigName(f.lib) : null;
            if (string.IsNullOrWhiteSpace(baseN)) baseN = baseName.TryGetValue(f.lib, out var b) && !string.IsNullOrWhiteSpace(b) ? b : f.lib;
            baseN = baseN.Trim();
            seq.TryGetValue(baseN, out var k);
            // The first item takes the bare base name if free; later ones get " 2", " 3", …
            // skipping taken names. Example: base "Cây" with "Cây 2" taken gives "Cây", "Cây 3".
            string nm; do { k++; nm = k == 1 && !used.Contains(baseN) ? baseN : $"{baseN} {k.ToString(System.Globalization.CultureInfo.InvariantCulture)}"; } while (used.Contains(nm));
            seq[baseN] = k; used.Add(nm);
            var it = new SiteItem
            {
                Id = SiteLayoutStore.NewItemId(), Lib = f.lib, Name = nm,
                Pos = new[] { f.pos[0], f.pos[1], f.pos[2] }, Yaw = f.yaw, Pose = f.pose,
                Group = g, From = first.From, To = first.To, Note = first.Note, Hidden = first.Hidden,
                Stages = schedule != null && schedule.Count > 0
                    ? schedule.Select(s => new SiteStage { Date = s.Date, Show = s.Show, Note = s.Note, TaskName = s.TaskName, TaskRef = s.TaskRef }).ToList()
                    : null,
            };
            it.Normalize(); made.Add(it);
        }
        // Clamp covers a list shortened by removal.
        doc.Items.InsertRange(Math.Clamp(at, 0, doc.Items.Count), made);
        // lưu đường rải mới của nhóm
        msg.TryGetProperty("src", out var srcEl);
        // The plant set is stored only after the items are replaced; the message's "kind" is the
        // fallback when the source has none.
        StorePlantSet(doc, g, srcEl.ValueKind == JsonValueKind.Object ? srcEl : null, Str(msg, "kind"));
        var kind = Str(msg, "kind");
        var unit = kind == "line" ? "mục" : "cây";
        text = $"Đã rải lại đợt \"{g}\" theo {(kind == "area" ? "đường bao" : "tuyến")} mới: {made.Count} {unit} (trước {old.Count}).";
        // made is non-empty here because fresh held at least one entry.
        group = g; firstId = made[0].Id; return made.Count;
    }

    private static readonly System.Text.RegularExpressions.Regex RouteIdRx =
        new(@"^sr_[0-9a-z]{6,40}$");
}
