/*
 * Turns element quantities exported from the 3D model into grouped estimate lines and reconciles
 * them with the rows already in an estimate. DataAsync pulls the element data from the page and
 * Parse reads it. Build sends each element to BuildConcrete, BuildMasonry, BuildLean or
 * BuildGround, which pick a work template, desired axis options and a mix design, then feed
 * Ctx.Add. Ctx.Add sums elements that share level, work, template, variant, mix and task into one
 * accumulator, and ToLines turns those sums into sorted lines with norm items. Compare then
 * matches the lines to existing rows through a key stored in each row's quantity source and
 * decides an action for each. Apply writes the selected lines back.
 */
using System.Globalization;

using System.Text.Json;

using System.Text.RegularExpressions;

using System.Text.Json.Serialization;

using GalvoFen.Coord;

using GalvoFen.Models;

using GalvoFen.Services;

namespace GalvoFen.Evnovik;

/// <summary>
/// All static fields are read-only tables, so one build's mutable state lives in the Ctx instance
/// that Build creates for that call.
/// </summary>
public static class ElementEstimate
{

    /// <summary>Chuỗi nguồn của dòng dự toán lấy từ cấu kiện.</summary>

    public const string SourcePrefix = "elem|";

    /// <summary>Ghi chú đầu câu của dòng dự toán lấy từ cấu kiện.</summary>

    public const string NotePrefix = "Cấu kiện:";

    /// <summary>Mã vữa TT12: PCB30 là B12, PCB40 là B22, tiếp theo 1 cho cát vàng, 2 cho cát mịn, đuôi -M theo mác vữa.</summary>
    public static string MortarCode(string cement, string mortar) {

        // The mortar key has the form "grade|sand". A null key falls back to "75|min", and a
        // missing part also falls back: "75" for the grade, "min" for the sand.
        string[] mtP = (mortar ?? "75|min").Split('|');

        // An empty grade part, as in "|vang", is replaced by "75".
        string mtM = mtP.Length > 0 && mtP[0].Length > 0 ? mtP[0] : "75";

        string mtSand = mtP.Length > 1 ? mtP[1] : "min";

        // For example, ("PCB40", "75|vang") gives "B221-M75" and ("PCB30", "100|min") gives
        // "B122-M100". Any cement other than "PCB30" takes the "2" digit, and any sand other than
        // "vang" takes the "2" digit.
        return "B" + (cement == "PCB30" ? "1" : "2") + "2" + (mtSand == "vang" ? "1" : "2") + "-M" + mtM;

    }

    /// <summary>Độ sụt theo cách đổ: đổ tay 6-8, cần cẩu 10-12, bơm 14-17.</summary>
    public static string SlumpOf(string pour) => pour == "tc" ? "6-8" : pour == "cc" ? "10-12" : "14-17";

    /// <summary>Loại cấu kiện từ mẫu; -1 là loại chưa có cách đưa vào dự toán.</summary>
    public static int KindOf(string tpl) {
        // An EstimateKind set on the element template takes precedence over the template name. A
        // kind that is not in KindKey gives -1, so that element is reported as unmapped.
        var mEvnovik = EvnovikTemplates.Get(tpl)?.EstimateKind ?? "";
        if (mEvnovik.Length > 0) return Array.IndexOf(KindKey, mEvnovik);
        // Both "floor" and "roof" map to kind 4, which shares all floor handling.
        return tpl switch {
            "footing" => 0, "column" => 1, "wall" => 2, "beam" => 3, "floor" or "roof" => 4, _ => -1
        };
    }

    /// <summary>Tên loại cấu kiện hiển thị trên dòng dự toán.</summary>
    public static string KindText(int k) => k >= 0 && k < KindName.Length ? KindName[k] : "Cấu kiện";
    /// <summary>
    /// KindCode, KindName and KindKey are parallel arrays indexed by the kind number 0-4, so they
    /// must keep the same order.
    /// </summary>
    private static readonly string[] KindCode = ["found", "col", "wall", "beam", "floor"];
    private static readonly string[] KindName = ["Móng", "Cột", "Tường", "Dầm", "Sàn"];
    private static readonly string[] KindKey = ["footing", "column", "wall", "beam", "floor"];

    /// <summary>
    /// A work's position in this array sets its sort rank in ToLines. Its indices 3-5 (the three
    /// steel works) and 7-8 (floor-ground works) are grouped by the hlc helper there.
    /// </summary>
    private static readonly string[] WorkOrder =

        ["lot", "bt", "vk", "ct10", "ct18", "ctgt18", "xay", "lotn", "cach"];



    /// <summary>
    /// Any unknown work code is returned unchanged as its own display text.
    /// </summary>
    private static string WorkText(string w) => w switch {

        "lot" => "Bê tông lót móng", "bt" => "Bê tông", "vk" => "Ván khuôn",

        "ct10" => "Cốt thép D ≤ 10", "ct18" => "Cốt thép D ≤ 18", "ctgt18" => "Cốt thép D > 18",

        "xay" => "Xây", "lotn" => "Bê tông lót sàn", "cach" => "Lớp cách ly", _ => w };



    /// <summary>
    /// A pour code other than "tc" or "cc" takes the pump template. Kind 4 and any other kind
    /// outside 0-3 share the default branch.
    /// </summary>
    private static string ConcTpl(int kind, string pour) => kind switch {

        0 => pour == "tc" ? "BT_MONG_TC" : pour == "cc" ? "BT_MONG_CC" : "BT_MONG_BOM",

        1 => pour == "tc" ? "BT_COT_TC" : pour == "cc" ? "BT_COT_CC" : "BT_COT_BOM",

        2 => pour == "tc" ? "BT_TUONG_TC" : pour == "cc" ? "BT_TUONG_CC" : "BT_TUONG_BOM",

        3 => pour == "tc" ? "BT_DAM_GIANG_SAN_TC" : pour == "cc" ? "BT_DAM_GIANG_SAN_CC" : "BT_DAM_GIANG_SAN_BOM",

        _ => pour == "tc" ? "BT_SAN_MAI" : pour == "cc" ? "BT_DAM_GIANG_SAN_CC" : "BT_DAM_GIANG_SAN_BOM" };

    /// <summary>Mẫu ván khuôn theo loại cấu kiện và hệ ván khuôn, kèm trục cần chọn. Hệ không có mẫu riêng thì ghi lý do vào note.</summary>
    public static string FormTpl(int kind, string sys, bool round, double thick, Dictionary<string, string> want, out string? note) {
        // The method writes into the caller's want dictionary as a side effect. Callers pass a
        // fresh dictionary and then let WantByValue add height-based options to it.
        note = null;

        switch (kind) {

            case 0:
                // Footings keep one template for "go" and "thep" and set only the subtype. Every
                // other system falls back to the "go" path with a note.
                if (sys == "thep") { want["subtype"] = "t21"; return "VK_VAN_KHUON_MONG"; }

                // The note is added only for systems other than "go" and "thep"; "go" itself
                // produces no note.
                if (sys != "go") note = "Hệ ván khuôn này không có mẫu móng: tính theo ván khuôn gỗ";

                // Under the "go" path a round footing takes subtype t21 and a rectangular one
                // takes t22.
                want["subtype"] = round ? "t21" : "t22";
                return "VK_VAN_KHUON_MONG_COT";

            case 1:
                // Round columns use the wooden column template with subtype t31 only for "go". Any
                // other system uses the round-column template, with a note unless the system is
                // "thep".
                if (round) {

                    if (sys == "go") { want["subtype"] = "t31"; return "VK_VAN_KHUON_COT"; }

                    // A round column leaves want untouched on this path, so the round-column
                    // template's axes are chosen only by height or by Pick's defaults.
                    if (sys != "thep") note = "Cột tròn: hệ ván khuôn này chỉ có mẫu cột vuông, tính theo ván khuôn thép cột tròn";

                    return "VK_VAN_KHUON_COT_TRON";

                }

                // Every system that is not in the switch (currently only "nhua_thep" among Forms)
                // reaches the default arm of each switch below.
                if (sys == "go") { want["subtype"] = "t32"; return "VK_VAN_KHUON_COT"; }

                return sys switch { "vcn" => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT", "thep" => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT_86361", "phim_nhom" => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT_89141", "phim_thep" => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT_89441", "nhua_nhom" => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT_89541", _ => "VK_VAN_KHUON_COT_VUONG_CHU_NHAT_89841" };

            case 2:
                // The 1e-6 tolerance keeps a 0.45 m wall in t11. Only thicker walls, for example
                // 0.5 m, take t12.
                if (sys == "go") { want["subtype"] = thick > 0.45 + 1e-6 ? "t12" : "t11"; return "VK_VAN_KHUON_TUONG"; }

                return sys switch { "vcn" => "VK_VAN_KHUON_TUONG_83211", "thep" => "VK_VAN_KHUON_TUONG_86211", "phim_nhom" => "VK_VAN_KHUON_TUONG_89121", "phim_thep" => "VK_VAN_KHUON_TUONG_89421", "nhua_nhom" => "VK_VAN_KHUON_TUONG_89521", _ => "VK_VAN_KHUON_TUONG_89821" };

            case 3:
                if (sys == "go") { want["variant"] = "v1"; return "VK_VAN_KHUON_XA_DAM_GIANG"; }

                return sys switch { "vcn" => "VK_VAN_KHUON_XA_DAM_GIANG_83311", "thep" => "VK_VAN_KHUON_XA_DAM_GIANG_86311", "phim_nhom" => "VK_VAN_KHUON_XA_DAM_GIANG_89131", "phim_thep" => "VK_VAN_KHUON_XA_DAM_GIANG_89431", "nhua_nhom" => "VK_VAN_KHUON_XA_DAM_GIANG_89531", _ => "VK_VAN_KHUON_XA_DAM_GIANG_89831" };

            default:
                // Floors and roofs with the "go" system set subtype t51. Beams instead set a
                // "variant" axis to v1.
                if (sys == "go") { want["subtype"] = "t51"; return "VK_VAN_KHUON_SAN_MAI_LANH_TO_LANH_TO_LIEN_"; }

                return sys switch { "vcn" => "VK_VAN_KHUON_SAN_MAI", "thep" => "VK_VAN_KHUON_SAN_MAI_86111", "phim_nhom" => "VK_VAN_KHUON_SAN_MAI_89111", "phim_thep" => "VK_VAN_KHUON_SAN_MAI_89411", "nhua_nhom" => "VK_VAN_KHUON_SAN_MAI_89511", _ => "VK_VAN_KHUON_SAN_MAI_89811" };



        }

    }

    /// <summary>Cấu kiện sàn có được gán nền hay không, "" là không.</summary>
    public static string GroundOf(ElemEstEl el) {

        // Only template "floor" can carry a ground mode; a "roof" element, though it is kind 4,
        // always returns "".
        if (el.Tpl != "floor") return "";

        string g = TeStr(el, "estGround");

        // Any value outside the four accepted modes, including blank or a misspelling, counts as
        // no ground. "bare" is accepted here, but BuildGround then adds no layers for it.
        return g == "yes" || g == "lean" || g == "sheet" || g == "bare" ? g : "";

    }

    /// <summary>Mẫu bê tông nền sàn theo cách đổ.</summary>
    private static string GroundConcTpl(string pour) =>
        pour == "tc" ? "BT_NEN_TC" : pour == "cc" ? "BT_NEN_CC" : "BT_NEN_BOM";

    /// <summary>
    /// Kind 4 and any kind outside 0-3 fall into the floor/roof steel template.
    /// </summary>
    private static string SteelTpl(int kind) => kind switch {

        0 => "CT_COT_THEP_MONG", 1 => "CT_COT_THEP_COT_TRU", 2 => "CT_COT_THEP_TUONG",

        3 => "CT_COT_THEP_XA_DAM_GIANG", _ => "CT_COT_THEP_SAN_MAI" };

    /// <summary>
    /// Each pair is the default percentage of steel with D ≤ 10 (A) and D &gt; 18 (B). Whatever
    /// remains goes to 10 &lt; D ≤ 18. For a column, 20 and 55 leave 25 %.
    /// </summary>
    private static (double A, double B) SteelSplitDef(int kind) => kind switch {

        0 => (10, 30), 1 => (20, 55), 2 => (35, 10), 3 => (20, 40), _ => (70, 0) };



    private static string TeStr(ElemEstEl el, string key) {

        if (el.Te == null || !el.Te.TryGetValue(key, out JsonElement v)) return "";

        // Strings are trimmed and numbers are rendered round-trip with the invariant culture, so a
        // numeric override such as 300 becomes "300". Booleans, objects and nulls read as "".
        return v.ValueKind switch { JsonValueKind.String => (v.GetString() ?? "").Trim(), JsonValueKind.Number => v.GetDouble().ToString("R", CultureInfo.InvariantCulture), _ => "" };

    }

    private static double TeNum(ElemEstEl el, string key, double def) {

        if (el.Te == null || !el.Te.TryGetValue(key, out JsonElement v)) return def;

        // A JSON number that is not finite or does not fit a double falls through to the string
        // check and ends at the default.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) && double.IsFinite(d)) return d;

        // Numeric strings are parsed with the invariant culture, so "0,5" does not read as 0.5 and
        // yields def.
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && double.IsFinite(n) ? n : def;

    }



    /// <summary>Chọn giá trị trong trục theo số trong nhãn: "≤ 5 cm" gặp 0,038; "> 1 m²" gặp 1,2. Lấy mốc "≤" nhỏ nhất còn chứa giá trị, vượt mọi mốc thì lấy mốc ">" lớn nhất, không có thì mốc lớn nhất.</summary>

    public static string? ByValue(NormTemplateAxis ax, double v) {

        // Each option becomes (key, is-greater-than, limit in metres). Only ">" counts as
        // greater-than; "≤", "<=", "<" and a missing sign are all treated as upper limits.
        var parsed = new List<(string key, bool gt, double m)>();

        foreach (var o in ax.Options) {

            // Only the first sign-number-unit match in a label is used.
            var m = LabelNum.Match(o.Label ?? "");

            // Labels without a number and unit, such as "Gỗ", are skipped. A decimal comma is
            // accepted, so "1,2" reads as 1.2.
            if (!m.Success || !double.TryParse(m.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) continue;

            // Only "cm" is rescaled, so "5 cm" becomes 0.05. "m", "m²" and "m2" keep their number,
            // which means area and length limits are compared on the same scale as the given
            // value.
            double u = m.Groups[3].Value == "cm" ? n / 100.0 : n;

            parsed.Add((o.Key, m.Groups[1].Value == ">", u));

        }

        // An axis with no parseable labels returns null, and WantByValue then leaves that axis to
        // Pick's defaults.
        if (parsed.Count == 0) return null;

        // Upper limits are tried from smallest upward with a 1e-6 tolerance. With limits 0.05 and
        // 0.10, a value of 0.038 takes the 0.05 option and 0.07 takes the 0.10 option.
        foreach (var p in parsed.Where(q => !q.gt).OrderBy(q => q.m))

            if (v <= p.m + 1e-6) return p.key;

        // A value above every upper limit takes the largest ">" option. If there is no ">" option,
        // FirstOrDefault yields a default tuple whose key is null, and the largest limit of any
        // kind is taken instead.
        return parsed.Where(q => q.gt).OrderByDescending(q => q.m).FirstOrDefault().key ?? parsed.OrderByDescending(q => q.m).First().key;

    }

    /// <summary>
    /// A null template (unknown id) leaves want unchanged. Ctx.Resolve reports the missing template
    /// later.
    /// </summary>
    private static void WantByValue(NormTemplate? t, Dictionary<string, string> want, IDictionary<string, double> values) {

        if (t == null) return;

        foreach (var ax in t.Axes) {

            // Only axes whose key appears in values are touched, so, for example, a "height" value
            // is ignored by templates that have no height axis.
            if (!values.TryGetValue(ax.Key, out double v) || !double.IsFinite(v)) continue;

            string? id = ByValue(ax, v);

            // This overwrites any option that FormTpl had already set for the same axis key.
            if (id != null) want[ax.Key] = id;

        }

    }



    /// <summary>Chọn biến thể theo giá trị mong muốn trên từng trục. Mẫu không có trục lựa chọn thì lấy biến thể đầu. Giá trị mong muốn không dùng được thì lấy lựa chọn gần nhất và ghi vào notes.</summary>

    public static NormTemplateVariant? Pick(NormTemplate t, Dictionary<string, string> want, List<string> notes) {

        // Axes are matched by the template's own order, and a template with no options on any axis
        // simply takes its first variant (null if it has none).
        if (t.Axes.All(a => a.Options.Count == 0)) return t.Variants.FirstOrDefault();

        var sel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var ax in t.Axes) {

            if (ax.Options.Count == 0) continue;

            // AvailableOptions receives the selections made so far, so the choice on an earlier
            // axis narrows what a later axis may offer.
            var avail = t.AvailableOptions(ax, sel);

            // If an axis has no option left under the earlier choices, the whole pick fails.
            // Ctx.Resolve turns that null into a "no matching variant" warning.
            if (avail.Count == 0) return null;

            want.TryGetValue(ax.Key, out string? w);

            // A wanted key that is available is taken silently. Key comparison ignores case
            // throughout.
            var chosen = w == null ? null : avail.FirstOrDefault(o => string.Equals(o.Key, w, StringComparison.OrdinalIgnoreCase));

            if (chosen == null) {

                // wi is the wanted option's position in the full option list, or -1 when nothing
                // was wanted or the key is not an option of this axis.
                int wi = w == null ? -1 : ax.Options.FindIndex(o => string.Equals(o.Key, w, StringComparison.OrdinalIgnoreCase));

                // The fallback takes the available option whose position is closest to the wanted
                // one. For example, if index 3 was wanted and indices 1 and 4 are available, index
                // 4 wins. Ties keep avail's order. With no usable wish, the first available option
                // is taken.
                chosen = wi < 0 ? avail[0] : avail.OrderBy(o => Math.Abs(ax.Options.FindIndex(x => string.Equals(x.Key, o.Key, StringComparison.OrdinalIgnoreCase)) - wi)).First();

                // A note is written only when a real wish was overridden. A missing wish or an
                // unknown key falls back without a note.
                if (wi >= 0) notes.Add($"{ax.Label} theo mẫu: {chosen.Label} (cần {ax.Options[wi].Label})");

            }

            sel[ax.Key] = chosen.Key;

        }

        return t.ResolveVariant(sel);

    }



    /// <summary>
    /// Sorting by key makes the signature independent of insertion order. "subtype=t21,height=x"
    /// and "height=x,subtype=t21" give the same string, which is used in cache and grouping keys.
    /// </summary>
    private static string SelSig(IDictionary<string, string> s) =>

        string.Join(",", s.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// For example, "14÷17 cm" and "14–17" both normalise to "14-17", so slump and aggregate labels
    /// from the mix catalogue compare equal despite spacing, dash style or unit.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().Replace("÷", "-").Replace("–", "-").Replace(" ", "").Replace("cm", "").ToLowerInvariant();

    /// <summary>Chữ số mác bỏ tiền tố M, "M300" và "300" cùng trả "300".</summary>
    private static string GradeKey(string? g) => (g ?? "").Trim().TrimStart('M', 'm').Trim();



    /// <summary>Chọn cấp phối bê tông theo xi măng, độ sụt, cỡ đá và mác; không có thì lấy loại xi măng kia và ghi rõ.</summary>

    public static MixDesign? ConcreteMix(IReadOnlyList<MixDesign> mixes, string cement, string slump, string agg, string grade, List<string> notes) {

        // A mix matches only if it is a concrete mix and cement, slump, aggregate and grade all
        // agree after normalisation. Grades compare by GradeKey, so "M250" equals "250".
        bool Is(MixDesign m, string c) => m.Type == MixDesignType.Concrete && string.Equals(Norm(m.CementType), Norm(c), StringComparison.Ordinal)

            && Norm(m.Slump) == Norm(slump) && Norm(m.AggregateSize) == Norm(agg) && GradeKey(m.Grade) == GradeKey(grade);

        var m = mixes.FirstOrDefault(x => Is(x, cement));

        if (m != null) return m;

        // Any cement other than "PCB40" falls back to PCB40, and "PCB40" falls back to PCB30.
        string other = cement == "PCB40" ? "PCB30" : "PCB40";

        m = mixes.FirstOrDefault(x => Is(x, other));

        // The note is added only when the fallback succeeds. If neither cement matches, null is
        // returned with no note and the caller records the gap in noMix.
        if (m != null) notes.Add($"Mác {GradeKey(grade)} không có cấp phối xi măng {cement}: theo {other}");

        return m;

    }



    /// <summary>Chiều cao thi công của cấu kiện, lấy cao độ đỉnh gửi lên từ mô hình.</summary>

    public static double WorkHeight(ElemEstEl el) => Math.Max(0, el.Top is double t && double.IsFinite(t) ? t : 0);



    /// <summary>Dựng dòng dự toán từ số liệu cấu kiện và các tuỳ chọn. Các cấu kiện cùng tầng, công tác, mẫu, biến thể, cấp phối và tác vụ được cộng vào một dòng.</summary>

    public static List<ElemEstLine> Build(ElemEstData d, ElemEstOptions o, NormTemplateService ts, IReadOnlyList<MixDesign> mixes, List<string> warnings, Func<string, string, ElemEstTask?>? taskOf = null) {

        // A null mix list becomes empty, so every concrete and mortar line is built without a mix
        // and listed in noMix.
        var cx = new Ctx { Ts = ts, Mixes = mixes ?? Array.Empty<MixDesign>(), TaskOf = taskOf };

        // Levels with the same Id keep the first entry, so a duplicated Id cannot throw in
        // ToDictionary.
        var levels = d.Levels.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // skStub counts elements whose geometry failed, and skMass counts masonry elements that
        // are not walls. Both are reported only as totals.
        int skStub = 0, skMass = 0;

        var noMix = new SortedSet<string>(StringComparer.Ordinal);

        var unmapped = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var el in d.Els) {

            int kind = KindOf(el.Tpl);

            // Unmapped elements are listed by family name, or by template when the family is
            // blank. The sorted set removes repeats from the warning.
            if (kind < 0) { unmapped.Add(el.Fam.Length > 0 ? el.Fam : el.Tpl); continue; }

            // The kind check runs first, so an unmapped element with broken geometry is reported
            // as unmapped, not as a geometry failure.
            if (!el.Ok) { skStub++; continue; }

            if (el.Mat == "masonry") {

                // Masonry produces only one "xay" line and is accepted only for walls (kind 2).
                // Masonry footings, columns, beams or floors are only counted.
                if (kind == 2) BuildMasonry(cx, el, o, noMix); else skMass++;

                continue;

            }

            // Any material other than "masonry" and "concrete" is reported by family with a suffix
            // and yields no lines.
            if (el.Mat != "concrete") { unmapped.Add(el.Fam + " (vật liệu ứng xử khác)"); continue; }

            BuildConcrete(cx, el, kind, o, noMix);

            // Lean concrete under footings depends only on the global Lean option "t100". There is
            // no per-element override.
            if (kind == 0 && o.Lean == "t100") BuildLean(cx, el, o, noMix);

            if (kind == 4) {

                string mode = GroundOf(el);

                // Ground layers are added only for floors whose mode is set. BuildConcrete has
                // already used the same mode to switch templates and trim formwork.
                if (mode.Length > 0) BuildGround(cx, el, o, mode, noMix, warnings);

            }

        }

        // All warnings are appended after the loop, so each kind of problem appears once with a
        // total or a list, not once per element.
        if (skStub > 0) warnings.Add($"{skStub} cấu kiện đang báo lỗi dựng hình (khối đỏ ở 3D View) chưa đưa vào dự toán.");

        if (skMass > 0) warnings.Add($"{skMass} cấu kiện khối xây không phải tường chưa đưa vào dự toán (chỉ tường có công tác xây).");

        if (unmapped.Count > 0) warnings.Add("Thư viện chưa có cách đưa vào dự toán: " + string.Join(", ", unmapped) + ".");

        if (noMix.Count > 0) warnings.Add("Không thấy cấp phối " + string.Join(", ", noMix) + " trong danh mục cấp phối: dòng đó chưa có vật liệu bê tông, vữa.");

        if (cx.Missing.Count > 0) warnings.Add("Thiếu mẫu công tác: " + string.Join(", ", cx.Missing) + ".");

        // ToLines must run after every element has been added, because it reads the finished
        // accumulators and builds one norm item per distinct template, selector and mix.
        var lines = ToLines(cx, levels, o);

        // A line whose template was missing, had no variant or threw in BuildNormItem has a null
        // Norm. The explanation is in that line's own Warning.
        if (lines.Any(l => l.Norm == null)) warnings.Add("Có dòng không dựng được công tác từ mẫu (rê chuột lên dòng để xem lý do).");

        return lines;

    }



    private static string PourText(string p) => p == "tc" ? "đổ thủ công" : p == "cc" ? "đổ bằng cần cẩu" : "đổ bằng máy bơm";

    private static string FormText(string f) {

        string label = Forms.FirstOrDefault(x => x.Key == f)?.Text ?? f;

        // Display text is cut at the first " (" so, for example, "Gỗ (AF.81)" shows as "Gỗ". A key
        // not in Forms is shown as is.
        int cut = label.IndexOf(" (", StringComparison.Ordinal);

        return cut > 0 ? label[..cut] : label;

    }



    private static void BuildConcrete(Ctx cx, ElemEstEl el, int kind, ElemEstOptions o, SortedSet<string> noMix) {

        string lv = el.Level;

        double height = WorkHeight(el);

        double volume = el.Num("volume");

        string ePour = TeStr(el, "estPour"), eGrade = TeStr(el, "estGrade"), eForm = TeStr(el, "estForm");

        // A per-element pour is used only if it is one of the three known codes. Anything else,
        // including blank, falls back to the global option.
        string g = ePour is "tc" or "cc" or "bom" ? ePour : o.Pour;

        // A grade set on the element is stripped of "M". Otherwise the grade comes from the option
        // for the kind, and beams and floors (kinds 3 and 4) both use GradeBeam.
        string grade = eGrade.Length > 0 ? GradeKey(eGrade) : kind == 0 ? o.GradeFoot : kind == 1 ? o.GradeCol : kind == 2 ? o.GradeWall : o.GradeBeam;

        // A per-element formwork system is accepted only if it is a key in Forms.
        string form = Forms.Any(f => f.Key == eForm) ? eForm : o.Form;

        double sectionArea = el.Num("sectionArea"), secX = el.Num("sectionX"), secY = el.Num("sectionY"), secD = el.Num("sectionD");

        // Round sections are considered only for footings and columns, and need a finite positive
        // diameter.
        bool round = kind <= 1 && double.IsFinite(secD) && secD > 1e-6;

        // For floors this is "", "yes", "lean", "sheet" or "bare". Any of these except "" makes
        // the floor a slab on ground.
        string? ground = kind == 4 ? GroundOf(el) : "";

        // Elements with missing, NaN or near-zero volume skip only the concrete line. Their
        // formwork and steel are still considered below.
        if (double.IsFinite(volume) && volume > 1e-9) {

            // A slab on ground uses the BT_NEN templates, whatever its ground mode.
            string tpl = ground is { Length: > 0 } ? GroundConcTpl(g) : ConcTpl(kind, g);

            var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // These values feed the template's size axes. Height is always given, and each other
            // value is given only for the kind that uses it.
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["height"] = height };

            // Column section prefers the reported area and otherwise uses X × Y, so a 0.3 × 0.4
            // column gives 0.12. If both are unusable it gives 0.
            if (kind == 1) values["section"] = double.IsFinite(sectionArea) ? sectionArea : double.IsFinite(secX) && double.IsFinite(secY) ? secX * secY : 0;

            if (kind == 2) values["thickness"] = double.IsFinite(secX) ? secX : 0;

            // Footing width is the diameter when round, else the smaller side. A NaN side counts
            // as 0, which makes the width 0.
            if (kind == 0) values["width"] = round ? secD : Math.Min(double.IsFinite(secX) ? secX : 0, double.IsFinite(secY) ? secY : 0);

            WantByValue(cx.Ts.GetById(tpl), want, values);

            var warns = new List<string>();

            // A slump of "auto" or blank follows the pour: tc gives "6-8", cc gives "10-12" and
            // anything else gives "14-17".
            string eSlump = o.Slump == "auto" || string.IsNullOrEmpty(o.Slump) ? SlumpOf(g) : o.Slump;

            var mix = ConcreteMix(cx.Mixes, o.Cement, eSlump, o.Agg, grade, warns);

            // The concrete line is still added without a mix. The sorted set reports each missing
            // grade, cement, slump and aggregate combination once.
            if (mix == null) noMix.Add($"M{grade} {o.Cement}, độ sụt {eSlump}, đá {o.Agg}");

            // The "(theo loại)" suffixes mark grade or pour values taken from the element's own
            // settings, not from the global options.
            string note = $"M{grade}{(eGrade.Length > 0 ? " (theo loại)" : "")}, {PourText(g)}{(ePour.Length > 0 ? " (theo loại)" : "")}{(ground is { Length: > 0 } ? ", sàn trên nền" : "")}";

            // Concrete base quantity and amount are both the volume in m³.
            cx.Add(lv, "bt", tpl, want, mix, volume, volume, "m³", el, kind, note, warns);

        }

        double area = el.Num("formworkArea"), down = el.Num("formworkDown");

        // A slab on ground keeps only the edge formwork. For example, 62 m² total with 50 m²
        // underside leaves 12 m², and Math.Max stops it going negative.
        if (ground is { Length: > 0 } && double.IsFinite(area) && double.IsFinite(down)) area = Math.Max(0, area - down);

        if (double.IsFinite(area) && area > 1e-9) {

            var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The wall thickness goes to FormTpl, which uses it only for walls with the "go"
            // system.
            string tpl = FormTpl(kind, form, round, double.IsFinite(secX) ? secX : 0, want, out string? note);

            WantByValue(cx.Ts.GetById(tpl), want, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["height"] = height });

            var warns = new List<string>();

            if (note != null) warns.Add(note);

            // The spec text becomes part of the accumulator's sorted set of specs, so elements
            // that share a line but differ in formwork details list each variant once.
            string spec = FormText(form) + (eForm.Length > 0 && form == eForm ? " (theo loại)" : "") + (round ? ", cột tròn" : "") + (ground is { Length: > 0 } ? ", sàn trên nền (chỉ thành)" : "");

            cx.Add(lv, "vk", tpl, want, null, area, area, "m²", el, kind, spec, warns);

        }

        double steel = el.Num("rebar");

        if (double.IsFinite(steel) && steel > 1e-9) {

            var (defA, defB) = SteelSplitDef(kind);

            // Percentages come from the element's estD10 and estD18 settings or from the kind's
            // defaults, and are clamped at 0. Floors ignore estD18 and never get D > 18 steel.
            double a = Math.Max(0, TeNum(el, "estD10", defA)), b = kind == 4 ? 0 : Math.Max(0, TeNum(el, "estD18", defB));

            var warns = new List<string>();

            // The tiny tolerance keeps exactly 100 % from triggering. Above that, both shares are
            // scaled to sum to 100: for example, 60 and 60 become 50 and 50, leaving 0 for the
            // middle band.
            if (a + b > 100.000000001) {

                warns.Add("Tỉ lệ thép D ≤ 10 cộng D > 18 của loại quá 100%: chia lại theo tỉ lệ");

                double s = a + b;

                a = a * 100 / s; b = b * 100 / s;

            }

            // The middle band (10 < D ≤ 18) takes the remainder. For a floor with the default 70
            // it is 30 %.
            double c = Math.Max(0, 100 - a - b);

            string stpl = SteelTpl(kind);

            double steelW = TeNum(el, "estSteel", 0);

            // Each band is a separate work with its own diameter option, and bands with no share
            // are skipped.
            foreach (var (code, dia, pct) in new[] { ("ct10", "le10", a), ("ct18", "le18", c), ("ctgt18", "gt18", b) }) {

                if (pct < 1e-9) continue;

                var swant = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["diameter"] = dia };

                WantByValue(cx.Ts.GetById(stpl), swant, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["height"] = height });

                // For example, 850 kg of rebar with a 25 % share gives 212.5 kg. That is the base
                // quantity, and the amount passed on is the same figure divided by 1000.
                double q = steel * pct / 100;

                // The kg/m³ figure comes only from the element's estSteel setting and is shown
                // only when positive.
                string spd = (steelW > 0 ? steelW.ToString("0.#", CoordText.Vn) + " kg/m³, " : "") + pct.ToString("0.#", CoordText.Vn) + "%";

                // The same warns list goes to every band. Ctx.Add copies it into each
                // accumulator's set, so repeats collapse.
                cx.Add(lv, code, stpl, swant, null, q, q / 1000, "kg", el, kind, spd, warns);

            }

        }

    }



    private static void BuildMasonry(Ctx cx, ElemEstEl el, ElemEstOptions o, SortedSet<string> noMix) {

        double vol = el.Num("volume");

        // Masonry without a usable volume yields no line at all.
        if (!double.IsFinite(vol) || vol <= 1e-9) return;

        string tBrick = TeStr(el, "estBrick");

        // Brick keys are template ids, so a per-element brick type is used directly as the
        // template when it is listed in Bricks.
        string tpl = Bricks.Any(b => b.Key == tBrick) ? tBrick : o.Brick;

        double thick = el.Num("sectionX");

        var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Wall thickness and height feed the brick template's axes. A NaN thickness is passed as
        // 0.
        WantByValue(cx.Ts.GetById(tpl), want, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["thick"] = double.IsFinite(thick) ? thick : 0, ["height"] = WorkHeight(el) });

        var warns = new List<string>();

        // The mortar is looked up by short code among mortar mixes only, and the comparison
        // ignores case.
        string code = MortarCode(o.Cement, o.Mortar);

        var mix = cx.Mixes.FirstOrDefault(m => m.Type == MixDesignType.Mortar && string.Equals(m.ShortCode, code, StringComparison.OrdinalIgnoreCase));

        if (mix == null) {

            // The fallback swaps cement in a fixed way: PCB30 goes to PCB40, and anything else
            // goes to PCB30.
            string alt = MortarCode(o.Cement == "PCB30" ? "PCB40" : "PCB30", o.Mortar);

            mix = cx.Mixes.FirstOrDefault(m => m.Type == MixDesignType.Mortar && string.Equals(m.ShortCode, alt, StringComparison.OrdinalIgnoreCase));

            // A successful fallback adds a warning to this line only. A total miss is reported
            // once in Build's noMix warning, and the masonry line is still added without a mix.
            if (mix != null) warns.Add($"Không có vữa {code}: theo {alt}");

            else noMix.Add($"vữa {code}");

        }



        string spec = (Bricks.FirstOrDefault(b => b.Key == tpl)?.Text ?? tpl) + (tBrick.Length > 0 && tpl == tBrick ? " (theo loại)" : "") + ", " + (Mortars.FirstOrDefault(m => m.Key == o.Mortar)?.Text ?? code);

        // Masonry lines are always recorded as kind 2 (wall), which matches the only case in which
        // Build calls this method.
        cx.Add(el.Level, "xay", tpl, want, mix, vol, vol, "m³", el, 2, spec, warns);

    }



    private static void BuildLean(Ctx cx, ElemEstEl el, ElemEstOptions o, SortedSet<string> noMix) {

        double secX = el.Num("sectionX"), secY = el.Num("sectionY"), secD = el.Num("sectionD");

        // The lean pad is 0.1 m larger than the footing on each side. A 1.2 × 1.5 footing gives
        // 1.4 × 1.7 = 2.38 m², and a round footing of D 1.0 gives π × 0.6² ≈ 1.131 m².
        double footprint = double.IsFinite(secD) && secD > 1e-6 ? Math.PI * Math.Pow(secD / 2 + 0.1, 2) : double.IsFinite(secX) && double.IsFinite(secY) && secX > 1e-6 && secY > 1e-6 ? (secX + 0.2) * (secY + 0.2) : 0;

        if (footprint <= 1e-9) return;

        // The layer is 0.1 m thick, so 2.38 m² gives 0.238 m³.
        double volume = footprint * 0.1;

        string ePour = TeStr(el, "estPour");

        string g = ePour is "tc" or "cc" or "bom" ? ePour : o.Pour;

        // Only "tc" has its own lean template. Both "cc" and "bom" use the crane template, and the
        // pump case is flagged below.
        string leanTpl = g == "tc" ? "BT_LOT_MONG_TC" : "BT_LOT_MONG_CC";

        var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The pad width for the width axis is the footing's diameter or its smaller side, plus
        // 0.2.
        double width = double.IsFinite(secD) && secD > 1e-6 ? secD + 0.2 : Math.Min(secX, secY) + 0.2;

        WantByValue(cx.Ts.GetById(leanTpl), want, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["width"] = width });

        var warns = new List<string>();

        if (g == "bom") warns.Add("Bê tông lót đổ bằng máy bơm: theo mẫu đổ bằng cần cẩu (TT12 không có bê tông lót bằng máy bơm)");

        string eSlump = o.Slump == "auto" || string.IsNullOrEmpty(o.Slump) ? SlumpOf(g) : o.Slump;

        // Lean concrete always asks for grade 100 with "4x6" aggregate, whatever the element grade
        // or the global aggregate option.
        var mix = ConcreteMix(cx.Mixes, o.Cement, eSlump, "4x6", "100", warns);

        if (mix == null) noMix.Add("M100 đá 4x6, độ sụt " + eSlump);

        // The text shows crane pour for a pump choice, which matches the template actually used.
        cx.Add(el.Level, "lot", leanTpl, want, mix, volume, volume, "m³", el, 0, $"Dày 100 mm, M100 đá 4x6, {PourText(g == "bom" ? "cc" : g)}", warns);

    }



    /// <summary>Nền sàn: lớp bê tông lót dày 100 mm theo diện tích đáy (cách đổ như bê tông lót móng) và lớp cách ly giấy dầu, đổi vật liệu ở tab Hao phí nếu dùng bạt.</summary>

    private static void BuildGround(Ctx cx, ElemEstEl el, ElemEstOptions o, string mode, SortedSet<string> noMix, List<string> warnings) {

        // "bare" reaches this point but adds nothing, so a bare slab gets only its BT_NEN concrete
        // and trimmed formwork.
        if (mode != "yes" && mode != "lean" && mode != "sheet") return;

        double down = el.Num("formworkDown");

        // Both layers need the underside area. Without it, the floor gets a global warning naming
        // its mark or type, and no ground lines.
        if (!double.IsFinite(down) || down <= 1e-9) {

            warnings.Add("Sàn trên nền " + (el.Mark.Length > 0 ? el.Mark : el.TypeName) + " không đo được diện tích đáy: chưa có lót.");

            return;

        }

        // "yes" adds both layers, "lean" adds only the lean concrete, and "sheet" adds only the
        // separation layer.
        if (mode == "yes" || mode == "lean") {

            // The lean layer is 0.1 m thick over the underside, so 50 m² gives 5 m³.
            double vol = down * 0.1;

            string ePour = TeStr(el, "estPour");

            string g = ePour is "tc" or "cc" or "bom" ? ePour : o.Pour;

            string leanTpl = g == "tc" ? "BT_LOT_MONG_TC" : "BT_LOT_MONG_CC";

            var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var lt = cx.Ts.GetById(leanTpl);

            // The width axis is set only when the lean template has more than one variant. The
            // fixed value 100 goes through ByValue like any other value.
            if (lt != null && lt.Variants.Count > 1) WantByValue(lt, want, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["width"] = 100 });

            var warns = new List<string>();

            if (g == "bom") warns.Add("Bê tông lót đổ bằng máy bơm: theo mẫu đổ bằng cần cẩu (TT12 không có bê tông lót bằng máy bơm)");

            string eSlump = o.Slump == "auto" || string.IsNullOrEmpty(o.Slump) ? SlumpOf(g) : o.Slump;

            var mix = ConcreteMix(cx.Mixes, o.Cement, eSlump, "4x6", "100", warns);

            if (mix == null) noMix.Add("M100 đá 4x6, độ sụt " + eSlump);

            cx.Add(el.Level, "lotn", leanTpl, want, mix, vol, vol, "m³", el, 4, $"Sàn trên nền, dày 100 mm, M100 đá 4x6, {PourText(g == "bom" ? "cc" : g)}", warns);

        }

        if (mode == "yes" || mode == "sheet") {

            // This advisory is attached to every separation line, and the accumulator's set keeps
            // one copy.
            var warns = new List<string> { "Vận dụng: đổi vật liệu giấy dầu sang bạt nilon ở tab Hao phí nếu dùng bạt" };

            // The separation layer uses a fixed template with no axis wishes. Its base and amount
            // are the underside area in m².
            cx.Add(el.Level, "cach", "AL_RAI_GIAYDAU", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null, down, down, "m²", el, 4, "Sàn trên nền, giấy dầu, bạt", warns);

        }

    }



    private static List<ElemEstLine> ToLines(Ctx cx, Dictionary<string, ElemEstLevel> levels, ElemEstOptions o) {

        // Norm items are cached by template, selector and mix code. Accumulators that differ only
        // in level, work or task therefore share one NormItem object, and a failing build is tried
        // once.
        var normCache = new Dictionary<string, NormItem?>(StringComparer.Ordinal);

        var lines = new List<(double Elev, int Ord, int Kind, ElemEstLine Line)>();

        foreach (var a in cx.Accs.Values) {

            NormItem? item = null;

            // When there is no mix the key ends with "|" and nothing after it, so lines without a
            // mix share one cache entry per template and selector.
            string key = a.Tpl + "|" + a.Sel + "|" + a.Mix?.ShortCode;

            if (!normCache.TryGetValue(key, out item)) {

                // A line with no template or no variant keeps a null item and is flagged by Build.
                if (a.T != null && a.V != null)

                    try {

                        // Without a mix the norm item is built with empty mix fields. With a mix,
                        // its code, name, grade digit, grade, cement, slump, aggregate and sand
                        // are trimmed and passed on.
                        item = a.Mix == null

                            ? cx.Ts.BuildNormItem(a.T, a.V, null, "", 0, "", "", "", "", "", "", null, "", 0)

                            : cx.Ts.BuildNormItem(a.T, a.V, a.Mix.ShortCode, a.Mix.Name, 0, NormTemplateService.DeriveGradeDigit(a.Mix),

                                (a.Mix.Grade ?? "").Trim(), (a.Mix.CementType ?? "").Trim(), (a.Mix.Slump ?? "").Trim(), (a.Mix.AggregateSize ?? "").Trim(), (a.Mix.SandKind ?? "").Trim(), null, "", 0);

                    } catch (Exception ex) { a.Warns.Add("Không dựng được công tác: " + ex.Message); item = null; }

                normCache[key] = item;

            }

            // An unknown level Id leaves lv null. The name then falls back to the raw Id, or to a
            // placeholder when the Id is blank, and the elevation sorts as 0.
            levels.TryGetValue(a.Lv, out var lv);

            string levelName = lv?.Name ?? (a.Lv.Length > 0 ? a.Lv : "Không có tầng");

            // cp lists the kind codes in ascending kind order, because Kinds is a sorted
            // dictionary. These codes become the "+"-joined third field of the source key.
            string[] cp = a.Kinds.Keys.Select(k => KindCode[k]).ToArray();

            // For example, a line covering two columns and one wall reads "Cột 2, Tường 1".
            string kinds = string.Join(", ", a.Kinds.Select(kv => KindText(kv.Key) + " " + kv.Value.ToString(CultureInfo.InvariantCulture)));

            // The unit prefers the built norm item, then the template, then the base unit recorded
            // by the first element added.
            string unit = item?.Unit ?? a.T?.Unit ?? a.BaseUnit;

            // Quantity is Amount divided by this unit factor, rounded to 4 decimals. AutoQty keeps
            // the same value, so Plain or ApplyManual can restore it.
            double qf = GalvoFen.Terrain.TerrainEstimate.UnitFactor(unit);

            // The key fields are: prefix, escaped level, work, kind codes, template, selector, mix
            // code and an optional escaped task. BaseKey cuts the key back to the first seven
            // fields, and ParseSource requires at least seven.
            string sourceKey = SourcePrefix + Esc(a.Lv) + "|" + a.Work + "|" + string.Join("+", cp) + "|" + a.Tpl + "|" + a.Sel + "|" + a.Mix?.ShortCode + (a.TaskId.Length > 0 ? "|" + Esc(a.TaskId) : "");

            var marks = a.Marks.Distinct(StringComparer.Ordinal).ToList();

            // At most ten distinct marks are listed. For example, 13 marks show ten names and then
            // a count of 3 more.
            string mk = string.Join(", ", marks.Take(10)) + (marks.Count > 10 ? " và " + (marks.Count - 10) + " cấu kiện khác" : "");

            string spec = string.Join("; ", a.Specs);

            string note = NotePrefix + " " + levelName + ", " + WorkText(a.Work).ToLowerInvariant() + " " + kinds.ToLowerInvariant() + " (" + mk + ")" + (spec.Length > 0 ? "; " + spec : "") + (a.Mix != null ? "; cấp phối " + a.Mix.ShortCode : "") + (a.TaskName.Length > 0 ? "; tiến độ " + a.TaskName : "");

            var line = new ElemEstLine {

                Key = sourceKey, LevelId = a.Lv, Level = levelName, Work = a.Work, KindCodes = cp, Kinds = kinds,

                What = WorkText(a.Work), Detail = spec, Base = a.Base, BaseUnit = a.BaseUnit, TemplateId = a.Tpl,

                Norm = item, Amount = a.Amount, Quantity = Math.Round(a.Amount / qf, 4), AutoQty = Math.Round(a.Amount / qf, 4), Unit = unit,

                Note = note, Warning = string.Join("; ", a.Warns), Count = a.Count,

                TaskId = Esc(a.TaskId), TaskName = a.TaskName

            };

            // Kinds is never empty, because Ctx.Add records a kind for every element it accepts.
            // That makes Min safe here.
            lines.Add((lv?.Elev ?? 0, Array.IndexOf(WorkOrder, a.Work), a.Kinds.Keys.Min(), line));

        }

        // Công tác nền sàn (lót, cách ly) lên trước, ba dòng cốt thép chung một nhóm, rồi theo loại cấu kiện và công tác

        static int hlc(int w) => w >= 7 ? -1 : w >= 3 && w <= 5 ? 3 : w;

        // Sorting is by level elevation, then level name, then group. hlc puts the floor-ground
        // works first, and the three steel works share group 3. After that come kind, work order,
        // code and task name.
        return lines.OrderBy(r => r.Elev).ThenBy(r => r.Line.Level, StringComparer.Ordinal)

            .ThenBy(r => hlc(r.Ord)).ThenBy(r => r.Kind).ThenBy(r => r.Ord).ThenBy(r => r.Line.Code, StringComparer.Ordinal)

            .ThenBy(r => r.Line.TaskName, StringComparer.Ordinal)

            .Select(r => r.Line).ToList();

    }

    /// <summary>
    /// Both separators are replaced in free-text fields, because ParseSource splits on "#" for
    /// sections and on "|" for fields.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("|", "/").Replace("#", "/");



    /// <summary>Tách chuỗi nguồn. Không nhận được thì không phải dòng lấy từ cấu kiện.</summary>

    public static Src? ParseSource(string? s) {

        // Only strings starting with the exact prefix are considered; everything else, including
        // null, is not an element line.
        if (string.IsNullOrEmpty(s) || !s.StartsWith(SourcePrefix, StringComparison.Ordinal)) return null;

        // The first "#" section is the line key. An optional second section holds the norm code
        // and an optional third holds the quantity that was written.
        var parts = s.Split('#');

        var f = parts[0].Split('|');

        // Fewer than seven key fields means the string is not a full line key and is rejected.
        if (f.Length < 7) return null;

        // The stored quantity is parsed with the invariant culture. If it is missing or
        // unreadable, Qty stays null and quantity edits cannot be detected.
        double? qty = parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double q) ? q : null;

        // Kind codes split on "+" with empty parts dropped. The task field is "" when the key has
        // only seven fields.
        return new Src(parts[0], f[1], f[2], f[3].Split('+', StringSplitOptions.RemoveEmptyEntries), f[4], parts.Length > 1 ? parts[1] : "", qty, f.Length > 7 ? f[7] : "");

    }



    /// <summary>
    /// Key is the whole key section, Code the norm code that was written, Qty the quantity that was
    /// written, and Task the task field. Lv and Task remain in their escaped form.
    /// </summary>
    public sealed record Src(string Key, string Lv, string Work, string[] Kinds, string Tpl, string Code, double? Qty, string Task = "");



    /// <summary>So dòng dựng được với các dòng dự toán lấy từ cấu kiện: ghép theo khoá, khoá gốc, rồi theo tầng và công tác. Dòng dự toán không ghép được thì thêm dòng xoá, dòng đã sửa tay thì không chọn sẵn.</summary>

    public static void Compare(List<ElemEstLine> lines, IEnumerable<EstimateItem> items, bool removeOn = true) {

        // Rows whose quantity source does not parse as an element key are ignored entirely, so
        // hand-made rows are never matched or removed.
        var parsed = new List<(EstimateItem it, Src s)>();

        foreach (var it in items) if (ParseSource(it.QuantitySource) is { } s) parsed.Add((it, s));

        // Reference equality keeps two rows with equal content distinct, so each existing row is
        // matched at most once.
        var used = new HashSet<EstimateItem>(ReferenceEqualityComparer.Instance);

        foreach (var l in lines) {

            // In the first pass an exact key match wins. Each line takes the first unused row with
            // its key, in the order of items.
            var best = parsed.FirstOrDefault(x => !used.Contains(x.it) && string.Equals(x.s.Key, l.Key, StringComparison.Ordinal));

            if (best.it != null) { Match(l, best.it, best.s); used.Add(best.it); }

        }

        foreach (var l in lines.Where(x => x.Existing == null)) {

            // In the second pass the task suffix is ignored, so a line whose task changed still
            // finds its old row.
            string bk = BaseKey(l.Key);

            var best = parsed.FirstOrDefault(x => !used.Contains(x.it) && string.Equals(BaseKey(x.s.Key), bk, StringComparison.Ordinal));

            if (best.it != null) { Match(l, best.it, best.s); used.Add(best.it); }

        }

        // Đổi mẫu hoặc đổi loại cấu kiện: ghép theo tầng và công tác, ưu tiên cùng mẫu, cùng tác vụ

        foreach (var l in lines.Where(x => x.Existing == null)) {

            // In the third pass matching is by level and work. The line's level Id is escaped here
            // because parsed levels are stored escaped.
            var near = parsed.Where(x => !used.Contains(x.it) && x.s.Lv == Esc(l.LevelId) && x.s.Work == l.Work).ToList();

            // Preference order: same template and task, then same template, then same task with an
            // overlapping kind, then any overlapping kind.
            var best = near.FirstOrDefault(x => x.s.Tpl == l.TemplateId && x.s.Task == l.TaskId);

            if (best.it == null) best = near.FirstOrDefault(x => x.s.Tpl == l.TemplateId);

            if (best.it == null) best = near.FirstOrDefault(x => x.s.Task == l.TaskId && x.s.Kinds.Intersect(l.KindCodes, StringComparer.Ordinal).Any());

            if (best.it == null) best = near.FirstOrDefault(x => x.s.Kinds.Intersect(l.KindCodes, StringComparer.Ordinal).Any());

            if (best.it != null) { Match(l, best.it, best.s); used.Add(best.it); }

        }

        // Lines still unmatched after all three passes become new rows.
        foreach (var l in lines.Where(x => x.Existing == null)) l.Action = "add";

        // Every parsed row left unused gets a removal line, which is appended after the generated
        // lines.
        foreach (var (it, s) in parsed.Where(x => !used.Contains(x.it))) {

            // A row counts as hand-edited when its norm code differs from the one recorded in its
            // source, or when its quantity differs from the recorded one by more than 5e-5.
            bool manual = (s.Code.Length > 0 && !string.Equals(it.NormCode, s.Code, StringComparison.OrdinalIgnoreCase))

                || (s.Qty is double oq && Math.Abs(it.Quantity - oq) > 5e-5);

            // A removal line is preselected only when removeOn is set and the row shows no hand
            // edits.
            lines.Add(new ElemEstLine {

                Key = s.Key, LevelId = s.Lv, Level = "", Work = s.Work,

                What = "Không còn trong mô hình", Existing = it, Action = "remove",

                Note = "Dòng dự toán lấy từ cấu kiện nhưng không còn cấu kiện nào cho công tác này: " + it.Name,

                Warning = manual ? "Dòng đã sửa tay ở dự toán: không chọn sẵn" : "",

                Include = removeOn && !manual

            });

        }

    }



    /// <summary>Khoá dòng bỏ qua đuôi tác vụ; khoá không có đuôi thì giữ nguyên.</summary>

    public static string BaseKey(string? key) {

        // For example, "elem|L1|bt|col|T|s|m|task" becomes "elem|L1|bt|col|T|s|m". A key with
        // seven or fewer fields, or a null key, is returned as is (null as "").
        var p = (key ?? "").Split('|');

        return p.Length <= 7 ? key ?? "" : string.Join("|", p.Take(7));

    }



    private static void Match(ElemEstLine l, EstimateItem it, Src s) {

        l.Existing = it;

        l.OldTask = s.Task;

        // Manual means the row's norm code was changed by hand since it was written. This is only
        // judged when the new line has a norm item and the source recorded a code.
        l.Manual = l.Norm != null && s.Code.Length > 0 && !string.Equals(it.NormCode, s.Code, StringComparison.OrdinalIgnoreCase);

        // QtyEdited means the row's quantity no longer equals the quantity recorded in its source,
        // within 5e-5.
        l.QtyEdited = s.Qty is double oq && Math.Abs(it.Quantity - oq) > 5e-5;

        // KeepQty converts the line's amount with the existing row's unit factor, so a manual norm
        // can keep its own unit. ApplyManual then decides between keeping and resetting.
        if (l.Manual) { l.KeepQty = Math.Round(l.Amount / GalvoFen.Terrain.TerrainEstimate.UnitFactor(it.Unit), 4); ApplyManual(l); }

        else Plain(l);

    }



    private static void Plain(ElemEstLine l) {

        var it = l.Existing!;

        // The line is reset to the computed quantity and the norm's unit before it is compared
        // with the row.
        l.Quantity = l.AutoQty; l.Unit = l.Norm?.Unit ?? l.Unit;

        // With no norm item the norm is taken as unchanged, so the action can only be qty, task or
        // same.
        bool sameNorm = l.Norm == null || (string.Equals(it.NormCode, l.Norm.Code, StringComparison.OrdinalIgnoreCase) && string.Equals(it.Name, l.Norm.Name, StringComparison.Ordinal));

        bool sameQty = Math.Abs(it.Quantity - l.Quantity) < 5e-5;

        bool srcSame = string.Equals(it.QuantitySource, l.Source, StringComparison.Ordinal);

        // Precedence: norm change, then quantity change, then task change, then a changed source
        // string (reported as qty). Only when none applies is the action "same".
        l.Action = !sameNorm ? "norm" : !sameQty ? "qty" : l.TaskChanged(it) ? "task" : !srcSame ? "qty" : "same";

        Finish(l, sameQty);

    }



    internal static void ApplyManual(ElemEstLine l) {

        var it = l.Existing!;

        // KeepManual is false on the first call from Match unless set elsewhere. In that case the
        // computed norm and quantity replace the row's, and the line is always selected.
        if (!l.KeepManual) {

            // Không giữ mã sửa tay: trả về mã và khối lượng tính ra

            l.Quantity = l.AutoQty; l.Unit = l.Norm?.Unit ?? l.Unit;

            l.Action = "norm"; l.Include = true;

            return;

        }

        // When the manual code is kept, the quantity converted to the row's own unit and the row's
        // unit are used.
        l.Quantity = l.KeepQty; l.Unit = it.Unit;

        bool sameQty = Math.Abs(it.Quantity - l.Quantity) < 5e-5, srcSame = string.Equals(it.QuantitySource, l.Source, StringComparison.Ordinal);

        // A kept manual row is "same" only if quantity, source string and task all still agree;
        // otherwise it is "keep".
        l.Action = sameQty && srcSame && !l.TaskChanged(it) ? "same" : "keep";

        Finish(l, sameQty);

    }



    private static void Finish(ElemEstLine l, bool sameQty) {

        // Unchanged lines are never preselected.
        if (l.Action == "same") { l.Include = false; return; }

        l.Include = true;

        // If the row's quantity was edited by hand and the new quantity differs, the line is
        // unselected. The user must opt in to overwrite.
        if (l.QtyEdited && !sameQty) {

            l.Include = false;

            string w = "Khối lượng ở dự toán đã sửa tay (" + l.Existing!.Quantity.ToString("0.####", CoordText.Vn) + "), tự động " + l.Quantity.ToString("0.####", CoordText.Vn) + ": chọn dòng để ghi đè";

            // The warning is appended only once, even when Finish runs again after ApplyManual is
            // called another time.
            if (!l.Warning.Contains(w, StringComparison.Ordinal)) l.Warning = l.Warning.Length > 0 ? l.Warning + "; " + w : w;

        }

    }



    /// <summary>Ghi dòng đã chọn vào dự toán, trả về (thêm mới, đổi, xoá) và dòng vừa chạm. blankRow tạo dòng trống đúng như nút thêm dòng, assign gán mã và tiêu đề như lúc chọn mã.</summary>

    public static (int Add, int Change, int Remove, EstimateItem? Touched) Apply(IEnumerable<ElemEstLine> sel, IList<EstimateItem> items, Func<EstimateItem> blankRow, Action<EstimateItem, NormItem> assign) {

        int add = 0, change = 0, remove = 0;

        EstimateItem? touched = null;

        foreach (var l in sel) {

            // A removal counts only if the row was still in the list. Removal lines do not set
            // touched.
            if (l.Action == "remove") { if (l.Existing is { } r && items.Remove(r)) remove++; continue; }

            // Lines without a norm item are skipped, whatever their action.
            if (l.Norm == null) continue;

            var it = l.Existing;

            // A line whose matched row has since been deleted from items is treated as new.
            bool created = it == null || !items.Contains(it);

            if (created) {

                // New rows are created through blankRow and then assign, so they start exactly
                // like a row added and coded by hand.
                it = blankRow();

                assign(it, l.Norm);

                add++;

            } else if (l.Action == "norm") {

                // assign is called again only for a norm change. Quantity-only and task-only
                // changes keep the row's code and title.
                assign(it!, l.Norm);

                change++;

            } else

                change++;

            // A new row takes the line's task if it has one, and otherwise keeps whatever link
            // blankRow gave it. For existing rows, WantLink decides.
            string? tgt = created ? (l.TaskId.Length > 0 ? l.TaskId : it!.LinkedTaskId) : l.WantLink(it!);

            // The link is written only when the trimmed values differ. A blank target clears it to
            // null.
            if (!string.Equals((tgt ?? "").Trim(), (it!.LinkedTaskId ?? "").Trim(), StringComparison.Ordinal)) it.LinkedTaskId = string.IsNullOrWhiteSpace(tgt) ? null : tgt;

            it.Quantity = l.Quantity;

            it.QuantitySource = l.Source;

            // Notes are overwritten only on new rows, blank notes, or notes that this generator
            // wrote earlier. A note typed by the user survives.
            if (created || string.IsNullOrWhiteSpace(it.Notes) || it.Notes.StartsWith(NotePrefix, StringComparison.Ordinal)) it.Notes = l.Note;

            // touched ends as the last row added or changed, and stays null if the selection held
            // only removals or skipped lines.
            touched = it;

        }

        return (add, change, remove, touched);

    }



    public static ElemEstData? Parse(string? json) {

        // Null or empty input gives null, which is distinct from the failure object returned on a
        // parse error.
        if (string.IsNullOrEmpty(json)) return null;

        // A deserialisation exception does not propagate. It becomes an ElemEstData with Ok false
        // and the message in Reason.
        try { return JsonSerializer.Deserialize<ElemEstData>(json!, JsonOpts); }

        catch (Exception ex) { return new ElemEstData { Ok = false, Reason = "Đọc số liệu cấu kiện lỗi: " + ex.Message }; }

    }

    /// <summary>
    /// Property names match regardless of case, and numbers sent as JSON strings are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };

    /// <summary>Kéo số liệu cấu kiện từ 3D View qua một biến kết quả tạm trên trang.</summary>
    public static async Task<ElemEstData?> DataAsync(int maxTicks = 480) {
        // The tick count makes the global's name unique per call, so overlapping requests do not
        // read each other's result.
        string key = "__beltarixElemEst" + Environment.TickCount64.ToString(CultureInfo.InvariantCulture);
        // The script starts estimateData and writes its result, or a failure object with the error
        // message, into the named window global. It returns true only if
        // window.bim4d.element.estimateData exists.
        string r0 = await Anim4D.SiteBridge.EvalAsync(
            "(function(){var E=window.bim4d&&window.bim4d.element;if(!E||!E.estimateData)return null;window." + key +
            "=null;Promise.resolve(E.estimateData()).then(function(r){window." + key + "=r||{ok:false};},function(e){window." + key + "={ok:false,reason:String(e&&e.message||e)};});return true;})()");
        // Without the page API no polling happens, and the caller gets null.
        if (r0 != "true") return null;

        // Polling waits 125 ms per round. The default 480 rounds gives roughly a minute before the
        // timeout result.
        for (int i = 0; i < maxTicks; i++) {
            await Task.Delay(125);
            // The script deletes the global once it holds a result, so the page does not keep it
            // after it has been read.
            string r = await Anim4D.SiteBridge.EvalAsync("(function(){var r=window." + key + ";if(r){delete window." + key + ";}return r;})()");
            if (r != null) return Parse(r);
        }
        // A timeout is reported as a failed data object, not as null, so the caller can show the
        // reason.
        return new ElemEstData { Ok = false, Reason = "3D View tính cấu kiện quá lâu, thử lại sau." };
    }

    // ---- tuỳ chọn dựng ----

    public static readonly ElemEstChoice[] Pours = [

        new("tc", "Thủ công (vữa trộn bằng máy)"), new("cc", "Cần cẩu (vữa thương phẩm)"),

        new("bom", "Máy bơm (vữa thương phẩm)")];

    public static readonly ElemEstChoice[] Cements = [new("PCB30", "PCB30"), new("PCB40", "PCB40")];

    public static readonly ElemEstChoice[] Aggs = [new("0.5x1", "Đá 0,5x1"), new("1x2", "Đá 1x2"), new("2x4", "Đá 2x4")];

    /// <summary>
    /// Slump keys other than "auto" are compared through Norm with the mix catalogue's slump text,
    /// so they must match it after normalisation.
    /// </summary>
    public static readonly ElemEstChoice[] Slumps = [

        new("auto", "Theo cách đổ"), new("2-4", "2-4 cm"), new("6-8", "6-8 cm"),

        new("10-12", "10-12 cm"), new("14-17", "14-17 cm")];

    public static readonly ElemEstChoice[] Grades =

        [new("150", "M150"), new("200", "M200"), new("250", "M250"), new("300", "M300"),

            new("350", "M350"), new("400", "M400"), new("450", "M450"), new("500", "M500")];

    /// <summary>Hệ ván khuôn và nhóm mã AF tương ứng.</summary>

    public static readonly ElemEstChoice[] Forms = [

        new("go", "Gỗ (AF.81)"), new("vcn", "Ván ép công nghiệp, khung nhôm (AF.83)"),

        new("thep", "Ván khuôn thép (AF.86)"), new("phim_nhom", "Ván ép phủ phim, khung nhôm (AF.89)"),

        new("phim_thep", "Ván ép phủ phim, khung thép hộp (AF.89)"), new("nhua_nhom", "Ván khuôn nhựa, khung nhôm (AF.89)"),

        new("nhua_thep", "Ván khuôn nhựa, khung thép hộp (AF.89)")];

    /// <summary>
    /// Each key is also the work template id that BuildMasonry resolves.
    /// </summary>
    public static readonly ElemEstChoice[] Bricks = [

        new("XAY_GACHONG_8x8x19", "Gạch ống 8x8x19"), new("XAY_GACHONG_9x9x19", "Gạch ống 9x9x19"), new("XAY_GACHONG_10x10x20", "Gạch ống 10x10x20"),

        new("XAY_GACH_DSN4_TUONG", "Gạch đất sét nung 4x8x19"), new("XAY_GACH_DSN45_TUONG", "Gạch đất sét nung 4,5x9x19"), new("XAY_GACH_DSN5_TUONG", "Gạch đất sét nung 5x10x20"),

        new("XAY_GACH_DSN65_TUONG", "Gạch đất sét nung 6,5x10,5x22"),

        new("XAY_GACHRONG6_85x13x20", "Gạch rỗng 6 lỗ 8,5x13x20"), new("XAY_GACHRONG6_10x135x22", "Gạch rỗng 6 lỗ 10x13,5x22"), new("XAY_GACHRONG6_10x15x22", "Gạch rỗng 6 lỗ 10x15x22"),

        new("XAY_GACHBT_816", "Gạch bê tông 10x19x39"), new("XAY_GACHBT_815", "Gạch bê tông 15x19x39"), new("XAY_GACHBT_814", "Gạch bê tông 19x19x39"),

        new("XAY_GACHBT_813", "Gạch bê tông 10x20x40"), new("XAY_GACHBT_812", "Gạch bê tông 15x20x40"), new("XAY_GACHBT_811", "Gạch bê tông 20x20x40")];

    /// <summary>Vữa xây, khoá là "mác|loại cát"; mã cấp phối tương ứng lấy theo MortarCode.</summary>

    public static readonly ElemEstChoice[] Mortars = [

        new("50|min", "Vữa XM M50, cát mịn ML 1,5-2,0"), new("75|min", "Vữa XM M75, cát mịn ML 1,5-2,0"),

        new("100|min", "Vữa XM M100, cát mịn ML 1,5-2,0"), new("50|vang", "Vữa XM M50, cát vàng ML > 2"),

        new("75|vang", "Vữa XM M75, cát vàng ML > 2"), new("100|vang", "Vữa XM M100, cát vàng ML > 2")];

    /// <summary>
    /// Build checks only for the key "t100". Any other value, "none" included, adds no lean
    /// concrete.
    /// </summary>
    public static readonly ElemEstChoice[] Leans =

        [new("none", "Không"), new("t100", "Dày 100 mm, rộng hơn đáy 100 mm, M100 đá 4x6")];

    /// <summary>Dấu so sánh, số và đơn vị trong nhãn lựa chọn của trục.</summary>
    private static readonly Regex LabelNum = new(@"(>|≤|<=|<)?\s*(\d+(?:[.,]\d+)?)\s*(cm|m²|m2|m)(?![a-zA-Z])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Acc is the running sum for one estimate line. Template, variant, mix and task are fixed by
    /// the first element added, and quantities, counts, marks, specs and warnings grow with each
    /// element.
    /// </summary>
    private sealed class Acc {

        public NormTemplate? T;

        public NormTemplateVariant? V;

        public MixDesign? Mix;

        public string Lv = "", Work = "", Tpl = "", Sel = "", BaseUnit = "";

        public double Base, Amount;

        public int Count;

        /// <summary>
        /// Maps kind number to element count. Its sorted order fixes the order of kind codes in the
        /// line key.
        /// </summary>
        public readonly SortedDictionary<int, int> Kinds = new();

        /// <summary>
        /// Marks may repeat here; ToLines de-duplicates them.
        /// </summary>
        public readonly List<string> Marks = new();

        /// <summary>
        /// Sorted sets keep specs and warnings unique and in a stable order, so a line's text does
        /// not depend on element order.
        /// </summary>
        public readonly SortedSet<string> Specs = new(StringComparer.Ordinal), Warns = new(StringComparer.Ordinal);

        /// <summary>Tác vụ tiến độ gắn với dòng.</summary>

        public string TaskId = "", TaskName = "";

    }



    /// <summary>
    /// Ctx holds the state for one Build call: the template service, the mix list, the task lookup,
    /// the caches, the accumulators keyed by grouping key, and the missing template ids.
    /// </summary>
    private sealed class Ctx {

        public NormTemplateService Ts = null!;

        /// <summary>
        /// TaskOf receives the element Id and the work code. It may return null, and any exception
        /// it throws is treated as no task.
        /// </summary>
        public Func<string, string, ElemEstTask?>? TaskOf;

        public IReadOnlyList<MixDesign> Mixes = Array.Empty<MixDesign>();

        /// <summary>
        /// One Acc per distinct level, work, template, selector, mix and task key, which is the
        /// grouping that makes one estimate line.
        /// </summary>
        public readonly Dictionary<string, Acc> Accs = new(StringComparer.Ordinal);

        /// <summary>Mẫu và biến thể cho một dòng: chọn một lần rồi dùng lại, mẫu thiếu thì báo một lần cho cả lần dựng.</summary>

        public readonly Dictionary<string, (NormTemplate? T, NormTemplateVariant? V, List<string> Warns)> Picks = new(StringComparer.Ordinal);

        /// <summary>
        /// Collected across the whole build and reported once in Build's warnings.
        /// </summary>
        public readonly SortedSet<string> Missing = new(StringComparer.Ordinal);

        /// <summary>Lấy mẫu và chọn biến thể theo các trục mong muốn, kèm ghi chú khi thiếu mẫu hoặc không có biến thể phù hợp.</summary>

        public (NormTemplate? T, NormTemplateVariant? V, List<string> Warns) Resolve(string tplId, Dictionary<string, string> want) {

            // The cache key is the template id plus the sorted wish signature, so identical wishes
            // resolve once per build.
            string key = tplId + "|" + SelSig(want);

            // A cached result returns the same warnings list object each time. Callers only read
            // it, copying it into an accumulator's set.
            if (Picks.TryGetValue(key, out var got)) return got;

            var warns = new List<string>();

            NormTemplate? t = Ts.GetById(tplId);

            NormTemplateVariant? v = null;

            // A missing template gives a null template and variant, and its id is recorded for the
            // summary warning.
            if (t == null) { warns.Add("Không có mẫu " + tplId + " trong thư viện mẫu công tác."); Missing.Add(tplId); }

            else {

                v = ElementEstimate.Pick(t, want, warns);

                if (v == null) warns.Add("Mẫu " + t.Name + " không có biến thể phù hợp.");

            }

            var r = (t, v, warns);

            Picks[key] = r;

            return r;

        }

        public void Add(string lv, string work, string tplId, Dictionary<string, string> want, MixDesign? mix, double baseQty, double amount,

            string baseUnit, ElemEstEl el, int kind, string spec, IEnumerable<string>? warns = null) {

            // The negated comparisons also reject NaN, so a non-finite base or amount adds
            // nothing.
            if (!(baseQty > 1e-9) || !(amount > 1e-12)) return;

            var (t, v, rw) = Resolve(tplId, want);

            // Without a variant, the selector becomes "?" plus the wish signature. That keeps
            // lines with different unmet wishes apart and marks them as unresolved.
            string sel = v != null ? SelSig(v.Selector) : "?" + SelSig(want);

            ElemEstTask? task = null;

            try { task = TaskOf?.Invoke(el.Id, work); } catch { task = null; }

            // Including the task Id splits one work into a line per task. An element with no task
            // uses an empty last field.
            string key = lv + "|" + work + "|" + tplId + "|" + sel + "|" + mix?.ShortCode + "|" + task?.Id;

            if (!Accs.TryGetValue(key, out var a)) {

                a = new Acc { Lv = lv, Work = work, Tpl = tplId, Sel = sel, T = t, V = v, Mix = mix, BaseUnit = baseUnit, TaskId = task?.Id ?? "", TaskName = task?.Name ?? "" };

                Accs[key] = a;

            }

            a.Base += baseQty; a.Amount += amount; a.Count++;

            // For example, adding a third column to a line raises Kinds[1] from 2 to 3.
            a.Kinds[kind] = a.Kinds.TryGetValue(kind, out int n) ? n + 1 : 1;

            // The mark falls back to the type name and then to the element Id, so every element
            // contributes a label.
            a.Marks.Add(el.Mark.Length > 0 ? el.Mark : el.TypeName.Length > 0 ? el.TypeName : el.Id);

            if (spec.Length > 0) a.Specs.Add(spec);

            // Resolve warnings and the caller's warnings both go into the line's sorted warning
            // set.
            foreach (var x in rw) a.Warns.Add(x);

            if (warns != null) foreach (var x in warns) a.Warns.Add(x);

        }

    }

}
