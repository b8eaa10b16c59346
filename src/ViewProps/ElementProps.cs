/*
 * Builds the Properties panel rows for building elements in the model and writes edits back to the
 * element document. Rows reads the edit JSON and takes one of two paths. For an element about to
 * be placed it hands off to PlaceRows. For selected elements it loads them from ElementService and
 * picks one constraint layout: wall-hosted, line, stretched between two levels, or level-based. It
 * then adds library parameter rows and a note row, and merges everything with the groups sent from
 * the web side. Edits on selected rows go through Commit, which sends attach, face and follow keys
 * to ElementEdit and every other key to Apply. Apply edits a clone of the document, commits once
 * and pushes one undo step. Placement rows commit through PlaceCommit, which reads PlaceSel
 * (filled by RememberPlace) to skip combo values that did not change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalvoFen.ViewProps;

/// <summary>
/// Thuộc tính cấu kiện theo kiểu Revit. Dòng "Ràng buộc" dựng theo tem .evnovik: cấu kiện đường thẳng, cấu kiện
/// xuyên tường, cấu kiện kéo giữa hai tầng và cấu kiện đặt theo tầng. Dòng ghi vào ElementService, undo qua
/// Bim3dUndoService; sửa nhiều cấu kiện ghép thành một bước undo "(N cấu kiện)".
/// </summary>
public static class ElementProps
{
    /// <summary>
    /// Group names for the panel. GId is also the group in which Merge drops the web "Name" row,
    /// and GMat receives the structural material parameter.
    /// </summary>
    private const string GId = "Identity", GCons = "Ràng buộc", GMat = "Vật liệu", GPlace = "Đang đặt";
    /// <summary>Tham số vật liệu kết cấu: hiện ở nhóm Vật liệu.</summary>
    private const string MaterialKey = "structMaterial";
    /// <summary>
    /// Tag passed with every undo command that Apply pushes.
    /// </summary>
    private const string UndoTag = "element:props";
    /// <summary>
    /// Row keys with special handling. Commit routes FollowKey, AttKey and FaceKey to ElementEdit
    /// instead of Apply. SlopeA and SlopeB are the sloped-slab end heights, which Apply writes into
    /// e.Slope.
    /// </summary>
    private const string FollowKey = "follow", SlopeA = "slopeZA", SlopeB = "slopeZB", AttKey = "attTop", FaceKey = "attFace";

    // ---- JSON ----
    private static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>Có cấu kiện nào được chọn hoặc đang đặt (edit.src) không.</summary>
    public static bool Is(JsonElement ed) { var s = S(ed, "src"); return s == "element" || s == "elemPlace"; }
    /// <summary>Đang đặt cấu kiện mới (edit.src == "elemPlace").</summary>
    private static bool IsPlace(JsonElement ed) => S(ed, "src") == "elemPlace";
    /// <summary>
    /// Collects the selected ids in order, dropping empty strings and duplicates. The single "id"
    /// field is used only when the "ids" array yields nothing. Example: ids ["a","a","b"] with id
    /// "c" gives ["a","b"]; an empty array with id "c" gives ["c"].
    /// </summary>
    private static List<string> Ids(JsonElement ed)
    {
        var o = new List<string>();
        // Contains is linear, so de-duplication is quadratic, which is fine for selection sizes.
        if (ed.TryGetProperty("ids", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(x.GetString()) && !o.Contains(x.GetString()!)) o.Add(x.GetString()!);
        var id = S(ed, "id");
        // With neither field present the list stays empty, and Rows then finds no elements and
        // returns (null, "").
        if (o.Count == 0 && id.Length > 0) o.Add(id);
        return o;
    }
    /// <summary>Số hiển thị theo tối đa dec chữ số sau dấu phẩy, bỏ số 0 thừa (định dạng vi-VN).</summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Formats with up to dec decimals using the vi-VN culture, whose decimal separator is a comma.
    /// Example: F(3.5, 3) uses format "0.###" and gives "3,5". F(2.0, 3) gives "2", and dec 0
    /// rounds to a whole number.
    /// </summary>
    private static string F(double v, int dec)
    {
        // NaN and infinities are shown as 0 rather than as culture symbols.
        double a = double.IsFinite(v) ? v : 0;
        return a.ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);
    }
    /// <summary>
    /// Returns the shared value when every element maps to an equal value by Equals, otherwise
    /// null, which the row builders show as "Nhiều giá trị". Because null means "mixed", T is
    /// limited to reference types. els must be non-empty: els[0] is read without a check, and Rows
    /// only calls this after making sure els.Count &gt; 0.
    /// </summary>
    private static T? Same<T>(IReadOnlyList<Evnovik.BimElement> els, Func<Evnovik.BimElement, T> f) where T : class
    { var v = f(els[0]); for (int i = 1; i < els.Count; i++) if (!Equals(f(els[i]), v)) return null; return v; }
    /// <summary>
    /// Numeric version of Same with a 1e-9 tolerance. Callers pass values already scaled to mm, so
    /// 0.1 m and 0.1000000000001 m both map to 100 and count as equal.
    /// </summary>
    private static double? SameNum(IReadOnlyList<Evnovik.BimElement> els, Func<Evnovik.BimElement, double> f)
    { double v = f(els[0]); for (int i = 1; i < els.Count; i++) if (Math.Abs(f(els[i]) - v) > 1e-9) return null; return v; }
    /// <summary>Dòng số; v null -> để trống và ghi "Nhiều giá trị".</summary>
    private static ViewPropRow Num(string g, string k, string n, double? v, int dec, string tip)
        => new() { Group = g, Key = k, Name = n, Kind = "num", Tip = tip, Hint = v == null ? "Nhiều giá trị" : "", Text = v == null ? "" : F(v.Value, dec) };
    /// <summary>
    /// Text row whose empty value is allowed. A null v shows an empty box with the mixed-values
    /// hint, so clearing a note stays possible.
    /// </summary>
    private static ViewPropRow Str(string g, string k, string n, string? v, string tip)
        => new() { Group = g, Key = k, Name = n, Kind = "str", Tip = tip, Hint = v == null ? "Nhiều giá trị" : "", AllowEmpty = true, Text = v ?? "" };

    /// <summary>
    /// Dòng Thuộc tính cho cấu kiện đang chọn; (null, "") khi không phải cấu kiện. Dòng dựng ở C# ghép với
    /// nhóm dòng web gửi lên (data).
    /// </summary>
    public static (List<ViewPropRow>?, string) Rows(JsonElement edit, JsonElement data)
    {
        // edit.src must be "element" or "elemPlace"; anything else yields no rows and an empty
        // tag.
        if (!Is(edit)) return (null, "");
        // Placement has its own row set and commit path, so none of the selection logic below runs
        // for it.
        if (IsPlace(edit)) return PlaceRows(edit, data); // đang đặt cấu kiện mới: bộ dòng riêng
        var ids = Ids(edit);
        // Elements are read from the current document snapshot. Ids that no longer resolve are
        // dropped at the next line rather than failing.
        var ds = Evnovik.ElementService.Instance.Doc;
        var els = ids.Select(ds.Get).Where(e => e != null).Select(e => e!).ToList();
        // All ids stale: no rows, exactly as if nothing were selected.
        if (els.Count == 0) return (null, "");
        // Used only to build the returned tag at the end.
        string kind = S(edit, "kind");
        // Each entry carries a Placed flag. True means Merge puts the row after the web rows of
        // its group rather than before them; here only the note row uses it.
        var mine = new List<(ViewPropRow Row, bool Placed)>();
        // Level options sorted by elevation, labelled with name and elevation in metres, e.g.
        // "Tầng 2  (3,2 m)" for elevation 3.2.
        var lvOpts = Building.BuildingService.Instance.Doc.Levels.OrderBy(l => l.Elev).Select(l => new ViewPropOpt { Value = l.Id, Label = l.Name + "  (" + F(l.Elev, 3) + " m)" }).ToList();
        // Level combo for stretched elements. Selected is cleared when the values differ (v null)
        // or point at a level that no longer exists, so the combo shows blank instead of a wrong
        // level.
        ViewPropRow LvRow(string k, string n, string? v)
        {
            var r = ViewPropRow.Combo(GCons, k, n, lvOpts, v ?? "", "Cao độ cấu kiện theo tầng: sửa cao độ tầng ở cửa sổ Công trình thì cấu kiện dài theo");
            if (v == null || !lvOpts.Any(o => o.Value == v)) r.Selected = null;
            return r;
        }
        // The layout decision is made for the whole selection. If any element fails a test, the
        // next branch is tried, so a mixed selection can fall through to the level-based layout.
        bool lineAll = els.All(e => e.IsLine);
        // Stretch layout applies when not all elements are lines and at least one non-line element
        // has a template with Stretch true or no template at all (missing templates count as
        // stretchable).
        bool stretchMix = !lineAll && els.Any(e => !e.IsLine && (Evnovik.EvnovikTemplates.Get(e.Tpl)?.Stretch ?? true));
        // Checked first, so a selection of only hosted elements always gets the hosted rows,
        // whatever the other flags say.
        bool hostedAll = els.All(e => e.IsHosted);
        // Hosted values are stored in metres and shown in mm with one decimal, e.g. HostT 1.25
        // gives 1250.
        if (hostedAll)
        {
            // Cấu kiện xuyên tường: vị trí trên tường chủ, cao độ đáy lỗ, lật hướng, lật tay.
            var tH = els.All(e => e.Tpl == els[0].Tpl) ? Evnovik.EvnovikTemplates.Get(els[0].Tpl) : null;
            // Noun used in the tooltips. It falls back to a default word when the selection mixes
            // templates, since tH is then null.
            string w = tH?.Word ?? "cửa";
            // HostT is the distance along the host wall in metres. Apply's "hostOffset" case
            // checks it against the host's PathLength and clamps it.
            mine.Add((Num(GCons, "hostOffset", LineName(tH, "hostOffset", "Cách đầu A tường") + " (mm)", SameNum(els, e => e.HostT * 1000), 1, "Từ đầu A của tường chủ tới tim " + w + ", đo theo tim tường"), false));
            // For hosted elements the sill height reuses BaseOff. Apply's "sill" case writes the
            // same field.
            mine.Add((Num(GCons, "sill", LineName(tH, "sill", "Cao độ đáy lỗ") + " (mm)", SameNum(els, e => e.BaseOff * 1000), 1, "Từ chân tường chủ lên đáy lỗ của " + w), false));
            // A flag row shows checked only when every element has the flag; a mixed selection
            // shows unchecked.
            mine.Add((ViewPropRow.Bool(GCons, "facing", LineName(tH, "facing", "Lật hướng"), els.All(Evnovik.ElementEdit.HostedFacing),
                "Có: " + w + " mở sang phía kia của tường so với thư viện, bản lề giữ đầu (như mũi tên vuông góc tường)"), false));
            mine.Add((ViewPropRow.Bool(GCons, "hand", LineName(tH, "hand", "Lật tay"), els.All(Evnovik.ElementEdit.HostedHand),
                "Có: bản lề " + w + " sang đầu kia so với thư viện, phía mở giữ nguyên (như mũi tên dọc tường)"), false));
        }
        else if (lineAll)
        {
            // Cấu kiện đường thẳng: tầng tham chiếu, dời, tầng đỉnh, gắn mái, nghiêng, dời hai đầu, canh ngang/đứng; nhãn lấy từ tem.
            var tL = els.All(e => e.Tpl == els[0].Tpl) ? Evnovik.EvnovikTemplates.Get(els[0].Tpl) : null;
            // Line layout: labels come from the template through LineName when all elements share
            // one template, otherwise from the fixed defaults.
            string w = tL?.Word ?? "cấu kiện";
            // Uses ViewPropRowLv rather than the local LvRow, so the tip can be built per
            // template. Both clear Selected on mixed or unknown levels.
            mine.Add((ViewPropRowLv(lvOpts, "baseLevel", LineName(tL, "baseLevel", "Tầng tham chiếu"), Same(els, e => e.Base),
                "Cao độ tham chiếu của " + w + " là cao độ tầng này cộng " + LineName(tL, "baseOffset", "Dời đứng") + "; " + LineName(tL, "zJust", "Canh đứng") + " chọn mặt nằm ở cao độ đó"), false));
            // BaseOff is in metres in the element and shown in mm. Apply divides by 1000 and
            // rounds to 9 digits when writing back.
            mine.Add((Num(GCons, "baseOffset", LineName(tL, "baseOffset", "Dời đứng") + " (mm)", SameNum(els, e => e.BaseOff * 1000), 1, "Dời so với cao độ " + LineName(tL, "baseLevel", "Tầng tham chiếu") + ", dương là lên trên"), false));
            // The top-level rows exist only when every element shares a template that names a
            // height parameter; otherwise the line has no top level to link.
            if (tL != null && tL.HeightParam.Length > 0) // tem có tham số chiều cao: đỉnh nối được tới tầng đỉnh
            {
                // The first option has an empty value and the template's TopNone label. Choosing
                // it unlinks the top, and Apply then resets TopOff to 0.
                var topOpts = new List<ViewPropOpt> { new() { Value = "", Label = tL.TopNone } };
                topOpts.AddRange(lvOpts);
                string topName = LineName(tL, "topLevel", "Tầng đỉnh");
                string? topV = Same(els, e => e.Top);
                var topRow = ViewPropRow.Combo(GCons, "topLevel", topName, topOpts, topV ?? "",
                    "Đỉnh " + w + " ở cao độ tầng này (cộng " + LineName(tL, "topOffset", "Dời đỉnh") + "), chiều cao theo 2 tầng; " + tL.TopNone + ": chiều cao theo thông số của thư viện");
                // Mixed top levels across the selection show a blank combo rather than the first
                // element's value.
                if (topV == null) topRow.Selected = null;
                mine.Add((topRow, false));
                var topOff = Num(GCons, "topOffset", LineName(tL, "topOffset", "Dời đỉnh") + " (mm)", SameNum(els, e => e.TopOff * 1000), 1, "Dời so với cao độ " + topName + ", dương là lên trên");
                // The offset row stays editable if at least one element is linked. Apply still
                // rejects the value for any line element without a top.
                if (els.All(e => e.Top.Length == 0)) topOff.Disabled = true;
                mine.Add((topOff, false));
                // Gắn mái (Attach Top/Detach Top của Revit).
                if (els.All(Evnovik.ElementEdit.CanAttachTop))
                {
                    // Shown only when ElementEdit.CanAttachTop accepts every element. Checked only
                    // when all are attached; Commit turns a check into the roof-pick mode and an
                    // uncheck into a detach from every roof.
                    mine.Add((ViewPropRow.Bool(GCons, AttKey, "Đỉnh gắn mái", els.All(e => e.IsAttached),
                        "Có: phần " + w + " dưới mái lên tới mặt gắn của mái (cao quá thì cắt bớt), phần ra ngoài mái giữ " + topName
                        + "; sửa, dời, xoá mái thì " + w + " theo. Đánh dấu rồi bấm mái để gắn; bỏ đánh dấu để tháo đỉnh khỏi mọi mái (như Attach Top, Detach Top của Revit)"), false));
                    // Mặt gắn: chỉ hiện khi có cấu kiện đã gắn.
                    if (els.Any(e => e.IsAttached))
                    {
                        // Any AttFace other than "core" reads as "under", so an empty stored face
                        // counts as the default underside.
                        string? fv = Same(els, e => e.AttFace == "core" ? "core" : "under");
                        var faceRow = ViewPropRow.Combo(GCons, FaceKey, "Mặt gắn", FaceOpts, fv ?? "",
                            "Mặt của mái mà đỉnh " + w + " chạm tới: mặt dưới cùng (gồm lớp trát, trần dưới lõi mái) hoặc mặt dưới lõi kết cấu (" + w + " xuyên qua lớp dưới lõi, lớp đó dừng ở mặt " + w + ")");
                        // Cleared when faces differ or some selected elements are not attached,
                        // since a single face would then misdescribe part of the selection.
                        if (fv == null || els.Any(e => !e.IsAttached)) faceRow.Selected = null;
                        mine.Add((faceRow, false));
                    }
                }
            }
            // Nghiêng: cao độ đầu A/B khác nhau thì cấu kiện nghiêng (tem "slope").
            if (tL != null && tL.Slope)
            {
                // ZA and ZB are end heights relative to the reference level in metres. Apply
                // accepts them only for line elements whose template has Slope set.
                mine.Add((Num(GCons, "startLevelOffset", LineName(tL, "startLevelOffset", "Cao độ đầu A") + " (mm)", SameNum(els, e => e.ZA * 1000), 1, "Đầu A cao hơn (dương) hoặc thấp hơn (âm) cao độ tham chiếu; khác Cao độ đầu B thì " + w + " nghiêng"), false));
                mine.Add((Num(GCons, "endLevelOffset", LineName(tL, "endLevelOffset", "Cao độ đầu B") + " (mm)", SameNum(els, e => e.ZB * 1000), 1, "Đầu B cao hơn (dương) hoặc thấp hơn (âm) cao độ tham chiếu; khác Cao độ đầu A thì " + w + " nghiêng"), false));
            }
            // Positive offsets pull the ends inward. Apply rejects a value that leaves less than
            // 50 mm of length.
            mine.Add((Num(GCons, "startOffset", "Dời đầu A (mm)", SameNum(els, e => e.StartOff * 1000), 1, "Đầu A lùi vào (dương) hoặc vươn ra (âm) theo phương " + w), false));
            mine.Add((Num(GCons, "endOffset", "Dời đầu B (mm)", SameNum(els, e => e.EndOff * 1000), 1, "Đầu B lùi vào (dương) hoặc vươn ra (âm) theo phương " + w), false));
            // Tem chia lớp: canh ngang theo các mặt lớp như Location Line của Revit.
            bool wallLayers = tL?.WallLayers ?? false;
            // Horizontal justification. Layered-wall templates get the six wall options, others
            // the three simple ones. YJustShown mirrors the stored value for flipped layered walls
            // so the panel shows the visible side.
            mine.Add((JustRow("yJust", LineName(tL, "yJust", "Canh ngang"),
                LineOpts(tL, "yJust", wallLayers ? YJustWall : YJustOpts), Same(els, YJustShown),
                wallLayers ? "Mặt của " + w + " nằm trên đường vẽ (như Location Line của Revit): tim tổng bề dày, tim lõi, mặt hoàn thiện hay mặt lõi phía ngoài, phía trong. Mặt ngoài ở bên trái khi đi từ đầu A tới đầu B (tường lật: bên phải)"
                    : "Đường đặt (2 điểm bấm) nằm ở tim, mép trái hay mép phải " + w + " (nhìn từ đầu A)"), false));
            // Đỉnh nối tầng đỉnh thì cấu kiện đã cao đúng 2 tầng: khoá canh đứng.
            bool zJustLock = tL != null && tL.HeightParam.Length > 0 && els.All(e => e.Top.Length > 0);
            // When every element is linked to a top level, the height spans exactly the two
            // levels, so the row is shown but disabled and its tip explains the span.
            var zjRow = JustRow("zJust", LineName(tL, "zJust", "Canh đứng"), LineOpts(tL, "zJust", ZJustOpts),
                Same(els, e => e.ZJust.Length > 0 ? e.ZJust : ZJustDefaultOf(e)),
                zJustLock ? "Nối " + LineName(tL, "topLevel", "Tầng đỉnh") + ": " + w + " đi từ " + LineName(tL, "baseLevel", "Tầng tham chiếu") + " cộng " + LineName(tL, "baseOffset", "Dời đứng") + " tới " + LineName(tL, "topLevel", "Tầng đỉnh") + " cộng " + LineName(tL, "topOffset", "Dời đỉnh")
                    : "Mặt của " + w + " nằm ở cao độ tham chiếu");
            // Disabled only when the lock holds for every element; a partly linked selection stays
            // editable.
            if (zJustLock) zjRow.Disabled = true;
            mine.Add((zjRow, false));
        }
        else if (stretchMix)
        {
            // Stretch layout: four rows with base and top levels and offsets. Labels come from the
            // shared template when there is one, otherwise from the fixed defaults.
            var tM = els.All(e => e.Tpl == els[0].Tpl) ? Evnovik.EvnovikTemplates.Get(els[0].Tpl) : null;
            string lb = LineName(tM, "baseLevel", "Tầng chân");
            string ob = LineName(tM, "baseOffset", "Dời chân");
            string lt = LineName(tM, "topLevel", "Tầng đỉnh");
            string ot = LineName(tM, "topOffset", "Dời đỉnh");
            // LvRow clears Selected for mixed or unknown levels.
            mine.Add((LvRow("baseLevel", lb, Same(els, e => e.Base)), false));
            mine.Add((Num(GCons, "baseOffset", ob + " (mm)", SameNum(els, e => e.BaseOff * 1000), 1, ob + " so với cao độ " + lb + ", dương là lên trên"), false));
            // Apply requires a valid level id here, so the top cannot be emptied for non-line
            // elements.
            mine.Add((LvRow("topLevel", lt, Same(els, e => e.Top)), false));
            // Apply later rejects any combination where top plus offset is less than 50 mm above
            // base plus offset.
            mine.Add((Num(GCons, "topOffset", ot + " (mm)", SameNum(els, e => e.TopOff * 1000), 1, ot + " so với cao độ " + lt + ", dương là lên trên"), false));
        }
        else
        {
            // Cấu kiện đặt theo tầng: mặt trên (hoặc mặt dưới) ở cao độ tầng cộng dời; tấm dốc thêm cao độ hai đầu đường dốc.
            var tS = els.All(e => e.Tpl == els[0].Tpl) ? Evnovik.EvnovikTemplates.Get(els[0].Tpl) : null;
            // Templates may rename the offset row and give their own tip. BodyUp templates measure
            // from the underside instead of the top face.
            string ofN = tS?.OffsetName ?? "Dời mặt trên";
            // Level-based layout. The tip depends on whether the shared template has BodyUp set.
            mine.Add((ViewPropRowLv(lvOpts, "baseLevel", LineName(tS, "baseLevel", "Tầng"), Same(els, e => e.Base),
                tS?.BodyUp == true ? "Mặt dưới của " + tS.Word + " ở cao độ tầng này cộng " + ofN : "Mặt trên của cấu kiện ở cao độ tầng này (cộng Dời mặt trên)"), false));
            // Same BaseOff field as the other layouts, shown in mm.
            mine.Add((Num(GCons, "baseOffset", ofN + " (mm)", SameNum(els, e => e.BaseOff * 1000), 1, tS?.OffsetTip ?? "Dời mặt trên so với cao độ Tầng, dương là lên trên"), false));
            // Slope end heights are offered only when every element is a sketched element with a
            // Slope.
            if (els.All(e => e.IsSketch && e.Slope != null))
            {
                // Values are relative to the level plus the top-face offset. Apply checks the
                // edited slope with ElementEdit.CheckSlope before keeping it.
                mine.Add((Num(GCons, SlopeA, "Cao độ đầu đường dốc (mm)", SameNum(els, e => e.Slope!.ZA * 1000), 1, "Mặt trên tại đầu đường dốc cao hơn (dương) hoặc thấp hơn (âm) cao độ Tầng cộng Dời mặt trên"), false));
                mine.Add((Num(GCons, SlopeB, "Cao độ cuối đường dốc (mm)", SameNum(els, e => e.Slope!.ZB * 1000), 1, "Mặt trên tại cuối đường dốc (đầu mũi tên) cao hơn (dương) hoặc thấp hơn (âm) cao độ Tầng cộng Dời mặt trên"), false));
            }
        }
        // Góc xoay: không cho cấu kiện đường thẳng và cấu kiện xuyên tường.
        if (!lineAll && !hostedAll)
            mine.Add((Num(GCons, "rotation", "Góc xoay (độ)", SameNum(els, e => e.Rot), 2, "Quay quanh trục đứng qua tim cấu kiện, dương là ngược chiều kim đồng hồ nhìn từ trên"), false));
        // Follow-grid row for everything except all-hosted selections. It is checked only when
        // every element has Grid or Grid2 set, and Commit sends changes to ElementEdit.SetFollow.
        if (!hostedAll) // cấu kiện xuyên tường đi theo tường chủ, không theo trục
            mine.Add((ViewPropRow.Bool(GCons, FollowKey, "Đi theo trục", els.All(e => e.Grid != null || e.Grid2 != null),
                "Có: cấu kiện bám giao trục, dời trục ở cửa sổ Công trình hoặc mặt bằng thì cấu kiện đi theo. Bật được khi cấu kiện nằm đúng giao trục."), false));
        // ---- Tham số thư viện (chỉ khi các cấu kiện cùng một họ), trừ tham số loại, tham số tính, khoá tường chủ và khoá trục.
        var fams = els.Select(e => e.Fam).Distinct(StringComparer.Ordinal).ToList();
        // Library parameters are listed only when the whole selection shares one family; with
        // mixed families fam is null and the block is skipped.
        var fam = fams.Count == 1 ? Evnovik.EvnovikLibrary.Instance.Get(fams[0]) : null;
        // The host-length parameter is hidden only for all-hosted selections of a family with a
        // template. HostParamOf reads it from the template JSON.
        string hostP = !hostedAll || fam?.Template == null ? "" : HostParamOf(fam.Template);
        // The family's grid-repetition key is hidden as well; an empty key filters nothing.
        string repP = fam?.GridRepKey ?? "";
        if (fam != null)
        {
            // Instance parameters only: type parameters, computed ones and the two keys above are
            // skipped.
            foreach (var p in fam.Def.Params.Where(q => !q.IsType && !q.IsComputed && (hostP.Length == 0 || q.Key != hostP) && (repP.Length == 0 || q.Key != repP)))
            {
                string key = p.Key;
                // The first element's stored value, or the parameter default when it has none,
                // seeds the row.
                object? val = els[0].Inst.TryGetValue(key, out var iv) ? iv : p.Def;
                // Values are compared after p.Canon, so differently typed but equivalent stored
                // values count as the same.
                bool same = els.All(e => Equals(p.Canon(e.Inst.TryGetValue(key, out var v) ? v : p.Def), p.Canon(val)));
                // Builds the standard parameter row from a one-entry dictionary holding just this
                // value, then copies its name, kind, unit and options.
                var row = ParamRows.Row(p, new Dictionary<string, object?>(StringComparer.Ordinal) { [key] = val }, null);
                // The family's height parameter is read-only when all elements are lines linked to
                // a top level, because the height then follows the levels.
                bool topLink = key == fam.Template?.HeightParam && els.All(e => e.IsLine && e.Top.Length > 0); // chiều cao theo tầng đỉnh: chỉ đọc
                // Keys get a "p:" prefix, which Apply's default branch strips to find the
                // parameter. The structural material goes to the material group, and string
                // material parameters become "mat" rows.
                var pr = new ViewPropRow
                {
                    Group = key == MaterialKey ? GMat : row.Group, Key = "p:" + key, Name = row.Name,
                    Kind = fam.IsMaterialParam(key) && row.Kind == "str" ? "mat" : row.Kind, Unit = row.Unit,
                    Tip = topLink ? "Theo " + LineName(fam.Template, "topLevel", "Tầng đỉnh") + ": cao độ " + LineName(fam.Template, "topLevel", "Tầng đỉnh") + " cộng " + LineName(fam.Template, "topOffset", "Dời đỉnh") + " trừ chân. Chọn " + fam.Template!.TopNone + " để sửa tay" : row.Tip,
                    Hint = same ? row.Hint : "Nhiều giá trị",
                    AllowEmpty = row.Kind == "str"
                };
                // not applicable
                if (row.Kind == "combo") pr.Options = row.Options;
                // Takes the value from the standard row into this one.
                pr.TakeValue(row);
                // Material rows show the project material name instead of the stored reference.
                if (pr.Kind == "mat") pr.Text = Evnovik.ProjectMats.NameOf(pr.Text); // hiện tên vật liệu dự án thay cho mã
                // Enabled here; the height-link block below may disable it again.
                pr.Disabled = false;
                // Mixed values blank the text for text-like rows and the selection for combos.
                if (!same) { if (row.Kind is "num" or "str" or "mat") pr.Text = ""; else if (row.Kind == "combo") pr.Selected = null; }
                // For linked heights the shown value is recomputed from the levels instead of the
                // stored parameter.
                if (topLink)
                {
                    // Chiều cao = cao độ đỉnh trừ chân; mỗi cấu kiện một chiều cao thì để trống.
                    var ths = els.Select(LineTopHeight).Distinct().ToList();
                    // Heights are rounded to 9 digits in LineTopHeight, so Distinct merges float
                    // noise. One distinct real height is shown; several, or a missing level, fall
                    // back to the stored value. Example: base 0 + 0.1, top 3.2 − 0.2 gives 2.9 for
                    // every element, shown as 2900 if the parameter is in mm.
                    pr.TakeValue(ParamRows.Row(p, new Dictionary<string, object?>(StringComparer.Ordinal) { [key] = ths.Count != 1 || !ths[0].HasValue ? val : ths[0]!.Value }, null));
                    // Several heights blank the text. A single null height (a missing level)
                    // leaves the stored value visible.
                    if (ths.Count != 1) pr.Text = "";
                    // Always read-only while the height follows the levels.
                    pr.Disabled = true;
                }
                // Library rows are not Placed, so Merge puts them before the web rows of their
                // group.
                mine.Add((pr, false));
            }
        }
        // The note row is flagged Placed so Merge puts it after the web rows of the Identity
        // group.
        mine.Add((Str(GId, "note", "Ghi chú", Same(els, e => e.Note), "Ghi chú của cấu kiện"), true));
        // Each editable row gets a closure over this selection's ids, so a commit targets the
        // elements that were selected when the rows were built.
        foreach (var dd in mine) { var rr = dd.Row; if (rr.Kind != "info") rr.Commit = (row, v) => Commit(ids, row, v); }
        // Returns the merged rows with a tag such as "element:element:many" for an empty kind and
        // several elements.
        return (Merge(mine, ReadData(data)), "element:" + (kind.Length > 0 ? kind : "element") + (els.Count > 1 ? ":many" : ""));
    }

    /// <summary>
    /// Options for the attach face. "under" is also what Rows shows for elements whose stored face
    /// is not "core".
    /// </summary>
    private static readonly List<ViewPropOpt> FaceOpts = new() { new() { Value = "under", Label = "Mặt dưới cùng của mái" }, new() { Value = "core", Label = "Mặt dưới lõi kết cấu" } };
    /// <summary>Canh ngang hiện ra: tường chia lớp bị lật thì đọc đối xứng.</summary>
    private static string YJustShown(Evnovik.BimElement e)
    {
        // An empty stored justification means centre.
        string v = e.YJust.Length > 0 ? e.YJust : "center";
        // For mirrored layered walls, inside and outside swap, so the stored value is flipped for
        // display. Apply flips again on write, so the two stay consistent.
        return e.Mirror && (Evnovik.EvnovikTemplates.Get(e.Tpl)?.WallLayers ?? false) ? Evnovik.ElementEdit.FlipYJust(v) : v;
    }
    /// <summary>Nhãn dòng theo tem, không có tem thì dùng nhãn mặc định.</summary>
    private static string LineName(Evnovik.EvnovikTemplate? t, string key, string def) => t?.BuiltinName(key, def) ?? def;
    /// <summary>
    /// Cache of template id and version to host parameter key, shared by all callers and guarded by
    /// its own lock.
    /// </summary>
    private static readonly Dictionary<string, string> HostParams = new(StringComparer.Ordinal);
    /// <summary>
    /// Khoá độ dài tường chủ (placement.hostParam) của tem, cất cache theo Id và phiên bản tem.
    /// </summary>
    private static string HostParamOf(Evnovik.EvnovikTemplate t)
    {
        // Cache key "Id@Version" with an invariant-formatted version. A changed template version
        // is parsed again instead of reusing the old key.
        var k = t.Id + "@" + t.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The dictionary is static and not thread-safe, so reads and writes happen under its lock.
        lock (HostParams)
        {
            // Cached misses are stored as "" too, so a template without hostParam is parsed only
            // once.
            if (HostParams.TryGetValue(k, out var cached)) return cached;
            string v = "";
            try
            {
                // Reads placement.hostParam from the template JSON. Any other shape, a missing
                // field or a parse failure leaves "".
                using var doc = JsonDocument.Parse(t.Json);
                if (doc.RootElement.TryGetProperty("placement", out var pl) && pl.ValueKind == JsonValueKind.Object
                    && pl.TryGetProperty("hostParam", out var hp) && hp.ValueKind == JsonValueKind.String) v = hp.GetString() ?? "";
            }
            catch (Exception) { }
            // A parse exception is swallowed and "" is cached, so a broken template shows all its
            // parameters.
            HostParams[k] = v;
            return v;
        }
    }
    /// <summary>Chiều cao của cấu kiện: cao độ tầng đỉnh (cộng dời) trừ chân (cộng dời); null khi thiếu tầng.</summary>
    private static double? LineTopHeight(Evnovik.BimElement e)
    {
        // Looks levels up in the current building document by id.
        var doc = Building.BuildingService.Instance.Doc;
        var b = doc.Levels.FirstOrDefault(l => l.Id == e.Base); var t = doc.Levels.FirstOrDefault(l => l.Id == e.Top);
        // Height from the levels: top elevation + TopOff − (base elevation + BaseOff), rounded to
        // 9 digits. Example: base at 0 with offset 0.1 and top at 3.2 with offset −0.2 gives 2.9.
        // A missing base or top level gives null.
        return b != null && t != null ? Math.Round(t.Elev + e.TopOff - (b.Elev + e.BaseOff), 9) : (double?)null;
    }
    /// <summary>Tên cấu kiện viết hoa chữ đầu cho thông báo.</summary>
    private static string LineCap(Evnovik.BimElement e)
    { var w = Evnovik.EvnovikTemplates.Get(e.Tpl)?.Word ?? "cấu kiện"; return w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1); }
    /// <summary>
    /// Plain justification options for non-layered line templates. Apply accepts exactly these
    /// three values for them.
    /// </summary>
    private static readonly List<ViewPropOpt> YJustOpts = new() { new() { Value = "center", Label = "Tim" }, new() { Value = "left", Label = "Trái" }, new() { Value = "right", Label = "Phải" } };
    /// <summary>Canh tường chia lớp như Revit: tim, tim lõi, mặt hoàn thiện và mặt lõi hai phía.</summary>
    private static readonly List<ViewPropOpt> YJustWall = new()
    {
        new() { Value = "center", Label = "Tim tường" }, new() { Value = "core", Label = "Tim lõi" },
        new() { Value = "left", Label = "Mặt hoàn thiện ngoài" }, new() { Value = "right", Label = "Mặt hoàn thiện trong" },
        new() { Value = "coreL", Label = "Mặt lõi ngoài" }, new() { Value = "coreR", Label = "Mặt lõi trong" }
    };
    /// <summary>Lựa chọn canh theo tem: tem đặt nhãn riêng cho đủ các giá trị mặc định thì dùng nhãn tem, không thì giữ mặc định.</summary>
    private static List<ViewPropOpt> LineOpts(Evnovik.EvnovikTemplate? t, string key, List<ViewPropOpt> def)
    {
        // Template-defined options for the key, if the template defines the key at all.
        var instance = t?.Instance(key);
        if (instance == null || instance.Options.Count == 0) return def;
        // Keeps template options whose value is in the default list. Empty template labels fall
        // back to the default label for that value.
        var opts = instance.Options.Where(o => def.Any(d => d.Value == o.Item1)).Select(o => new ViewPropOpt { Value = o.Item1, Label = o.Item2.Length > 0 ? o.Item2 : def.First(d => d.Value == o.Item1).Label }).ToList();
        // The template list replaces the default only when it covers as many values as the
        // defaults. Otherwise the defaults are used, so the combo never loses a choice Apply
        // accepts.
        return opts.Count == def.Count ? opts : def;
    }
    /// <summary>Dòng canh ngang/đứng, Selected null khi giá trị khác nhau hoặc lạ.</summary>
    private static ViewPropRow JustRow(string k, string n, List<ViewPropOpt> opts, string? v, string tip)
    {
        // Combo of justification values with the given options and tip.
        var r = ViewPropRow.Combo(GCons, k, n, opts, v ?? "", tip);
        // Mixed (null) or unknown values clear Selected, so the combo shows blank instead of a
        // wrong choice.
        if (v == null || !opts.Any(o => o.Value == v)) r.Selected = null;
        return r;
    }
    /// <summary>
    /// Vertical justification options. Apply's "zJust" case accepts exactly these three values.
    /// </summary>
    private static readonly List<ViewPropOpt> ZJustOpts = new() { new() { Value = "top", Label = "Mặt trên" }, new() { Value = "center", Label = "Tim" }, new() { Value = "bottom", Label = "Mặt dưới" } };
    /// <summary>Canh đứng mặc định của tem cấu kiện.</summary>
    internal static string ZJustDefaultOf(Evnovik.BimElement e) => Evnovik.EvnovikTemplates.Get(e.Tpl)?.ZJustDefault ?? "top";
    /// <summary>Số trong JSON (0 khi thiếu hoặc không hữu hạn).</summary>
    private static double NumOf(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;
    /// <summary>
    /// Reads a flag. A JSON true gives true and false gives false; a present value of another kind,
    /// a missing key or a non-object gives def.
    /// </summary>
    private static bool BoolOf(JsonElement o, string k, bool def)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
            ? v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && def) : def;
    /// <summary>
    /// Dòng "Đang đặt" (edit.src == "elemPlace"): loại sẽ đặt và ràng buộc cho cấu kiện sắp đặt, giá trị lấy từ edit.opts.
    /// </summary>
    private static (List<ViewPropRow>?, string) PlaceRows(JsonElement edit, JsonElement data)
    {
        // Placement reads its family from edit.fam. An unknown family yields no rows.
        string fam = S(edit, "fam");
        var f = Evnovik.EvnovikLibrary.Instance.Get(fam);
        if (f == null) return (null, "");
        var t = f.Template;
        // Without opts, od is a default JsonElement whose kind is Undefined. S, NumOf and BoolOf
        // then all return their defaults.
        if (!edit.TryGetProperty("opts", out var od)) od = default;
        string kind = S(edit, "kind");
        var mine = new List<(ViewPropRow Row, bool Placed)>();
        // Type choices for the family from TypeService, with the type id as the value.
        var typeOpts = Types.TypeService.Instance.Of(fam).Select(tp => new ViewPropOpt { Value = tp.Id, Label = tp.Name }).ToList();
        // Type row for the element about to be placed. PlaceCommit sends a change to
        // view.PlaceTypeAsync.
        var typeRow = ViewPropRow.Combo(GPlace, "pl:type", "Loại", typeOpts, S(edit, "type"), "Loại sẽ đặt (đổi được khi đang đặt). Sửa thông số loại ở Thuộc tính loại.");
        mine.Add((typeRow, false));
        // Hosted placement has only three rows: type, sill height and hand flip.
        if (t?.Placement == "hosted") // cấu kiện xuyên tường: cao độ đáy lỗ và lật tay cho lần đặt tới
        {
            string w = t.Word;
            // Stored options are in metres and shown in mm, e.g. bo 0.9 gives 900.
            mine.Add((Num(GCons, "pl:bo", LineName(t, "sill", "Cao độ đáy lỗ") + " (mm)", NumOf(od, "bo") * 1000, 1, "Từ chân tường chủ lên đáy lỗ của " + w + " sắp đặt"), false));
            mine.Add((ViewPropRow.Bool(GCons, "pl:fh", LineName(t, "hand", "Lật tay"),
                BoolOf(od, "fh", false), "Có: bản lề " + w + " sang đầu kia so với thư viện. Space: đổi khi đang đặt; phía mở theo phía con trỏ"), false));
            // Every placement row commits through PlaceCommit instead of Apply.
            foreach (var dh in mine) { var rh = dh.Row; rh.Commit = PlaceCommit; }
            // Records the combo values now shown so PlaceCommit can ignore commits that do not
            // change them.
            RememberPlace(mine);
            // Tag "elemPlace:" plus kind, or "elemPlace:element" when kind is empty.
            return (Merge(mine, ReadData(data)), "elemPlace:" + (kind.Length > 0 ? kind : "element"));
        }
        // Level options for placement, built the same way as in Rows.
        var lvOpts = Building.BuildingService.Instance.Doc.Levels.OrderBy(l => l.Elev)
            .Select(l => new ViewPropOpt { Value = l.Id, Label = l.Name + "  (" + F(l.Elev, 3) + " m)" }).ToList();
        // Level combo for placement. An unknown or empty stored level clears Selected.
        ViewPropRow LvRow(string k, string n, string v, string tip)
        {
            var r = ViewPropRow.Combo(GCons, k, n, lvOpts, v, tip);
            if (!lvOpts.Any(o => o.Value == v)) r.Selected = null;
            return r;
        }
        // Line placement is taken from the template's Placement value. Without a template this is
        // false.
        bool line = t?.Placement == "line";
        // Stretch layout unless the element is a line, edit.stretch is JSON false, or the template
        // has Stretch false. A missing template counts as stretchable.
        bool stretch = !line && (!edit.TryGetProperty("stretch", out var sp) || sp.ValueKind != JsonValueKind.False) && (t?.Stretch ?? true);
        string w2 = t?.Word ?? "cấu kiện";
        // Line placement returns from inside this block, so the stretch and level rows below never
        // appear for it.
        if (line) // cấu kiện đường thẳng: tầng tham chiếu, dời, nghiêng, tầng đỉnh, canh ngang/đứng, nối tiếp, bắt giao trục
        {
            // Level and offset for the line's reference height, read from opts.base and opts.bo.
            mine.Add((LvRow("pl:base", LineName(t, "baseLevel", "Tầng tham chiếu"), S(od, "base"), "Cao độ tham chiếu của " + w2 + " là cao độ tầng này cộng " + LineName(t, "baseOffset", "Dời đứng")), false));
            mine.Add((Num(GCons, "pl:bo", LineName(t, "baseOffset", "Dời đứng") + " (mm)", NumOf(od, "bo") * 1000, 1, "Dời so với cao độ " + LineName(t, "baseLevel", "Tầng tham chiếu") + ", dương là lên trên"), false));
            // Slope end heights only for templates with Slope set.
            if (t != null && t.Slope)
            {
                mine.Add((Num(GCons, "pl:za", LineName(t, "startLevelOffset", "Cao độ đầu A") + " (mm)", NumOf(od, "za") * 1000, 1, "Đầu A (điểm bấm đầu) cao hơn (dương) hoặc thấp hơn (âm) cao độ tham chiếu; khác Cao độ đầu B thì " + w2 + " nghiêng"), false));
                mine.Add((Num(GCons, "pl:zb", LineName(t, "endLevelOffset", "Cao độ đầu B") + " (mm)", NumOf(od, "zb") * 1000, 1, "Đầu B (điểm bấm sau) cao hơn (dương) hoặc thấp hơn (âm) cao độ tham chiếu; khác Cao độ đầu A thì " + w2 + " nghiêng"), false));
            }
            // Top-level rows appear only when the template names a height parameter.
            if (t != null && t.HeightParam.Length > 0) // tem có tham số chiều cao: tầng đỉnh, dời đỉnh, chiều cao không nối
            {
                var topOpts = new List<ViewPropOpt> { new() { Value = "", Label = t.TopNone } };
                topOpts.AddRange(lvOpts);
                // opts.tl holds the chosen top level; "" means not linked.
                string topName = LineName(t, "topLevel", "Tầng đỉnh"), tl = S(od, "tl");
                // uhOk defaults to true when absent. It controls both the unlinked-height row and
                // the wording of the top-level tip.
                bool uhOk = BoolOf(od, "uhOk", true);
                var tlRow = ViewPropRow.Combo(GCons, "pl:tl", topName, topOpts, tl, "Đỉnh " + w2 + " ở cao độ tầng này (cộng " + LineName(t, "topOffset", "Dời đỉnh") + "); " + t.TopNone + ": " + (uhOk ? "cao bằng Chiều cao không nối" : "chiều cao theo thông số của thư viện") + ". Mặc định là tầng ngay trên " + LineName(t, "baseLevel", "Tầng chân"));
                // An unknown stored top level selects the first option, the "not linked" one,
                // instead of leaving the combo blank.
                if (!topOpts.Any(o => o.Value == tl)) tlRow.Selected = topOpts[0];
                mine.Add((tlRow, false));
                var offRow = Num(GCons, "pl:tlo", LineName(t, "topOffset", "Dời đỉnh") + " (mm)", NumOf(od, "tlo") * 1000, 1, "Dời so với cao độ " + topName + ", dương là lên trên");
                // The top offset is disabled while the top is not linked.
                if (tl.Length == 0) offRow.Disabled = true;
                mine.Add((offRow, false));
                if (uhOk)
                {
                    // Unlinked height from opts.uh in metres.
                    double uh = NumOf(od, "uh");
                    // A zero or missing height is shown as 3 m (3000 mm).
                    var uhRow = Num(GCons, "pl:uh", "Chiều cao không nối (mm)", (uh > 0 ? uh : 3) * 1000, 1, "Chiều cao của " + w2 + " khi " + topName + " là " + t.TopNone + ", tính từ chân " + w2);
                    // A linked top determines the height, so this row is then read-only.
                    if (tl.Length > 0) uhRow.Disabled = true;
                    mine.Add((uhRow, false));
                }
            }
            // Justification defaults to "center" when opts.yj is empty. The option list depends on
            // whether the template is a layered wall.
            mine.Add((JustRow("pl:yj", LineName(t, "yJust", "Canh ngang"), LineOpts(t, "yJust", t?.WallLayers == true ? YJustWall : YJustOpts), S(od, "yj").Length > 0 ? S(od, "yj") : "center",
                t?.WallLayers == true ? "Mặt của " + w2 + " nằm trên đường vẽ (như Location Line của Revit): tim tổng bề dày, tim lõi, mặt hoàn thiện hay mặt lõi phía ngoài, phía trong. Mặt ngoài ở bên trái khi đi từ điểm đầu tới điểm sau" : "Đường bấm 2 điểm nằm ở tim, mép trái hay mép phải " + w2 + " (nhìn từ đầu A)"), false));
            // Vertical justification defaults to the template's ZJustDefault, or "top" without a
            // template.
            mine.Add((JustRow("pl:zj", LineName(t, "zJust", "Canh đứng"), LineOpts(t, "zJust", ZJustOpts), S(od, "zj").Length > 0 ? S(od, "zj") : t?.ZJustDefault ?? "top",
                "Mặt của " + w2 + " nằm ở cao độ tham chiếu"), false));
            // Chain placement defaults to off.
            mine.Add((ViewPropRow.Bool(GCons, "pl:chain", "Nối tiếp", BoolOf(od, "chain", false),
                "Có: đầu B của " + w2 + " vừa đặt là đầu A của " + w2 + " kế tiếp. Không: mỗi " + w2 + " bấm 2 điểm"), false));
            // Grid snapping defaults to on.
            mine.Add((ViewPropRow.Bool(GCons, "pl:snap", "Bắt giao trục", BoolOf(od, "snap", true),
                "Có: điểm bấm bắt vào giao trục, trục hoặc tim cột gần chuột; đầu ở giao trục đi theo trục. Không: đặt tự do theo chuột"), false));
            // Line rows commit through PlaceCommit, as in the other placement layouts.
            foreach (var dl in mine) { var rl = dl.Row; rl.Commit = PlaceCommit; }
            RememberPlace(mine);
            return (Merge(mine, ReadData(data)), "elemPlace:" + (kind.Length > 0 ? kind : "element"));
        }
        // Stretch placement: bottom and top levels and offsets from opts.base, bo, top and to.
        if (stretch)
        {
            mine.Add((LvRow("pl:base", "Tầng chân", S(od, "base"), "Chân cột đặt ở cao độ tầng này (cộng Dời chân)"), false));
            mine.Add((Num(GCons, "pl:bo", "Dời chân (mm)", NumOf(od, "bo") * 1000, 1, "Dời chân so với cao độ Tầng chân, dương là lên trên"), false));
            mine.Add((LvRow("pl:top", "Tầng đỉnh", S(od, "top"), "Đỉnh cột ở cao độ tầng này (cộng Dời đỉnh)"), false));
            mine.Add((Num(GCons, "pl:to", "Dời đỉnh (mm)", NumOf(od, "to") * 1000, 1, "Dời đỉnh so với cao độ Tầng đỉnh, dương là lên trên"), false));
        }
        else
        {
            // Level-based placement: one level and an offset whose name and tip may come from the
            // template.
            string ofN = t?.OffsetName ?? "Dời mặt trên";
            mine.Add((LvRow("pl:base", "Tầng", S(od, "base"), t?.BodyUp == true ? "Mặt dưới của " + w2 + " ở cao độ tầng này cộng " + ofN : "Mặt trên của " + w2 + " ở cao độ tầng này (cộng Dời mặt trên)"), false));
            mine.Add((Num(GCons, "pl:bo", ofN + " (mm)", NumOf(od, "bo") * 1000, 1, t?.OffsetTip ?? "Dời mặt trên so với cao độ Tầng, dương là lên trên"), false));
        }
        // Góc xoay không cho cấu kiện vẽ phác.
        if (!BoolOf(edit, "sketch", false))
            mine.Add((Num(GCons, "pl:rot", "Góc xoay (độ)", NumOf(od, "rot"), 2,
                "Góc xoay của " + w2 + " sắp đặt, dương là ngược chiều kim đồng hồ nhìn từ trên. Space: xoay thêm 90 độ"), false));
        // Split per level is offered only in the stretch layout and defaults to on.
        if (stretch)
            mine.Add((ViewPropRow.Bool(GCons, "pl:split", "Chia theo tầng", BoolOf(od, "split", true),
                "Có: cột từ Tầng chân tới Tầng đỉnh cắt thành 1 cột mỗi tầng (mỗi cột 1 Mark, 1 dòng khối lượng). Không: 1 cột suốt các tầng"), false));
        // The snap tip mentions column bases only for non-stretch placement.
        mine.Add((ViewPropRow.Bool(GCons, "pl:snap", "Bắt giao trục", BoolOf(od, "snap", true),
            "Có: điểm đặt bắt vào giao trục gần chuột (vòng cam)" + (stretch ? "" : " hoặc chân cột") + ", " + w2 + " đặt ở giao trục đi theo trục. Không: đặt tự do theo chuột"), false));
        // All remaining placement rows commit through PlaceCommit.
        foreach (var m in mine) { var r = m.Row; r.Commit = PlaceCommit; }
        RememberPlace(mine);
        return (Merge(mine, ReadData(data)), "elemPlace:" + (kind.Length > 0 ? kind : "element"));
    }

    /// <summary>Nhớ giá trị combo đang hiện để commit biết có đổi hay không.</summary>
    private static readonly Dictionary<string, string> PlaceSel = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaces the remembered combo values with those of the rows just built. Non-combo rows are
    /// not tracked.
    /// </summary>
    private static void RememberPlace(List<(ViewPropRow Row, bool Placed)> mine)
    {
        // Cleared first so keys from an earlier placement layout cannot suppress commits now.
        PlaceSel.Clear();
        // A combo with nothing selected is remembered as "".
        foreach (var m in mine) if (m.Row.Kind == "combo") PlaceSel[m.Row.Key] = m.Row.Selected?.Value ?? "";
    }
    /// <summary>
    /// Sends one placement row to ElementView as a key without the "pl:" prefix. mm values are
    /// converted to metres and rotation is normalised. Exceptions are logged, never thrown to the
    /// caller.
    /// </summary>
    private static async Task PlaceCommit(ViewPropRow row, object? v)
    {
        try
        {
            // The view's Placing flag is checked before and after the awaited call.
            var view = Evnovik.ElementView.Instance;
            if (!view.Placing) return; // đã thôi đặt: không đụng đến cấu kiện vừa đặt
            // A combo commit with the same value as last shown is ignored, so rebuilding the panel
            // does not send the value again.
            if (row.Kind == "combo" && PlaceSel.TryGetValue(row.Key, out var old) && old == Text(v)) return;
            // Strips "pl:", e.g. "pl:tlo" becomes "tlo".
            string k = row.Key.StartsWith("pl:", StringComparison.Ordinal) ? row.Key.Substring(3) : row.Key;
            // "" marks "nothing sent". A null result from the view is treated as success, anything
            // else as a message.
            string? err = "";
            switch (k)
            {
                case "type":
                    var tv = Text(v);
                    // An empty type value sends nothing.
                    if (tv.Length > 0) err = await view.PlaceTypeAsync(tv);
                    break;
                // The top level is sent even when empty, since "" unlinks the top.
                case "tl": err = await view.PlaceSetAsync(k, Text(v)); break;
                // mm to metres, e.g. 150 becomes 0.15. Input that cannot be parsed sends nothing.
                case "tlo": if (TryNum(v, out var dt)) err = await view.PlaceSetAsync(k, Math.Round(dt / 1000, 9)); break;
                case "uh": if (TryNum(v, out var du)) err = await view.PlaceSetAsync(k, Math.Round(du / 1000, 9)); break;
                case "base": case "top":
                    var lv = Text(v);
                    // Base and top levels are sent only when not empty.
                    if (lv.Length > 0) err = await view.PlaceSetAsync(k, lv);
                    break;
                case "to": case "bo": case "za": case "zb":
                    // Offsets and end heights are converted from mm to metres and rounded to 9
                    // digits.
                    if (TryNum(v, out var dv)) err = await view.PlaceSetAsync(k, Math.Round(dv / 1000, 9));
                    break;
                // Rotation stays in degrees, normalised to (−180, 180] by NormDeg.
                case "rot": if (TryNum(v, out var dr)) err = await view.PlaceSetAsync(k, NormDeg(dr)); break;
                case "zj": case "yj":
                    var jv = Text(v);
                    // Justification values are sent only when not empty.
                    if (jv.Length > 0) err = await view.PlaceSetAsync(k, jv);
                    break;
                case "snap": case "fh": case "split": case "chain":
                    // Flags accept a bool or any text equal to "true" ignoring case; other text
                    // counts as false.
                    err = await view.PlaceSetAsync(k, v is bool bv ? bv : string.Equals(Text(v), "true", StringComparison.OrdinalIgnoreCase));
                    break;
            }
            // Stops if placement ended during the call, or if the view says so with its "no longer
            // placing" message.
            if (!view.Placing || (err != null && err.StartsWith("Không còn đang đặt", StringComparison.Ordinal))) return; // đã thôi đặt giữa chừng
            // Only a successful combo change updates the remembered value, so a failed change can
            // be retried.
            if (err == null && row.Kind == "combo") PlaceSel[row.Key] = Text(v);
            // Messages are shown; "" (nothing sent) is not.
            if (!string.IsNullOrEmpty(err)) ShowErr(err);
            // On failure, or when nothing was sent, the placement panel is rebuilt so it shows the
            // view's real values again.
            if (err != null) view.PlacePropsAsync();
        }
        catch (Exception ex) { try { App.WriteErrorLog("ElementProps.PlaceCommit " + row.Key, ex); } catch { } }
    }

    /// <summary>Dòng combo tầng, Selected null khi giá trị khác nhau hoặc lạ.</summary>
    private static ViewPropRow ViewPropRowLv(List<ViewPropOpt> lvOpts, string k, string n, string? v, string tip)
    {
        // Level combo for the selection layouts, with the tip passed in.
        var r = ViewPropRow.Combo(GCons, k, n, lvOpts, v ?? "", tip);
        // Mixed (null) or deleted levels clear Selected.
        if (v == null || !lvOpts.Any(o => o.Value == v)) r.Selected = null;
        return r;
    }

    /// <summary>
    /// Nhóm dòng web gửi lên (data): mỗi thuộc tính là một nhóm, bỏ giá trị rỗng.
    /// </summary>
    private static List<(string Group, List<(string Key, string Val)> Rows)> ReadData(JsonElement data)
    {
        // Each web group becomes a name and its non-blank key/value pairs.
        var list = new List<(string, List<(string, string)>)>();
        // Anything but a JSON object yields no web groups; Merge then shows only the C# groups.
        if (data.ValueKind != JsonValueKind.Object) return list;
        foreach (var grp in data.EnumerateObject())
        {
            // Group entries that are not objects are skipped.
            if (grp.Value.ValueKind != JsonValueKind.Object) continue;
            var rows = new List<(string, string)>();
            foreach (var kv in grp.Value.EnumerateObject())
            {
                // Non-string values use their JSON text, e.g. the number 3 gives "3" and true
                // gives "true".
                var val = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() ?? "" : kv.Value.ToString();
                // Blank values are dropped. The group is still added even if all its values were
                // blank.
                if (!string.IsNullOrWhiteSpace(val)) rows.Add((kv.Name, val));
            }
            // Groups keep the order in which the JSON object lists them.
            list.Add((grp.Name, rows));
        }
        return list;
    }

    /// <summary>
    /// Ghép dòng C# (mine) với nhóm dòng web: mỗi nhóm web hiện dòng C# cùng nhóm trước, rồi dòng web chưa có ở C#
    /// (chỉ đọc), rồi dòng C# đặt cuối. Nhóm chỉ có ở C# chèn sau nhóm Ràng buộc của web (hoặc nhóm web đầu tiên).
    /// </summary>
    private static List<ViewPropRow> Merge(List<(ViewPropRow Row, bool Placed)> mine, List<(string Group, List<(string Key, string Val)> Rows)> js)
    {
        // Web group names, used to decide where the groups that exist only in C# go.
        var jsGroups = js.Select(x => x.Group).ToList();
        var outRows = new List<ViewPropRow>();
        // Emits one group: C# rows without the Placed flag, then web rows not already covered,
        // then Placed C# rows.
        void AddGroup(string g, List<(string Key, string Val)>? rows)
        {
            // mine is scanned once per group, so the order of rows inside a group follows the
            // order of mine.
            foreach (var m in mine) if (m.Row.Group == g && !m.Placed) outRows.Add(m.Row);
            // Counter for the keys of the web info rows; it advances only for rows actually added.
            int i = 0;
            if (rows != null)
            foreach (var (k, v) in rows)
            {
                // The web "Name" row is never shown in the Identity group.
                if (g == GId && k == "Name") continue;
                // A web row is skipped when a C# row in the same group has the same Name, e.g. a
                // web "Ghi chú" row is hidden behind the editable note row.
                if (!mine.Any(x => x.Row.Group == g && x.Row.Name == k))
                    outRows.Add(ViewPropRow.Info(g, "js." + i++, k, v, ""));
            }
            // Placed rows such as the note come after the web rows.
            foreach (var m in mine) if (m.Row.Group == g && m.Placed) outRows.Add(m.Row);
        }
        // Groups that exist only in C#, in first-seen order, e.g. the material group when the web
        // does not send one.
        var ordered = mine.Where(x => !jsGroups.Contains(x.Row.Group)).Select(x => x.Row.Group).Distinct().ToList();
        // These groups go after the web constraint group, or after the first web group if there is
        // no constraint group.
        string? usId = jsGroups.Contains(GCons) ? GCons : jsGroups.FirstOrDefault();
        // With no web groups, only the C# groups are emitted, in the order they first appear.
        if (usId == null) { foreach (var g in ordered) AddGroup(g, null); return outRows; }
        // Walks the web groups in their order. Example: web [Identity, Ràng buộc, X] with a
        // C#-only material group gives Identity, Ràng buộc, material, X.
        foreach (var (g, rows) in js)
        {
            AddGroup(g, rows);
            // The C#-only groups are inserted once, right after the anchor group.
            if (g == usId) foreach (var g2 in ordered) AddGroup(g2, null);
        }
        return outRows;
    }

    /// <summary>
    /// Strings pass through; other values are formatted with the invariant culture, e.g. 2.5 gives
    /// "2.5" and true gives "True". Null gives "".
    /// </summary>
    private static string Text(object? v) => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Đọc số nhập tay: nhận cả dấu phẩy lẫn dấu chấm thập phân; có cả hai thì dấu chấm là phân cách nghìn.
    /// </summary>
    private static bool TryNum(object? v, out double d)
    {
        // NaN when parsing fails; callers check the bool first.
        d = double.NaN;
        // Drops ordinary and non-breaking spaces, e.g. "1 000" becomes "1000".
        string t = Text(v).Trim().Replace(" ", "").Replace("\u00A0", ""); // bỏ dấu cách và dấu cách không ngắt
        if (t.Length == 0) return false;
        // With both separators, dots are thousands separators: "1.234,5" becomes "1234,5" and then
        // "1234.5". With a comma only, it is the decimal separator: "2,5" becomes "2.5".
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(".", "").Replace(',', '.'); else t = t.Replace(',', '.');
        // Parsed with the invariant culture. Infinity and NaN are refused.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d);
    }
    /// <summary>Góc xoay đưa về khoảng (-180;180], làm tròn 9 chữ số.</summary>
    private static double NormDeg(double a)
    {
        // The C# remainder keeps the sign of the input, so −190 stays −190 here.
        a %= 360;
        // Example: 270 becomes −90, and 540 becomes 180 and stays there.
        if (a > 180) a -= 360;
        // Example: −190 becomes 170, and −180 becomes 180, so the result lies in (−180, 180].
        if (a <= -180) a += 360;
        // Rounded to 9 digits, matching the offsets written by Apply.
        return Math.Round(a, 9);
    }
    /// <summary>
    /// Áp một dòng lên các cấu kiện đang chọn. Trả (đã ghi, thông báo lỗi). Dòng "p:" là tham số thư viện.
    /// </summary>
    public static (bool Ok, string? Err) Apply(IReadOnlyList<string> ids, string key, object? v)
    {
        // Works on a clone of the current document. Any early return before svc.Commit leaves the
        // real document unchanged, so one invalid element cancels the whole multi-element edit.
        var svc = Evnovik.ElementService.Instance;
        // The snapshot before editing, restored by undo.
        var before = svc.Doc;
        var doc = before.Clone();
        // Level elevations by id, used to check level ids and the minimum stretch height.
        var lvY = Building.BuildingService.Instance.Doc.Levels.ToDictionary(l => l.Id, l => l.Elev, StringComparer.Ordinal);
        // Count of elements whose JSON actually changed. It decides the "(N cấu kiện)" suffix and
        // whether anything is committed at all.
        int n = 0;
        // Undo label. It is overwritten for every element handled, so the last element's wording
        // wins.
        string? action = null;
        // Tham số vật liệu: đổi giá trị nhập thành mã vật liệu dự án.
        if (key.StartsWith("p:", StringComparison.Ordinal) && ids.Count > 0 && doc.Get(ids[0]) is { } mat && Evnovik.EvnovikLibrary.Instance.Get(mat.Fam) is { } matFam && matFam.IsMaterialParam(key.Substring(2)))
        {
            // Turns the typed material into a project material reference. Structural for
            // structMaterial, finish use for other material parameters. The check is made only
            // against the first selected element's family.
            var matRef = Evnovik.ProjectMats.RefOf(Text(v), key.Substring(2) == MaterialKey ? Evnovik.MatUse.Structural : Evnovik.MatUse.Finish, null);
            // Failure gives a message that includes ProjectMats.LastError when there is one.
            if (matRef == null)
                return (false, "Chưa thêm được vật liệu \"" + Text(v).Trim() + "\" vào vật liệu dự án" + (Evnovik.ProjectMats.LastError is { Length: > 0 } me ? ": " + me : "."));
            // From here v is the reference, and the default branch stores it as the parameter
            // value.
            v = matRef;
        }
        // Each id is edited in turn on the clone; elements already edited stay in the clone until
        // commit or return.
        foreach (var id in ids)
        {
            var cur = doc.Get(id);
            // Ids missing from the document are skipped silently.
            if (cur == null) continue;
            var e = cur;
            switch (key)
            {
                case "baseLevel":
                    var lb = Text(v);
                    // An unknown level id fails with "", which Commit shows as no message but
                    // answers by refreshing the panel.
                    if (!lvY.ContainsKey(lb)) return (false, "");
                    // The undo wording uses the template's label for line elements and a fixed
                    // label otherwise.
                    e = e with { Base = lb }; action = e.IsLine ? "Đổi " + LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "baseLevel", "Tầng tham chiếu") : "Đổi Tầng chân";
                    break;
                case "topLevel":
                    var lt = Text(v);
                    if (e.IsLine)
                    {
                        // Line elements may set a top level only when their template has a height
                        // parameter, and a non-empty value must be a known level.
                        if ((Evnovik.EvnovikTemplates.Get(e.Tpl)?.HeightParam ?? "").Length == 0 || (lt.Length > 0 && !lvY.ContainsKey(lt))) return (false, "");
                        // Unlinking the top ("") also resets TopOff to 0, so a later relink does
                        // not reuse a stale offset.
                        e = e with { Top = lt, TopOff = lt.Length == 0 ? 0 : e.TopOff };
                    }
                    else
                    {
                        // Non-line elements need a real top level; "" is rejected.
                        if (!lvY.ContainsKey(lt)) return (false, "");
                        e = e with { Top = lt };
                    }
                    action = "Đổi Tầng đỉnh"; break;
                case "baseOffset":
                    // mm input, stored in metres rounded to 9 digits, e.g. "1500" gives 1.5.
                    if (!TryNum(v, out var bo)) return (false, "");
                    e = e with { BaseOff = Math.Round(bo / 1000, 9) }; action = e.IsLine ? "Đổi " + LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "baseOffset", "Dời đứng") : "Đổi Dời chân"; break;
                case "startOffset":
                    // End offsets exist only for line elements.
                    if (!e.IsLine || !TryNum(v, out var so)) return (false, "");
                    e = e with { StartOff = Math.Round(so / 1000, 9) }; action = "Đổi Dời đầu A"; break;
                case "endOffset":
                    if (!e.IsLine || !TryNum(v, out var eo)) return (false, "");
                    e = e with { EndOff = Math.Round(eo / 1000, 9) }; action = "Đổi Dời đầu B"; break;
                case "startLevelOffset":
                    // End heights only for line elements whose template has Slope set.
                    if (!e.IsLine || Evnovik.EvnovikTemplates.Get(e.Tpl)?.Slope != true || !TryNum(v, out var zA)) return (false, "");
                    e = e with { ZA = Math.Round(zA / 1000, 9) }; action = "Đổi Cao độ đầu A"; break;
                case "endLevelOffset":
                    if (!e.IsLine || Evnovik.EvnovikTemplates.Get(e.Tpl)?.Slope != true || !TryNum(v, out var zB)) return (false, "");
                    e = e with { ZB = Math.Round(zB / 1000, 9) }; action = "Đổi Cao độ đầu B"; break;
                case "yJust":
                    if (!e.IsLine) return (false, "");
                    var yv = Text(v);
                    var yt = Evnovik.EvnovikTemplates.Get(e.Tpl);
                    // ElementEdit.IsYJust checks the value. Non-layered templates accept only
                    // center, left and right.
                    if (!Evnovik.ElementEdit.IsYJust(yv) || (yt?.WallLayers != true && yv != "center" && yv != "left" && yv != "right")) return (false, "");
                    // Mirrored layered walls store the flipped side, the inverse of YJustShown.
                    if (e.Mirror && yt?.WallLayers == true) yv = Evnovik.ElementEdit.FlipYJust(yv);
                    e = e with { YJust = Evnovik.ElementEdit.NormYJust(yv) }; action = "Đổi " + LineName(yt, "yJust", "Canh ngang"); break;
                case "zJust":
                    if (!e.IsLine) return (false, "");
                    var zv = Text(v);
                    // Only the three vertical options pass.
                    if (zv != "top" && zv != "center" && zv != "bottom") return (false, "");
                    // NormZJust receives the template default (or "top").
                    e = e with { ZJust = Evnovik.ElementEdit.NormZJust(zv, Evnovik.EvnovikTemplates.Get(e.Tpl)?.ZJustDefault ?? "top") }; action = "Đổi Canh đứng"; break;
                case "topOffset":
                    if (!TryNum(v, out var to)) return (false, "");
                    // A line element without a top level has no top offset to set. Non-line
                    // elements accept it without this check.
                    if (e.IsLine && e.Top.Length == 0) return (false, ""); // không có tầng đỉnh thì không có dời đỉnh
                    e = e with { TopOff = Math.Round(to / 1000, 9) }; action = "Đổi Dời đỉnh"; break;
                case "rotation":
                    if (!TryNum(v, out var rot)) return (false, "");
                    // Line elements are rotated through ElementEdit.MoveLine at their current X
                    // and Y; other elements just store the normalised angle.
                    e = e.IsLine ? Evnovik.ElementEdit.MoveLine(Building.BuildingService.Instance.Doc, e, e.X, e.Y, NormDeg(rot)) : e with { Rot = NormDeg(rot) }; action = "Xoay cấu kiện"; break;
                case "hostOffset": // dời dọc tường chủ
                    if (!e.IsHosted || !TryNum(v, out var hoN)) return (false, "");
                    // The host is looked up in the clone, so a host edited earlier in the same
                    // loop is seen with its new values.
                    var hoH = doc.Get(e.Host);
                    if (hoH == null || !hoH.IsLine) return (false, "Không còn tường chủ.");
                    var hoT = Math.Round(hoN / 1000, 9);
                    // Range check on the host length with a 1e-6 m tolerance. The error shows the
                    // allowed range in mm, e.g. 0 to 4000 for a 4 m wall.
                    if (!double.IsFinite(hoT) || hoT < -1e-6 || hoT > hoH.PathLength + 1e-6) return (false, "Tim " + (Evnovik.EvnovikTemplates.Get(e.Tpl)?.Word ?? "cửa") + " phải nằm trong tường chủ: từ 0 tới " + F(hoH.PathLength * 1000, 0) + " mm.");
                    // Values inside the tolerance are clamped, e.g. −0.0005 mm becomes −5e-7 m,
                    // passes the check and is stored as 0.
                    hoT = Math.Clamp(hoT, 0, hoH.PathLength);
                    // X and Y are recomputed from the host so the element's position matches the
                    // new distance.
                    var hp = Evnovik.ElementEdit.HostPoint(hoH, hoT);
                    e = e with { HostT = hoT, X = hp.Item1, Y = hp.Item2 }; action = "Đổi " + LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "hostOffset", "Cách đầu A tường"); break;
                case "sill": // cao độ đáy lỗ của cấu kiện xuyên tường, dương là lên
                    // Sill values above 1e6 mm in absolute size are refused.
                    if (!e.IsHosted || !TryNum(v, out var szM) || !double.IsFinite(szM) || Math.Abs(szM) > 1e6) return (false, "");
                    e = e with { BaseOff = Math.Round(szM / 1000, 9) }; action = "Đổi " + LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "sill", "Cao độ đáy lỗ"); break;
                case "hand": case "facing": // lật tay / lật hướng cấu kiện xuyên tường
                    if (!e.IsHosted) return (false, "");
                    // Same bool parsing as the placement flags.
                    bool hv = v is bool hb ? hb : string.Equals(Text(v), "true", StringComparison.OrdinalIgnoreCase);
                    bool fc, mr;
                    // Changes one flag and keeps the current other one. ElementEdit.HostedFlags
                    // turns the pair into the stored Facing and Mirror values.
                    if (key == "facing") (fc, mr) = Evnovik.ElementEdit.HostedFlags(hv, Evnovik.ElementEdit.HostedHand(e));
                    else (fc, mr) = Evnovik.ElementEdit.HostedFlags(Evnovik.ElementEdit.HostedFacing(e), hv);
                    e = e with { Facing = fc, Mirror = mr };
                    action = "Đổi " + (key == "facing" ? LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "facing", "Lật hướng") : LineName(Evnovik.EvnovikTemplates.Get(e.Tpl), "hand", "Lật tay")); break;
                case "note":
                    // Notes are trimmed; an empty note is allowed.
                    e = e with { Note = Text(v).Trim() }; action = "Sửa Ghi chú"; break;
                case SlopeA: case SlopeB: // cao độ đầu/cuối đường dốc của tấm dốc
                    // Slab end heights only for sketched elements with a slope, limited to 1e6 mm
                    // in absolute size.
                    if (!e.IsSketch || e.Slope == null || !TryNum(v, out var zAB) || !double.IsFinite(zAB) || Math.Abs(zAB) > 1e6) return (false, "");
                    // Changes only the edited end, in metres, and keeps the other end.
                    Evnovik.SlabSlope ns = key == SlopeA ? e.Slope with { ZA = Math.Round(zAB / 1000, 9) } : e.Slope with { ZB = Math.Round(zAB / 1000, 9) };
                    // A message from CheckSlope aborts the whole edit and is shown to the user.
                    var sErr = Evnovik.ElementEdit.CheckSlope(ns); if (sErr != null) return (false, sErr);
                    e = e with { Slope = ns }; action = key == SlopeA ? "Đổi Cao độ đầu đường dốc" : "Đổi Cao độ cuối đường dốc";
                    break;
                default:
                    // Any other key must be a "p:" library parameter key; unknown keys are
                    // refused.
                    if (!key.StartsWith("p:", StringComparison.Ordinal)) return (false, "");
                    string pk = key.Substring(2);
                    var fam = Evnovik.EvnovikLibrary.Instance.Get(e.Fam);
                    // Looked up per element in its own family; type parameters cannot be set here.
                    var p = fam?.Def.Params.FirstOrDefault(q => q.Key == pk && !q.IsType);
                    if (p == null) return (false, "");
                    // ParamRows.Read checks and converts the input. Its message, or "", is
                    // returned on failure.
                    if (!ParamRows.Read(p, v, out var nv, out var perr)) return (false, perr ?? "");
                    // A new dictionary is built, so cur's parameter values stay as they were for
                    // the JSON comparison below.
                    e = e with { Inst = new Dictionary<string, object?>(e.Inst, StringComparer.Ordinal) { [pk] = nv } };
                    action = "Sửa " + p.Name; break;
            }
            // Line length after end offsets must stay at least 0.05 m. Example: a 3 m path with
            // offsets 1.5 and 1.46 leaves 0.04 and is refused.
            if (e.IsLine && (key == "startOffset" || key == "endOffset") && e.PathLength - e.StartOff - e.EndOff < 0.05)
                return (false, LineCap(e) + " ngắn hơn 50 mm: giảm Dời đầu A, Dời đầu B.");
            // Đỉnh phải cao hơn chân.
            if (e.IsLine && e.Top.Length > 0 && (key == "baseLevel" || key == "topLevel" || key == "baseOffset" || key == "topOffset"))
            {
                // For linked line elements, a change to a level or offset is checked by
                // ElementEdit.CheckLineTop. A non-null message aborts.
                var tErr = Evnovik.ElementEdit.CheckLineTop(Evnovik.EvnovikTemplates.Get(e.Tpl), Building.BuildingService.Instance.Doc, e.Base, e.BaseOff, e.Top, e.TopOff, out _);
                if (tErr != null) return (false, tErr);
            }
            // For stretchable non-line elements, top plus offset must be at least 50 mm above base
            // plus offset. Example: base at 0 and top at 3 with top offset −2.96 gives 0.04 and is
            // refused. The check is skipped if either level id is unknown.
            if (!e.IsLine && (key == "baseLevel" || key == "topLevel" || key == "baseOffset" || key == "topOffset") && (Evnovik.EvnovikTemplates.Get(e.Tpl)?.Stretch ?? true)
                && lvY.TryGetValue(e.Base, out var ylb) && lvY.TryGetValue(e.Top, out var ylt) && ylt + e.TopOff - (ylb + e.BaseOff) < 0.05)
                return (false, "Tầng đỉnh cộng Dời đỉnh phải cao hơn Tầng chân cộng Dời chân ít nhất 50 mm.");
            // Only elements whose serialized JSON changed are written and counted, so setting the
            // same value again adds nothing.
            if (e.ToJson() != cur.ToJson()) { doc.Set(e); n++; }
        }
        // Nothing changed: no commit, no undo step. A null message makes Commit refresh quietly.
        if (n == 0) return (false, null);
        // The service may refuse the document; its message, or a fixed one, is returned.
        if (!svc.Commit(doc, out var err)) return (false, err ?? "Không ghi được cấu kiện vào dự án.");
        // The snapshot after the commit, restored by redo.
        var after = svc.Doc; // trạng thái sau khi ghi, dùng cho làm lại
        // Example: three elements give "Đổi Dời đỉnh (3 cấu kiện)"; one element gives just the
        // action.
        string label = (action ?? "Sửa cấu kiện") + (n > 1 ? " (" + n + " cấu kiện)" : "");
        // Undo and redo restore clones of the snapshots, so a later edit cannot change the stored
        // states.
        Services.Bim3dUndoService.Instance.Push(new Services.Bim3dUndoCommand(label, () => svc.Restore(before.Clone()), () => svc.Restore(after.Clone()), UndoTag));
        // Success; callers then show no message and do not refresh.
        return (true, null);
    }

    /// <summary>Ghi một dòng Thuộc tính: gắn/tháo đỉnh khỏi mái, mặt gắn, đi theo trục, còn lại qua Apply.</summary>
    private static Task Commit(IReadOnlyList<string> ids, ViewPropRow row, object? v)
    {
        // Errors are logged and swallowed, so the panel's commit never faults.
        try
        {
            // Attach row: unchecking detaches, checking starts picking roofs.
            if (row.Key == AttKey)
            {
                // Accepts a bool or text equal to "true" ignoring case.
                bool on = v is bool ab ? ab : string.Equals(Text(v), "true", StringComparison.OrdinalIgnoreCase);
                if (!on)
                {
                    // Detaches the tops of all ids from every roof (null argument).
                    var r0 = Evnovik.ElementEdit.DetachTop(ids, null); // tháo đỉnh khỏi mọi mái
                    // Errors are shown; otherwise any report text goes to the undo service's
                    // report.
                    if (r0.Error != null) ShowErr(r0.Error);
                    else if (r0.Report.Length > 0) Services.Bim3dUndoService.Report(r0.Report);
                    // When nothing was done, the panel is rebuilt so the checkbox returns to its
                    // real state.
                    if (!r0.Done) Evnovik.ElementView.Instance.PropsNowAsync();
                }
                else _ = AttachPick(ids); // chế độ bấm mái để gắn
                // The pick runs in the background; this commit returns at once.
                return Task.CompletedTask;
            }
            // Face row: "core" stays "core"; anything else is sent as "", the default underside.
            if (row.Key == FaceKey) // mặt của mái mà đỉnh chạm tới
            {
                // SetAttachFace returns an error, a report and a done flag, handled like the
                // detach above.
                var r6 = Evnovik.ElementEdit.SetAttachFace(ids, Text(v) == "core" ? "core" : "");
                if (r6.Error != null) ShowErr(r6.Error);
                else if (r6.Report.Length > 0) Services.Bim3dUndoService.Report(r6.Report);
                // Refresh when nothing changed, so the combo shows the stored face again.
                if (!r6.Done) Evnovik.ElementView.Instance.PropsNowAsync();
                return Task.CompletedTask;
            }
            // Follow-grid row: the flag goes to ElementEdit.SetFollow, with the same result
            // handling.
            if (row.Key == FollowKey) // bám giao trục
            {
                var r5 = Evnovik.ElementEdit.SetFollow(ids, v is bool fb ? fb : string.Equals(Text(v), "true", StringComparison.OrdinalIgnoreCase));
                if (r5.Error != null) ShowErr(r5.Error);
                else if (r5.Report.Length > 0) Services.Bim3dUndoService.Report(r5.Report);
                if (!r5.Done) Evnovik.ElementView.Instance.PropsNowAsync();
                return Task.CompletedTask;
            }
            // Every other key is written by Apply, which creates its own undo step.
            var (ok, err) = Apply(ids, row.Key, v);
            // Empty messages (invalid input or no change) are not shown.
            if (!string.IsNullOrEmpty(err)) ShowErr(err!);
            // Any failure, including "nothing changed", rebuilds the panel from the document.
            if (!ok) Evnovik.ElementView.Instance.PropsNowAsync(); // không ghi được: hiện lại giá trị cũ
        }
        catch (Exception ex) { try { App.WriteErrorLog("ElementProps.Commit " + row.Key, ex); } catch { } }
        // All branches finish synchronously and return a completed task.
        return Task.CompletedTask;
    }
    /// <summary>
    /// Bắt đầu chế độ bấm mái để gắn đỉnh cấu kiện, rồi làm mới Thuộc tính.
    /// </summary>
    private static async Task AttachPick(System.Collections.Generic.IReadOnlyList<string> ids)
    {
        // Exceptions from the pick start are swallowed; the refresh below still runs.
        try
        {
            // Starts roof picking in the view. A non-null result is an error message.
            var err = await Evnovik.ElementView.Instance.StartAttachPickAsync(ids);
            // On success the report text explains how to pick roofs and finish with Esc.
            if (err != null) ShowErr(err);
            else Services.Bim3dUndoService.Report("Gắn đỉnh: bấm mái trong 3D View hoặc trên mặt bằng, Esc để kết thúc.");
        }
        catch (Exception) { }
        // Refreshes the panel in every case, so the attach checkbox matches the real state.
        Evnovik.ElementView.Instance.PropsNowAsync();
    }

    /// <summary>
    /// Shows a warning box on the UI thread. Callers can run off the dispatcher because the call is
    /// only queued.
    /// </summary>
    private static void ShowErr(string err)
    {
        // Queued with BeginInvoke, so the caller never blocks. Nothing is shown when there is no
        // current Application.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Exceptions while showing are swallowed so a failed message box cannot break the
            // commit path.
            try
            {
                // Uses the active window as owner, else the main window.
                var w = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w2 => w2.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
                // Warning box titled "Thuộc tính" with an OK button.
                BTMessage.Show(w, err, "Thuộc tính", MessageButtons.OK, MessageInfo.Warning);
            }
            catch (Exception) { }
        }));
    }
}
