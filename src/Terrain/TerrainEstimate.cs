/*
 * Turns terrain volumes and 3D build results into estimate lines, then matches those lines against
 * estimate items loaded earlier. Build goes through the pit, grading, wall and cover volumes, then
 * the shoring and sheet-pile results of the last build. Every line passes through one local Add.
 * Add looks up a norm template, picks a variant from a dictionary of wanted keys, converts the
 * volume to the template's unit and records the task link and any warnings. Compare then uses the
 * stable key of each line to mark it as add, norm, qty, same or remove.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Types;

namespace GalvoFen.Terrain;

/// <summary>
/// Khối lượng địa hình → dòng dự toán: đào hố theo cấp đất, đắp trả (cả lấp theo đợt đào), san nền
/// (đào theo cấp, đắp), mặt phủ, lắp dựng hệ chống, ép cừ, tường vây, tường cọc. Khoá dòng (ghi vào
/// QuantitySource) là "terrain|việc|id[|cấp]".
/// </summary>
public static class TerrainEstimate
{
    public const string KeyPrefix = "terrain|";

    /// <summary>
    /// The first value of each choice is the code that Build compares against ("rent", "ep",
    /// "pump", "tremie", "polyme"); any other code falls to the else branch of those comparisons.
    /// </summary>
    public static readonly TerrainEstChoice[] KpModes = [new("rent", "Thuê"), new("direct", "Mua, tính trực tiếp")];
    public static readonly TerrainEstChoice[] SheetMethods = [new("ep", "Ép, nhổ bằng máy ép"), new("rung", "Đóng, nhổ bằng búa rung")];
    public static readonly TerrainEstChoice[] SheetModes = [new("rent", "Thuê"), new("buy", "Mua")];
    public static readonly TerrainEstChoice[] DwConcretes = [new("pump", "Bơm"), new("tremie", "Ống đổ (tremie)")];
    public static readonly TerrainEstChoice[] DwSlurries = [new("bentonite", "Bentonite"), new("polyme", "Polyme")];
    public static readonly TerrainEstChoice[] DwSteels = [new("150|0.75", "Thép 150 kg/m³")];   // the first commit's only figure (TerrainEstOptions.DwSteel)

    /// <summary>Hệ số đơn vị định mức: số đứng đầu đơn vị ("100m³" → 100, "10 m dài" → 10), không có → 1.</summary>
    public static double UnitFactor(string? unit)
    {
        // Reads the leading run of digits, dots and commas, with a comma treated as a decimal
        // point: "1,5 m" gives 1.5. A unit with no leading number, or one that parses to zero or
        // less, gives 1.
        var s = (unit ?? "").Trim();
        int n = 0;
        while (n < s.Length && (char.IsDigit(s[n]) || s[n] == '.' || s[n] == ',')) n++;
        return n > 0 && double.TryParse(s[..n].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0 ? f : 1;
    }

    /// <summary>
    /// Warnings about missing templates and unbuilt norms are appended to warn, not thrown. A null
    /// build only skips the shoring and sheet-pile lines.
    /// </summary>
    public static List<TerrainEstLine> Build(TerrainDoc doc, TerrainVolumeResult vol, TerrainEstOptions o,
        NormTemplateService ts, List<string> warn, TerrainBuildResult? build)
    {
        var lines = new List<TerrainEstLine>();
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        // A layer index beyond the soil layers of the document, or a layer with an empty grade,
        // counts as grade "I".
        string GradeOf(int li) => li < vol.Layers.Count && vol.Layers[li].Grade.Length > 0 ? vol.Layers[li].Grade : "I";

        void Add(string key, string group, string what, string layer, double volume, string baseUnit, string tpl,
                 Dictionary<string, string> want, string note, string? taskRef, string? taskName)
        {
            // Volumes under 0.0005 make no line, so zero-fill grading areas and empty stage fills
            // drop out here.
            if (volume < 0.0005) return;
            var t = ts.All.FirstOrDefault(x => string.Equals(x.TemplateId, tpl, StringComparison.OrdinalIgnoreCase));
            var notes = new List<string>();
            NormItem? item = null;
            // An unknown template still yields a line with a null Norm. Its id is gathered once
            // into the sorted missing set for the closing warning.
            if (t == null) missing.Add(tpl);
            else if (ElementEstimate.Pick(t, want, notes) is { } v)
            {
                try { item = ts.BuildNormItem(t, v, null, "", 0, "", "", "", "", "", "", null, "", 0); }
                catch (Exception ex) { notes.Add("Không dựng được công tác: " + ex.Message); }
            }
            else notes.Add("Mẫu " + tpl + " không có biến thể phù hợp");
            // The unit falls back from the built norm to the template, then to the base unit.
            // Example: 250 m³ against a "100m³" unit gives Quantity 2.5.
            string unit = item?.Unit ?? t?.Unit ?? baseUnit;
            // The task id is the second '|' field of the task reference: "a|T7" gives "T7"; a
            // reference without '|' gives "".
            var parts = (taskRef ?? "").Split('|');
            lines.Add(new TerrainEstLine
            {
                Key = key, Group = group, What = what, Layer = layer, Volume = volume, BaseUnit = baseUnit,
                Norm = item, TemplateId = tpl, Quantity = Math.Round(volume / UnitFactor(unit), 4), Unit = unit,
                TaskId = parts.Length > 1 ? parts[1] : "", TaskName = taskName ?? "",
                Note = note, Warning = string.Join("; ", notes),
            });
        }
        // A type's own estimate choice (its "Dự toán" parameter); blank follows the dialog.
        string Est(string? typeId, string key, string dialog)
            => (string.IsNullOrEmpty(typeId) ? null : TypeService.Instance.Get(typeId))?.Value(key) is string { Length: > 0 } s ? s : dialog;

        foreach (var pv in vol.Pits.Where(p => p.Ok))
        {
            var pit = doc.Pits.FirstOrDefault(p => p.Id == pv.Id);
            // In auto mode, a pit up to 1.5 m deep and under 20 m² uses DAO_MONG_TC, otherwise
            // DAO_MONG_MD. For example, depth 1.2 and area 15 gives TC, while depth 1.2 and area
            // 25 gives MD.
            string tpl = o.PitTemplate != "auto" ? o.PitTemplate : pv.Depth <= 1.5 && pv.Area < 20 ? "DAO_MONG_TC" : "DAO_MONG_MD";
            // Layer volumes are summed per soil group, and the ordinal sorted dictionary emits the
            // groups in a fixed order. Keying each line by group keeps one estimate line per pit
            // and group.
            var byGrade = new SortedDictionary<string, double>(StringComparer.Ordinal);
            for (int li = 0; li < pv.Layers.Length; li++)
                byGrade[TerrainSoils.SoilGroup(GradeOf(li))] = byGrade.GetValueOrDefault(TerrainSoils.SoilGroup(GradeOf(li))) + pv.Layers[li];
            // Fill soil inside the pit is dug as group "I", whatever the layers say.
            if (pv.FillSoil > 0) byGrade["I"] = byGrade.GetValueOrDefault("I") + pv.FillSoil;
            foreach (var (g, v) in byGrade)
                Add(KeyPrefix + "pit|" + pv.Id + "|" + g, "Đào đất", "Đào hố móng " + pv.Name, "Cấp " + g, v, "m³", tpl,
                    Want(("grade", g), ("soil", g), ("machine", o.PitMachine), ("bucket", o.PitMachine)),
                    "Địa hình: đào hố \"" + pv.Name + "\", đất cấp " + g, pit?.TaskRef, pit?.TaskName);
            if (pv.Backfill is { Net: > 0 } bf)
                Add(KeyPrefix + "fill|" + pv.Id, "Đắp đất", "Đắp trả hố " + pv.Name, "K" + K(bf.K), bf.Net, "m³", o.BackfillTemplate,
                    Want(("k", K(bf.K)), ("compact", K(bf.K))),
                    "Địa hình: đắp trả hố \"" + pv.Name + "\", độ chặt K" + K(bf.K), pit?.FillTaskRef, pit?.FillTaskName);
            // Each stage fill key carries the stage id after the pit id, so it never collides with
            // the whole-pit backfill key. Its task link comes from the stage in the document with
            // the same id.
            foreach (var st in pv.Dig?.Stages ?? new())
            {
                if (st.Fill is not { Net: > 0 } sf) continue;
                var ds = pit?.Dig?.Stages.FirstOrDefault(x => x.Id == st.Id);
                Add(KeyPrefix + "fill|" + pv.Id + "|" + st.Id, "Đắp đất", "Lấp hố " + pv.Name + " sau đợt " + st.Name, "K" + K(sf.K), sf.Net, "m³", o.BackfillTemplate,
                    Want(("k", K(sf.K)), ("compact", K(sf.K))),
                    "Địa hình: lấp hố \"" + pv.Name + "\" sau đợt \"" + st.Name + "\", độ chặt K" + K(sf.K), ds?.FillTaskRef, ds?.FillTaskName);
            }
            // Diaphragm and pile walls around a pit use the pit's sheet-pile task link.
            if (pv.Dw is { N: > 0 } dw) AddDw(pv.Id, pv.Name, dw, pit?.DwTypeId, pit?.SheetTaskRef, pit?.SheetTaskName);
            if (pv.Pw is { N: > 0 } pw) AddPw(pv.Id, pv.Name, pw, pit?.PwTypeId, pit?.SheetTaskRef, pit?.SheetTaskName);
        }
        foreach (var gv in vol.Grades.Where(g => g.Ok))
        {
            var area = doc.Areas.FirstOrDefault(a => a.Id == gv.Id);
            var byGrade = new SortedDictionary<string, double>(StringComparer.Ordinal);
            for (int li = 0; li < gv.Layers.Length; li++)
                byGrade[TerrainSoils.SoilGroup(GradeOf(li))] = byGrade.GetValueOrDefault(TerrainSoils.SoilGroup(GradeOf(li))) + gv.Layers[li];
            // As with pits, fill soil on a graded area is added to group "I".
            if (gv.FillSoil > 0) byGrade["I"] = byGrade.GetValueOrDefault("I") + gv.FillSoil;
            foreach (var (g, v) in byGrade)
                Add(KeyPrefix + "gcut|" + gv.Id + "|" + g, "San nền", "Đào san nền " + gv.Name, "Cấp " + g, v, "m³", o.GradeCutTemplate,
                    Want(("grade", g), ("soil", g), ("machine", o.GradeMachine), ("bucket", o.GradeMachine)),
                    "Địa hình: đào san nền \"" + gv.Name + "\", đất cấp " + g, area?.TaskRef, area?.TaskName);
            Add(KeyPrefix + "gfill|" + gv.Id, "San nền", "Đắp san nền " + gv.Name, "K" + K(gv.K), gv.Fill, "m³", o.GradeFillTemplate,
                Want(("k", K(gv.K)), ("compact", K(gv.K))),
                "Địa hình: đắp san nền \"" + gv.Name + "\", độ chặt K" + K(gv.K), area?.TaskRef, area?.TaskName);
        }

        foreach (var wv in vol.Walls.Where(w => w.Ok))
        {
            var w = doc.Walls.FirstOrDefault(x => x.Id == wv.Id);
            // The name prefers the wall in the document, then the name in the volume result, then
            // an empty string.
            string name = w?.Name ?? wv.Name ?? "";
            if (wv.Dw is { N: > 0 } dw) AddDw(wv.Id, name, dw, w?.DwTypeId, w?.SheetTaskRef, w?.SheetTaskName);
            if (wv.Pw is { N: > 0 } pw) AddPw(wv.Id, name, pw, w?.PwTypeId, w?.SheetTaskRef, w?.SheetTaskName);
        }
        foreach (var cv in vol.Covers.Where(c => c.Ok))
        {
            var area = doc.Areas.FirstOrDefault(a => a.Id == cv.Id);
            // Grass is priced by area in m² under TRONG_CO. Concrete uses BT_NEN_BOM and every
            // other kind uses RAI_DA_SOI, both by volume in m³.
            string kind = TerrainSoils.AreaKinds.TryGetValue(cv.Kind, out var kn) ? kn : cv.Kind;
            bool grass = cv.Kind == "grass";
            Add(KeyPrefix + "cover|" + cv.Id, "Mặt phủ", kind + " " + cv.Name, cv.Kind, grass ? cv.Area : cv.Volume, grass ? "m²" : "m³",
                cv.Kind == "concrete" ? "BT_NEN_BOM" : grass ? "TRONG_CO" : "RAI_DA_SOI", Want(("kind", cv.Kind)),
                "Địa hình: " + kind.ToLowerInvariant() + " \"" + cv.Name + "\"" + (grass ? "" : ", dày " + cv.Thick.ToString(CultureInfo.InvariantCulture) + " m"),
                area?.TaskRef, area?.TaskName);
        }

        // Build results whose pit is no longer in the document are skipped. Shoring gets a line
        // only when it built correctly and has steel weight.
        foreach (var pi in build?.Pits ?? new())
        {
            var pit = doc.Pits.FirstOrDefault(p => p.Id == pi.Id);
            if (pit == null) continue;
            if (pi.Shoring is { Ok: true, SteelT: > 0 } sh)
            {
                // A filled "estMode" on the king-post type overrides the dialog's KpMode.
                string kpMode = Est(pit.Shoring?.KpTypeId, "estMode", o.KpMode);
                Add(KeyPrefix + "shore|" + pi.Id, "Hệ chống", "Lắp dựng hệ chống " + pit.Name, sh.ModeName ?? "", sh.SteelT, "tấn", o.ShoreInstallTemplate,
                    Want(("mode", kpMode), ("rent", o.RentRound)),
                    "Hệ chống: hố \"" + pit.Name + "\", " + (kpMode == "rent" ? "thép thuê" : "thép mua"), pit.KpTaskRef, pit.KpTaskName);
            }
            if (pi.Sheet is { N: > 0 } s)
                AddSheet(pi.Id, pit.Name, s, pit.SheetTypeId, pit.SheetTaskRef, pit.SheetTaskName);
        }
        foreach (var wi in build?.Walls ?? new())
        {
            var w = doc.Walls.FirstOrDefault(x => x.Id == wi.Id);
            if (w != null && wi.Sheet is { N: > 0 } s) AddSheet(wi.Id, w.Name, s, w.SheetTypeId, w.SheetTaskRef, w.SheetTaskName);
        }

        // AddSheet, AddCast, AddDw and AddPw are local functions, so the loops above may call them
        // even though they are declared further down.
        void AddSheet(string id, string name, TerrainSheetInfo s, string? typeId, string? taskRef, string? taskName)
        {
            // Method and mode are read per sheet type. "ep" selects the pressing template and
            // anything else selects the driving one. Quantity is the total pile length in metres.
            string method = Est(typeId, "estMethod", o.SheetMethod), mode = Est(typeId, "estMode", o.SheetMode);
            Add(KeyPrefix + "sheet|" + id, "Tường chắn", (method == "ep" ? "Ép cừ " : "Đóng cừ ") + name, s.Type ?? "",
                s.SumLen, "m", method == "ep" ? "EP_CU_LARSEN" : "DONG_CU_LARSEN",
                Want(("type", s.Type ?? ""), ("mode", mode)),
                "Tường chắn: \"" + name + "\", " + s.N + " cây cừ " + (s.Name ?? s.Type) + (mode == "rent" ? ", cừ thuê" : ", cừ mua"), taskRef, taskName);
        }

        // Tường vây, cọc khoan nhồi: bê tông theo cách đổ, dung dịch giữ thành, cốt thép "kg/m³|phần D > 18";
        // mỗi lựa chọn theo nhãn Dự toán của loại (estConcrete, estSlurry, estSteel), để trống theo hộp thoại.
        void AddCast(string id, string name, string what, double v, string? typeId, string? taskRef, string? taskName)
        {
            // Concrete, slurry and steel lines share the id but use different key words. This
            // yields one line each, plus two steel lines for the two diameter classes.
            string pour = Est(typeId, "estConcrete", o.DwConcrete), slurry = Est(typeId, "estSlurry", o.DwSlurry);
            Add(KeyPrefix + "conc|" + id, "Tường chắn", "Bê tông " + what + " " + name, pour, v, "m³",
                pour == "tremie" ? "BT_TUONG_VAY_ONG" : "BT_TUONG_VAY_BOM", Want(("pour", pour)),
                "Tường chắn: \"" + name + "\", bê tông " + what + (pour == "tremie" ? ", ống đổ" : ", bơm"), taskRef, taskName);
            Add(KeyPrefix + "slurry|" + id, "Tường chắn", "Dung dịch giữ thành " + what + " " + name, slurry, v, "m³",
                slurry == "polyme" ? "DUNG_DICH_POLYME" : "DUNG_DICH_BENTONITE", Want(("slurry", slurry)),
                "Tường chắn: \"" + name + "\", dung dịch " + slurry, taskRef, taskName);
            // The steel choice is "kg per m³|share of bars over D18". An unreadable weight falls
            // back to 150 and a missing share to 0.75, and the share is clamped to 0–1.
            var sp = Est(typeId, "estSteel", o.DwSteel).Split('|');
            double kg = double.TryParse(sp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var k1) ? k1 : 150;
            double big = sp.Length > 1 && double.TryParse(sp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var k2) ? Math.Clamp(k2, 0, 1) : 0.75;
            // Example: 40 m³ at 150 kg/m³ with share 0.75 is 6 t of steel, split into 4.5 t over
            // D18 and 1.5 t at or under D18.
            foreach (var (dia, share) in new[] { ("gt18", big), ("le18", 1 - big) })
                Add(KeyPrefix + "steel|" + id + "|" + dia, "Tường chắn", "Cốt thép " + what + " " + name, dia == "gt18" ? "D > 18" : "D ≤ 18",
                    v * kg / 1000 * share, "tấn", "CT_COT_THEP_TUONG", Want(("diameter", dia)),
                    "Tường chắn: \"" + name + "\", thép " + kg.ToString(CultureInfo.InvariantCulture) + " kg/m³", taskRef, taskName);
        }
        // Tường dẫn hướng và dầm mũ đổ bơm như tường, dầm của dự toán cấu kiện; ván khuôn gỗ mặt phía rãnh.
        void AddDw(string id, string name, TerrainDiaphragmInfo dw, string? typeId, string? taskRef, string? taskName)
        {
            // The wall body is always cast. Guide walls and their formwork are added only when the
            // diaphragm has guides.
            AddCast(id, name, "tường vây", dw.V, typeId, taskRef, taskName);
            if (!dw.Guide) return;
            Add(KeyPrefix + "guide|" + id, "Tường chắn", "Bê tông tường dẫn hướng " + name, "pump", dw.GuideV, "m³", "BT_TUONG_BOM", Want(),
                "Tường chắn: \"" + name + "\", tường dẫn hướng 2 bên rãnh", taskRef, taskName);
            // The same dictionary goes to FormTpl and then to Add as the wanted keys of the
            // formwork line.
            var form = Want();
            Add(KeyPrefix + "guideform|" + id, "Tường chắn", "Ván khuôn tường dẫn hướng " + name, "", dw.GuideForm, "m²",
                ElementEstimate.FormTpl(2, "go", false, dw.GuideB, form, out _), form, "Tường chắn: \"" + name + "\", ván khuôn mặt phía rãnh", taskRef, taskName);
        }
        void AddPw(string id, string name, TerrainPileWallInfo pw, string? typeId, string? taskRef, string? taskName)
        {
            // Bored pile walls are priced like cast walls. Other pile walls are pressed or driven
            // by the dialog's SheetMethod, not by the type, with the pile diameter as the wanted
            // "d".
            if (pw.Kind == "bored") AddCast(id, name, "cọc khoan nhồi", pw.VPile, typeId, taskRef, taskName);
            else Add(KeyPrefix + "pile|" + id, "Tường chắn", (o.SheetMethod == "ep" ? "Ép cọc " : "Đóng cọc ") + name, pw.Name ?? "",
                pw.SumLen, "m", o.SheetMethod == "ep" ? "EP_COC_LY_TAM" : "DONG_COC_LY_TAM", Want(("d", pw.D.ToString(CultureInfo.InvariantCulture))),
                "Tường chắn: \"" + name + "\", " + pw.N + " cọc " + (pw.Name ?? pw.KindName ?? ""), taskRef, taskName);
            if (pw.Cap)
                Add(KeyPrefix + "cap|" + id, "Tường chắn", "Bê tông dầm mũ " + name, "pump", pw.VCap, "m³", "BT_DAM_GIANG_SAN_BOM", Want(),
                    "Tường chắn: \"" + name + "\", dầm mũ tường cọc", taskRef, taskName);
        }

        // The missing templates are listed once, in sorted order, after all lines are built.
        if (missing.Count > 0) warn.Add("Thiếu mẫu công tác: " + string.Join(", ", missing) + ".");
        if (lines.Any(l => l.Norm == null)) warn.Add("Có dòng chưa dựng được công tác từ mẫu (rê chuột lên dòng để xem lý do).");
        return lines;
    }

    /// <summary>
    /// Writes compaction as a whole percentage, so 0.95 gives "95". That value feeds both the layer
    /// label and the "k"/"compact" wanted keys.
    /// </summary>
    private static string K(double k) => Math.Round(k * 100).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Keys match case-insensitively. ToDictionary throws on a repeated key, so each call passes
    /// distinct keys.
    /// </summary>
    private static Dictionary<string, string> Want(params (string Key, string Value)[] kv)
        => kv.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ghép dòng với dòng dự toán đã nạp lần trước (cùng khoá): đổi công tác / đổi khối lượng / không đổi;
    /// dòng dự toán của địa hình không còn khối lượng thành dòng xoá.
    /// </summary>
    public static void Compare(List<TerrainEstLine> lines, IEnumerable<EstimateItem> items)
    {
        // Only items whose QuantitySource starts with KeyPrefix are handled; other estimate items
        // are never touched or removed.
        var own = items.Where(i => i.QuantitySource?.StartsWith(KeyPrefix, StringComparison.Ordinal) == true).ToList();
        // Matching by reference lets each existing item pair with at most one line, even when
        // several items share a key.
        var used = new HashSet<EstimateItem>(ReferenceEqualityComparer.Instance);
        foreach (var l in lines)
        {
            var it = own.FirstOrDefault(i => !used.Contains(i) && i.QuantitySource == l.Key);
            if (it == null) { l.Action = "add"; continue; }
            used.Add(it);
            l.Existing = it;
            // A norm change takes precedence over a quantity change, and a line with no built norm
            // can only be "qty" or "same". Quantities within 5e-5 count as equal. Unchanged lines
            // are unticked so that applying them does nothing.
            l.Action = l.Norm != null && !string.Equals(it.NormCode, l.Norm.Code, StringComparison.OrdinalIgnoreCase) ? "norm"
                     : Math.Abs(it.Quantity - l.Quantity) > 5e-5 ? "qty" : "same";
            if (l.Action == "same") l.Include = false;
        }
        // Prefixed items left unmatched become "remove" lines, so terrain entries whose volume
        // disappeared can be deleted.
        foreach (var it in own.Where(i => !used.Contains(i)))
            lines.Add(new TerrainEstLine
            {
                Key = it.QuantitySource, What = "Không còn khối lượng", Existing = it, Action = "remove",
                Note = "Dòng dự toán lấy từ địa hình nhưng không còn khối lượng cho công tác này: " + it.Name,
            });
    }
}
