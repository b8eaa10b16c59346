/*
 * Turns a parameter set into a content-derived library id, and keeps a process-wide registry from
 * id to parameters. From a registered set it derives the rig, the viewer geometry JSON and a
 * multi-line technical description. LibIdOf must register a set before TryGet or LibJson can find
 * it; LibJson chains TryGet, RigOf and BuildProc. The builders branch on Kind, and BuildProc
 * treats any kind it does not match as 3D text. All registry reads and writes go through one lock,
 * and sets are stored and returned via Clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Anim4D;

/// <summary>
/// Họ thiết bị tham số của công trường: cổng, bảng LED, ảnh trên hàng rào, người/tốp người,
/// camera, kim thu sét, tủ điện và chữ 3D. Viewer dựng lưới từ JSON hình học giải tích (BuildProc);
/// server chỉ làm Bbox + khớp (rig) và dòng mô tả kỹ thuật.
///
/// Mỗi biến thể là một thư viện riêng lib = "@p:&lt;loại&gt;:&lt;dấu tham số&gt;": tham số đổi thì
/// dấu đổi; cùng một bộ tham số cho ra cùng dấu.
///
/// Mọi độ dài theo mét, trục như Rig: X phải, Y cao, Z sâu; đáy tại tâm đặt.
/// </summary>
public static class SiteParamKit
{
    public const string Prefix = "@p:";
    public const string CatPeople = "Người";
    public const string CatSecurity = "An ninh, camera";
    public const string CatLightning = "Chống sét, tiếp địa";
    public const string CatAd = "Quảng cáo công trường";
    public const string CatPower = "Điện nước, tiện ích/Tủ điện";
    /// <summary>
    /// The prefix test is ordinal, and a null id is never a parametric library.
    /// </summary>
    public static bool IsParamLib(string? lib) => lib != null && lib.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Any unmatched kind, including "text3d", is named as 3D text.
    /// </summary>
    public static string KindName(string kind) => kind switch
    {
        "gate" => "Cổng công trình", "ledboard" => "Bảng LED", "decor" => "Ảnh trên hàng rào",
        "person" => CatPeople, "camera" => "Camera giám sát", "rod" => "Kim thu sét",
        "elec" => "Tủ điện", _ => "Chữ 3D",
    };

    /// <summary>Nhóm thư viện theo loại họ: người thì "Người"; camera thì "An ninh, camera";
    /// kim thu sét thì "Chống sét, tiếp địa"; tủ điện thì "Điện nước, tiện ích/Tủ điện";
    /// còn lại (cổng, bảng LED, ảnh trên hàng rào, chữ 3D) là con của "Quảng cáo công trường".</summary>
    public static string CategoryOf(string kind) => kind switch
    {
        "person" => CatPeople,
        "camera" => CatSecurity,
        "rod" => CatLightning,
        "elec" => CatPower,
        "gate" => CatAd + "/Cổng công trình",
        "ledboard" => CatAd + "/Bảng LED",
        "decor" => CatAd + "/Ảnh trên hàng rào",
        _ => CatAd + "/Chữ 3D",
    };

    /// <summary>
    /// Non-finite input returns the default instead of clamping. Math.Max keeps the upper bound at
    /// or above lo, so a bound that collapses, such as a bevel limit of Depth/2, cannot invert the
    /// range. Examples: Clamp(25, 0.05, 20, 0.8) gives 20, and Clamp(NaN, ...) gives 0.8. The
    /// default is rounded as well.
    /// </summary>
    public static double Clamp(double v, double lo, double hi, double def, int digits = 3)
        => Math.Round(double.IsFinite(v) ? Math.Clamp(v, lo, Math.Max(lo, hi)) : def, digits);

    /// <summary>Dòng chữ trên biển/chữ 3D: cắt khoảng trắng từng dòng, bỏ dòng trống, tối đa 4 dòng,
    /// dài tối đa 200 ký tự; rỗng thì trả mặc định.</summary>
    public static string CleanText(string? s, string def)
    {
        // Every line-ending style is converted to \n first, so the split below sees CRLF and lone
        // CR the same way.
        s = (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Empty lines are dropped before Take(4), so blank lines do not use up the four-line
        // limit.
        var lines = s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(4).ToArray();
        s = string.Join("\n", lines);
        // The cut happens after joining, so the \n separators count toward the 200 characters.
        // FormC composition runs after the cut and can only shorten the string further.
        if (s.Length > 200) s = s[..200];
        s = s.Normalize(NormalizationForm.FormC);
        // Input that is null or only whitespace returns def.
        return s.Length > 0 ? s : def;
    }

    /// <summary>Dấu ổn định (12 ký tự hex của SHA1 trên JSON tham số đã chuẩn hoá), đăng ký tham số
    /// và trả id "@p:&lt;loại&gt;:&lt;dấu&gt;".</summary>
    public static string LibIdOf(SiteParamDoc p)
    {
        // Normalizing first makes equivalent inputs serialize, and therefore hash, the same way.
        // Note that this changes the caller's object.
        p.Normalize();
        var json = p.ToJson();
        // Takes the first 12 hex digits (48 bits) of the SHA1 of the UTF-8 JSON, in lower case.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(json)))[..12].ToLowerInvariant();
        var lib = Prefix + p.Kind + ":" + hash;
        // The first registration of an id is kept. Registering the same id again does not replace
        // the stored copy.
        lock (_lock) if (!_reg.ContainsKey(lib)) _reg[lib] = p.Clone();
        return lib;
    }

    /// <summary>Bản sao tham số đã đăng ký cho dấu (null: không phải dấu tham số hoặc chưa đăng ký).</summary>
    public static SiteParamDoc? TryGet(string? lib)
    {
        if (!IsParamLib(lib)) return null;
        // Returns null for ids without the prefix and for ids that were never registered.
        lock (_lock) return _reg.TryGetValue(lib!, out var p) ? p.Clone() : null;
    }

    /// <summary>Tên mặc định của biến thể, ví dụ "Chữ 3D ...", "Ảnh ...", "Tốp 6 công nhân (2 x 3)",
    /// "Camera ... 4 MP", "Kim thu sét Franklin (Rp 55 m)", tên loại tủ điện.</summary>
    public static string DefaultName(SiteParamDoc p)
    {
        // Line breaks become spaces, and text longer than 24 characters is cut to 24 followed by
        // "...".
        if (p.Kind == "text3d" && p.Text != null)
        {
            var one = p.Text.Text.Replace('\n', ' ');
            return "Chữ 3D " + (one.Length > 24 ? one[..24] + "..." : one);
        }
        if (p.Kind == "decor")
        {
            var n = p.Decor?.ImgName;
            if (!string.IsNullOrEmpty(n))
            {
                // A name that starts with the 8-character "Camera: " prefix loses that prefix; any
                // other name is reduced to its file name without extension. An empty name falls
                // through to the kind name.
                var ta = n!.StartsWith("Camera: ", StringComparison.Ordinal) ? n[8..] : Path.GetFileNameWithoutExtension(n);
                return "Ảnh " + (ta.Length > 24 ? ta[..24] + "..." : ta);
            }
        }
        if (p.Kind == "person" && p.Person is { } pe)
            return pe.Count <= 1 ? pe.RoleName : $"Tốp {pe.Count} {pe.RoleName.ToLower(Vn)} ({pe.Rows} x {pe.Cols})";
        if (p.Kind == "camera" && p.Camera is { } ca)
            return "Camera " + SiteCameraParam.TypeShort(ca.Type) + (ca.Mp > 0 ? " " + N(ca.Mp, ca.Mp % 1 == 0 ? 0 : 1) + " MP" : "");
        if (p.Kind == "rod" && p.Rod is { } ro)
            return (ro.IsEse ? "Kim thu sét ESE" : "Kim thu sét Franklin") + " (Rp " + N(ro.Rp, 0) + " m)";
        if (p.Kind == "elec" && p.Elec is { } ec)
            return SiteElecParam.TypeName(ec.Type);
        return p.KindName;
    }

    /// <summary>Rig một biến thể: cụm (kind "cluster") với Bbox theo từng loại.
    /// Khớp chỉ có ở cổng: cổng trượt 1 khớp slide (canh_truot, mét); cổng xếp mỗi bên một khớp
    /// fold (% mở, lá gập tối đa 84 độ); cổng mở 2 khớp rot (canh_trai/canh_phai, 0..110 độ).</summary>
    public static RigDocument RigOf(SiteParamDoc p)
    {
        // The Id comes from LibIdOf, so building a rig also normalizes p and registers it.
        var r = new RigDocument { Id = LibIdOf(p), Name = DefaultName(p), Kind = "cluster", Category = CategoryOf(p.Kind),
                                  Origin = [0, 0, 0] };
        if (p.Kind == "gate" && p.Gate is { } g)
        {
            // Fold builds one side's fold data: leaf count, leaf width, the fixed 84° maximum, and
            // a direction of -1 for the left side or +1 for the right.
            JsonElement Fold(int an, int dir) => JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["n"] = an, ["w"] = Math.Round(g.LeafW, 4), ["max"] = 84.0, ["dir"] = dir, ["side"] = 1,
            });
            // Height is the larger of the post height and the top. A sign on the face sits on the
            // gate height H; any other top sits on the posts. With no top, the height is the post
            // height.
            var hw = g.W; var ht = Math.Max(g.PostHEff, g.Top == "none" ? 0 : (g.SignOnFace ? g.H + g.TopH : g.PostHEff + g.TopH));
            // When a footing exists, the half-width margin uses the wider of post and footing.
            var hph = g.PostW; var hfh = g.FootEff ? Math.Max(hph, g.FootWEff) : hph;
            var hdepth = g.SignOnFace ? hph / 2 + g.TopD : Math.Max(hph, g.TopD) / 2;
            // Positive Z depth covers the post or top plus 0.2 m. For folding gates it must also
            // hold leaves swung to 84°, for example LeafW 1 gives 0.995 + 0.05 = 1.045 m.
            var hh = Math.Max(Math.Max(hph, g.TopD) / 2 + 0.2, hfh / 2);
            if (g.IsFold) hh = Math.Max(hh, g.LeafW * Math.Sin(Math.PI * 84 / 180) + 0.05);
            r.Bbox = new RigBox
            {
                Min = [-hw / 2 - hph / 2 - hfh / 2, g.FootEff ? -g.FootHEff : 0, -hdepth],
                Max = [hw / 2 + hph / 2 + hfh / 2 + (g.Type == "slide" ? g.LeafW : 0), ht, hh],
            };
            // The slide joint travels from 0 to LeafW metres along +X.
            if (g.Type == "slide")
                r.Parts.Add(new RigPart { Id = "Cánh trượt", Name = "Cánh trượt (m)", Node = "canh_truot",
                                          Joint = "slide", Axis = [1, 0, 0], Min = 0, Max = Math.Round(g.LeafW, 3), Init = 0 });
            else if (g.IsFold)
            {
                r.Parts.Add(new RigPart { Id = "Cánh trái", Name = "Cánh trái (% mở, xếp vào trong)", Node = "canh_trai",
                                          Joint = "fold", Axis = [0, 1, 0], Min = 0, Max = 100, Init = 0,
                                          Extra = new() { ["fold"] = Fold(g.FoldLeft, -1) } });
                // The right fold joint is added only when the right side has leaves; the left
                // joint is always added.
                if (g.FoldRight > 0)
                    r.Parts.Add(new RigPart { Id = "Cánh phải", Name = "Cánh phải (% mở, xếp vào trong)", Node = "canh_phai",
                                              Joint = "fold", Axis = [0, 1, 0], Min = 0, Max = 100, Init = 0,
                                              Extra = new() { ["fold"] = Fold(g.FoldRight, 1) } });
            }
            else
            {
                // The two rotation axes have opposite signs, so a positive angle opens both leaves
                // inward.
                r.Parts.Add(new RigPart { Id = "Cánh trái", Name = "Cánh trái (độ, mở vào trong)", Node = "canh_trai",
                                          Joint = "rot", Axis = [0, -1, 0], Min = 0, Max = 110, Init = 0 });
                r.Parts.Add(new RigPart { Id = "Cánh phải", Name = "Cánh phải (độ, mở vào trong)", Node = "canh_phai",
                                          Joint = "rot", Axis = [0, 1, 0], Min = 0, Max = 110, Init = 0 });
            }
        }
        else if (p.Kind == "person" && p.Person is { } pn)
        {
            // Half the group's width is half the span between outer columns plus 0.35 m of body.
            // For 3 columns with a 1 m gap: 2 × 1 / 2 + 0.35 = 1.35.
            var sx = (pn.Cols - 1) * pn.Gap / 2 + 0.35;
            var sy = (pn.Rows - 1) * pn.Gap / 2 + 0.35;
            r.Bbox = new RigBox { Min = [-sx, 0, -sy - 0.3], Max = [sx, pn.H + 0.06, sy + 0.2] };
        }
        else if (p.Kind == "camera" && p.Camera is { } ca)
        {
            // A wall camera's box is shallower and starts 0.4 m below the mount height. A pole
            // camera's box runs from the ground.
            var bsy = ca.Mount == "wall" ? 0.32 : 0.46;
            r.Bbox = new RigBox { Min = [-0.16, ca.Mount == "wall" ? Math.Max(0, ca.H - 0.4) : 0, -bsy], Max = [0.16, ca.H + 0.12, 0.16] };
        }
        else if (p.Kind == "rod" && p.Rod is { } ro)
        {
            // Guyed rods of 6 m or more widen the box to the guy spread: H 10 gives (10 - 0.66) ×
            // 0.4 = 3.736, plus 0.2 = 3.936. The spread is never below 2.0, so the radius is at
            // least 2.2. All other rods use 0.35.
            var ro_r = ro.Guy && ro.H >= 6 ? Math.Max(2.0, (ro.H - 0.66) * 0.4) + 0.2 : 0.35;
            r.Bbox = new RigBox { Min = [-ro_r, 0, -ro_r], Max = [ro_r, ro.H, ro_r] };
        }
        else if (p.Kind == "elec" && p.Elec is { } ec)
        {
            var w = ec.W / 2 + 0.06;
            var out_ = ec.D + (ec.Mount == "floor" ? 0.10 : 0.04);
            // Floor cabinets reach 0.12 m above the cabinet. Hanging or pole cabinets also reach
            // 0.15 m above Top when a drop cable or pole exists.
            var top = ec.Mount == "floor" ? ec.Elev + ec.H + 0.12
                      : Math.Max(ec.Elev + ec.H + 0.12, ec.Drop || ec.Mount == "pole" ? ec.Top + 0.15 : 0);
            // Only hanging cabinets lift the box bottom, to 0.05 m below the cabinet base.
            var bot = ec.Mount == "hang" ? Math.Max(0, ec.Elev - 0.05) : 0;
            var zb = ec.Mount == "pole" ? 0.12 : (ec.Mount == "floor" ? 0.10 : 0.04);
            r.Bbox = new RigBox { Min = [-w, bot, -out_], Max = [w, top, zb] };
        }
        else if (p.Kind == "decor" && p.Decor is { } d)
        {
            var hasLamp = d.LampNEff > 0;
            var lTop = d.LampSide != "bottom";
            var frameW = d.FrameW;
            // The picture's back sits at Z 0. The box extends toward -Z by the offset, 0.04 m,
            // and, when lamps exist, the arm reach plus 0.15 m.
            var lz1 = -(d.Off + 0.04 + (hasLamp ? d.Arm + 0.15 : 0));
            r.Bbox = new RigBox
            {
                Min = [-d.W / 2 - frameW, Math.Max(0, d.Elev - frameW - (hasLamp && !lTop ? 0.35 : 0)), lz1],
                Max = [d.W / 2 + frameW, d.Elev + d.H + frameW + (hasLamp && lTop ? 0.40 : 0), 0],
            };
        }
        return r;
    }

    /// <summary>JSON thư viện cho viewer (url, tên, rig, proc) của dấu "@p:...";
    /// null khi dấu chưa đăng ký.</summary>
    public static string? LibJson(string? lib)
    {
        var p = TryGet(lib);
        // Non-parametric or unregistered ids return null.
        if (p == null) return null;
        var rig = RigOf(p);
        var proc = BuildProc(p);
        return new JsonObject { ["url"] = lib, ["name"] = rig.Name, ["kind"] = "cluster",
                                ["rig"] = JsonNode.Parse(rig.ToJsJson()), ["proc"] = proc }.ToJsonString();
    }

    /// <summary>Hình học giải tích cho viewer theo từng loại, dựng từ tham số.</summary>
    public static JsonObject BuildProc(SiteParamDoc p)
    {
        // p is normalized in place before any value is read.
        p.Normalize();
        if (p.Kind == "gate" && p.Gate is { } g)
        {
            var top = new JsonObject { ["kind"] = g.Top, ["h"] = g.TopH, ["d"] = g.TopD, ["color"] = g.TopColor };
            if (g.Top == "sign")
            {
                // The side panels are written only when their effective width is positive.
                if (g.SignSideEff > 0)
                    top["side"] = new JsonObject { ["w"] = g.SignSideEff, ["color"] = g.SignSideColorEff };
                if (!string.IsNullOrWhiteSpace(g.SignText))
                {
                    // Chữ rộng quá 90% khoảng chữ thì thu nhỏ cho vừa biển.
                    var span = g.SignTextSpan;
                    // The outline is generated at 45% of the sign height. For a span of 4 m and an
                    // outline 5 m wide, the scale is 3.6 / 5 = 0.72.
                    var oz = SiteTextOutline.Get(g.SignText, g.SignFont, g.SignBold, false, g.TopH * 0.45);
                    var sc3 = oz.Width > span * 0.9 ? span * 0.9 / oz.Width : 1.0;
                    top["contours"] = SiteTextOutline.ToJson(oz.Contours, sc3);
                    top["textColor"] = g.SignTextColor;
                    // Text depth is 3% of the sign height, kept within 0.01..0.05 m: TopH 1 gives
                    // 0.03.
                    top["textDepth"] = Math.Round(Math.Min(0.05, Math.Max(0.01, g.TopH * 0.03)), 3);
                    top["led"] = g.SignLed.ToProc();
                }
                var sLogos = new JsonArray();
                // Each logo is added only when ViewerUrl resolves it, the left logo first and then
                // the right one.
                if (g.LogoL != null)
                {
                    var uL = SiteDecalStore.ViewerUrl(g.LogoL);
                    if (uL != null)
                        sLogos.Add(new JsonObject { ["url"] = uL, ["aspect"] = SiteGateParam.AspectOf(g.LogoLPx, g.LogoLPy), ["at"] = "left" });
                }
                if (g.Logo != null)
                {
                    var u1 = SiteDecalStore.ViewerUrl(g.Logo);
                    if (u1 != null)
                        sLogos.Add(new JsonObject { ["url"] = u1, ["aspect"] = SiteGateParam.AspectOf(g.LogoPx, g.LogoPy), ["at"] = "right" });
                }
                if (sLogos.Count > 0) top["logos"] = sLogos;
            }
            // Roof tops get a fixed 0.6 overhang, the same margin TechText adds to the roof depth
            // and twice on the roof width.
            if (g.Top == "roof") top["over"] = 0.6;
            var post = new JsonObject { ["w"] = g.PostW, ["h"] = g.PostHEff, ["color"] = g.PostColor, ["kind"] = g.PostKindEff };
            if (g.FootEff) post["foot"] = new JsonObject { ["w"] = g.FootWEff, ["h"] = g.FootHEff };
            var leaf = new JsonObject { ["style"] = g.LeafStyle, ["color"] = g.LeafColor, ["frame"] = g.FrameColor };
            if (g.LeafStyle == "band") leaf["band"] = new JsonObject { ["stripe"] = g.StripeColorEff, ["mid"] = g.MidColorEff };
            var fr = new JsonObject { ["kind"] = "gate", ["v"] = 2, ["type"] = g.Type, ["w"] = g.W, ["h"] = g.H,
                                      ["post"] = post, ["leaf"] = leaf, ["top"] = top };
            // Fold data is sent only for folding gates, using the effective leaf count.
            if (g.IsFold) fr["fold"] = new JsonObject { ["n"] = g.LeavesEff, ["max"] = 84.0 };
            return fr;
        }
        if (p.Kind == "decor" && p.Decor is { } d)
        {
            var b = new JsonObject { ["kind"] = "decor", ["v"] = 1, ["w"] = d.W, ["h"] = d.H, ["elev"] = d.Elev, ["off"] = d.Off };
            // A frame 2 mm wide or less is left out; TechText uses the same threshold.
            if (d.FrameW > 0.002)
                b["frame"] = new JsonObject { ["w"] = d.FrameW, ["color"] = d.FrameColor };
            if (d.HasImg)
            {
                var du = SiteDecalStore.ViewerUrl(d.Img);
                if (du != null) b["img"] = new JsonObject { ["url"] = du, ["aspect"] = SiteGateParam.AspectOf(d.ImgPx, d.ImgPy), ["fit"] = d.Fit, ["bg"] = d.Bg };
            }
            if (d.LampNEff > 0)
                b["light"] = new JsonObject { ["n"] = d.LampNEff, ["side"] = d.LampSide, ["arm"] = d.Arm,
                                              ["color"] = d.LampColor, ["power"] = d.Power };
            return b;
        }
        if (p.Kind == "person" && p.Person is { } pe)
        {
            var pr = new JsonObject { ["kind"] = "person", ["v"] = 1, ["role"] = pe.Role, ["roleName"] = pe.RoleName,
                                      ["h"] = pe.H, ["pose"] = pe.Pose, ["head"] = pe.Head, ["sleeve"] = pe.Sleeve,
                                      ["vest"] = pe.Vest, ["skin"] = pe.Skin, ["rows"] = pe.Rows, ["cols"] = pe.Cols,
                                      ["gap"] = pe.Gap, ["vary"] = pe.Vary,
                                      ["colors"] = new JsonObject { ["hat"] = pe.HatColor, ["shirt"] = pe.Shirt, ["pants"] = pe.Pants,
                                                                    ["vest"] = pe.VestColor, ["stripe"] = pe.StripeColor, ["boots"] = pe.Boots } };
            // The walk path is sent only when it is switched on. Each point is written as an x, y,
            // z array.
            if (pe.WalkPath is { } pw && pw.On)
                pr["walk"] = new JsonObject
                {
                    ["pts"] = new JsonArray(pw.Pts.Select(q => (JsonNode)new JsonArray(q[0], q[1], q[2])).ToArray()),
                    ["closed"] = pw.Closed, ["speed"] = pw.Speed, ["back"] = pw.Back,
                };
            return pr;
        }
        if (p.Kind == "camera" && p.Camera is { } ca)
        {
            return new JsonObject { ["kind"] = "camera", ["v"] = 1, ["type"] = ca.Type, ["mount"] = ca.Mount, ["h"] = ca.H,
                ["tilt"] = ca.Tilt, ["fov"] = ca.Fov, ["range"] = ca.Range, ["mp"] = ca.Mp, ["ir"] = ca.Ir,
                ["model"] = ca.Model, ["color"] = ca.Color, ["poleColor"] = ca.PoleColor, ["show3d"] = ca.Show3d };
        }
        if (p.Kind == "rod" && p.Rod is { } ro)
            return new JsonObject { ["kind"] = "rod", ["v"] = 1, ["type"] = ro.Type, ["h"] = ro.H, ["dt"] = ro.Dt,
                ["level"] = ro.Level, ["href"] = ro.Href, ["guy"] = ro.Guy, ["model"] = ro.Model,
                ["mastColor"] = ro.MastColor, ["rp"] = ro.Rp };
        if (p.Kind == "elec" && p.Elec is { } ec)
            return new JsonObject { ["kind"] = "elec", ["v"] = 1, ["type"] = ec.Type, ["typeName"] = SiteElecParam.TypeName(ec.Type),
                ["mount"] = ec.Mount, ["w"] = ec.W, ["h"] = ec.H, ["d"] = ec.D, ["elev"] = ec.Elev, ["top"] = ec.Top,
                ["kw"] = ec.Kw, ["model"] = ec.Model, ["color"] = ec.Color, ["drop"] = ec.Drop };
        // LED board text is flattened to one line for the viewer.
        if (p.Kind == "ledboard" && p.Board is { } bd)
            return new JsonObject { ["kind"] = "ledboard", ["v"] = 1, ["w"] = bd.W, ["h"] = bd.H,
                ["mount"] = bd.Mount, ["elev"] = bd.Elev, ["text"] = bd.Text.Replace('\n', ' '), ["mode"] = bd.Mode,
                ["color"] = bd.Color, ["bg"] = bd.Bg, ["speed"] = bd.Speed, ["font"] = bd.Font, ["bold"] = bd.Bold, ["power"] = bd.Power };
        // Every kind not matched above is built as 3D text from p.Text.
        var t = p.Text!;
        // The outline is built at the cap height t.H, so the contours are written at scale 1.0.
        var oz3 = SiteTextOutline.Get(t.Text, t.Font, t.Bold, t.Italic, t.H);
        return new JsonObject
        {
            ["kind"] = "text3d", ["v"] = 1, ["contours"] = SiteTextOutline.ToJson(oz3.Contours, 1.0),
            ["depth"] = t.Depth, ["bevel"] = t.Bevel, ["face"] = t.Face, ["side"] = t.Side, ["led"] = t.Led.ToProc(),
            ["stand"] = new JsonObject { ["kind"] = t.Stand, ["h"] = t.StandH, ["color"] = t.StandColor },
        };
    }

    // ---- thông tin thiết bị: kích thước + khối lượng/số lượng, mỗi dòng một ý ---
    public static string N(double v, int d = 2) => v.ToString("N" + d.ToString(CultureInfo.InvariantCulture), Vn);

    /// <summary>
    /// Normalizes p, then builds one sentence per list entry and joins them with \n. A kind whose
    /// parameters are missing yields an empty string.
    /// </summary>
    public static string TechText(SiteParamDoc p)
    {
        p.Normalize();
        var L = new List<string>();
        if (p.Kind == "text3d" && p.Text != null)
        {
            var t = p.Text; var o = SiteTextOutline.Get(t.Text, t.Font, t.Bold, t.Italic, t.H);
            // Only non-whitespace characters are counted as letters.
            var n = t.Text.Count(c => !char.IsWhiteSpace(c));
            L.Add($"Chữ 3D \"{t.Text.Replace('\n', ' ')}\": {n} ký tự, phông {o.FontUsed}{(t.Bold ? " đậm" : "")}{(t.Italic ? " nghiêng" : "")}.");
            L.Add($"Khối chữ rộng {N(o.Width, 2)} m, cao {N(o.Height, 2)} m (chữ hoa cao {N(t.H, 2)} m), dày {N(t.Depth, 3)} m.");
            // The volume is the outline area times the depth; the bevel is not subtracted.
            L.Add($"Diện tích mặt chữ {N(o.Area, 2)} m² (ước tính theo đường viền), thể tích khối chữ {N(o.Area * t.Depth, 3)} m³.");
            switch (t.Led.Mode)
            {
                case "face": L.Add($"LED mặt chữ: {N(o.Area, 2)} m² mặt chữ phát sáng."); break;
                case "edge": L.Add($"LED viền mặt chữ: khoảng {N(o.Perimeter, 1)} m dây LED dọc mép chữ."); break;
                case "halo": L.Add($"LED hắt sau chữ: dải LED sau lưng chữ dài khoảng {N(o.Perimeter, 1)} m."); break;
                // The base bar runs the text width plus the larger of 0.1 m and 20% of H: width 3
                // and H 0.8 give 3 + 0.16 = 3.16 m.
                case "base": L.Add($"LED dải chân chữ: thanh đèn dài khoảng {N(o.Width + Math.Max(0.1, t.H * 0.2), 2)} m."); break;
            }
            if (t.Stand == "plinth") L.Add($"Bệ chữ bê tông cao {N(t.StandH, 2)} m.");
            else if (t.Stand == "frame") L.Add($"Khung thép đỡ chữ, chân cao {N(t.StandH, 2)} m.");
        }
        else if (p.Kind == "gate" && p.Gate is { } g)
        {
            var sub = g.Type switch { "slide" => "Cổng trượt 1 cánh", "fold" => $"Cổng xếp {g.LeavesEff} cánh (trái {g.FoldLeft}, phải {g.FoldRight})", _ => "Cổng mở 2 cánh vào trong" };
            L.Add($"{sub}, thông thuỷ {N(g.W, 2)} x {N(g.H, 2)} m.");
            L.Add($"Cánh: {g.LeafN} cánh {N(g.LeafW, 2)} x {N(g.LeafH, 2)} m, tổng {N(g.LeafN * g.LeafW * g.LeafH, 2)} m² ({LeafStyleName(g.LeafStyle).ToLower(Vn)}).");
            if (g.IsFold)
            {
                // khi xếp, lá gập tới 84 độ: ló vào trong W*sin(84°), chiếm sát trụ n*W*cos(84°).
                double ceil = Math.Sin(Math.PI * 84 / 180);
                // Uses the side with more leaves: leaves × LeafW × cos 84° + 0.06. Three 1 m
                // leaves give 3 × 0.1045 + 0.06 ≈ 0.37 m.
                var proj = Math.Max(g.FoldLeft, g.FoldRight) * g.LeafW * Math.Cos(Math.PI * 84 / 180) + 0.06;
                L.Add($"Xếp gọn: mỗi bên chiếm khoảng {N(proj, 2)} m sát trụ, ló vào trong {N(g.LeafW * ceil, 2)} m (chừa chỗ, không đặt vật cản).");
            }
            L.Add(g.IsTruss
                ? $"Trụ giàn: 2 trụ {N(g.PostW, 2)} x {N(g.PostW, 2)} m, cao {N(g.PostHEff, 2)} m (4 thanh cánh ống, thanh bụng zic zắc)."
                : $"Trụ cổng: 2 trụ {N(g.PostW, 2)} x {N(g.PostW, 2)} m, cao {N(g.PostHEff, 2)} m.");
            if (g.FootEff)
                L.Add($"Đế bê tông: 2 khối {N(g.FootWEff, 2)} x {N(g.FootWEff, 2)} x {N(g.FootHEff, 2)} m, tổng {N(2 * g.FootWEff * g.FootWEff * g.FootHEff, 3)} m³; bản mã chân trụ, 4 bu lông.");
            // The rail covers the opening, the parked leaf and 0.4 m extra.
            if (g.Type == "slide") L.Add($"Ray trượt dài khoảng {N(g.W + g.LeafW + 0.4, 2)} m.");
            if (g.IsFold) L.Add($"Ray dẫn hướng âm sàn dài {N(g.W, 2)} m.");
            if (g.Top == "sign")
            {
                var sp = g.SignSpan;
                L.Add($"{(g.SignOnFace ? "Biển tên treo trước trụ" : "Dầm biển tên")} {N(sp, 2)} x {N(g.TopH, 2)} m, mặt biển {N(sp * g.TopH, 2)} m²"
                    + (g.SignSideEff > 0 ? $" (3 ô: 2 ô bên {N(g.SignSideEff, 2)} m, ô giữa {N(sp - 2 * g.SignSideEff, 2)} m)." : "."));
                if (!string.IsNullOrWhiteSpace(g.SignText)) L.Add($"Chữ trên biển: \"{g.SignText.Replace('\n', ' ')}\"{(g.SignLed.Mode != "none" ? ", có LED" : "")}.");
                if (g.LogoL != null) L.Add($"Logo trái: {g.LogoLName ?? g.LogoL} ({g.LogoLPx} x {g.LogoLPy} điểm ảnh).");
                if (g.Logo != null) L.Add($"Logo phải: {g.LogoName ?? g.Logo} ({g.LogoPx} x {g.LogoPy} điểm ảnh).");
            }
            else if (g.Top == "roof")
                L.Add($"Mái che cổng rộng {N(g.W + 2 * g.PostW + 1.2, 2)} m, sâu {N(g.TopD + 0.6, 2)} m.");
            L.Add(g.IsFold
                ? "Đóng, mở cổng: nút Đóng, Mở trái, Mở phải, Mở hết bên dưới hoặc tab Tư thế đặt (% mở từng bên); mở theo ngày 4D: tab Theo tiến độ."
                : "Mở, đóng cổng: tab Tư thế đặt; mở theo ngày 4D: tab Theo tiến độ.");
        }
        else if (p.Kind == "decor" && p.Decor is { } d)
        {
            L.Add($"Ảnh trên hàng rào {N(d.W, 2)} x {N(d.H, 2)} m, diện tích in {N(d.W * d.H, 2)} m², đáy ảnh cao {N(d.Elev, 2)} m, lưng cách mặt rào {N(d.Off, 3)} m.");
            if (d.FrameW > 0.002) L.Add($"Viền khung {N(d.FrameW * 1000, 0)} mm, dài {N(2 * (d.W + d.H) + 4 * d.FrameW, 2)} m; tấm nền {N(d.W, 2)} x {N(d.H, 2)} m.");
            if (!d.HasImg)
                L.Add("Chưa có ảnh: bấm Chọn ảnh (ảnh phối cảnh, render) hoặc Từ camera Sets.");
            else
            {
                L.Add($"Ảnh: {d.ImgName ?? d.Img} ({d.ImgPx} x {d.ImgPy} điểm ảnh), {SiteDecorParam.FitName(d.Fit)}.");
                if (d.Dpi is { } dpi)
                    L.Add($"In ra khổ thật được khoảng {N(dpi, 0)} điểm ảnh mỗi inch"
                        + (dpi < 20 ? " (thấp, ảnh sẽ vỡ hạt khi đứng gần: dùng ảnh lớn hơn)." : dpi < 30 ? " (đủ xem từ xa trên 5 m)." : " (đủ in biển ngoài trời)."));
                if (d.Cam != null) L.Add($"Chụp từ góc nhìn \"{d.Cam.Name}\" của Sets > Camera (Chụp lại: theo khung, mô hình, tiến độ mới).");
            }
            int dn = d.LampNEff;
            if (dn > 0)
                L.Add($"Đèn pha LED chiếu ảnh: {dn} đèn x {N(d.Watt, 0)} W = {N(dn * d.Watt, 0)} W, {(d.LampSide == "bottom" ? "dưới ảnh chiếu lên" : "trên ảnh chiếu xuống")}, tay vươn {N(d.Arm, 2)} m. " +
                      "Ban đêm (bảng Môi trường) đèn bật, ảnh sáng theo vệt đèn.");
            else
                L.Add("Không có đèn chiếu ảnh: ban đêm ảnh tối theo trời.");
            L.Add("Vẽ khung: bấm 2 góc chéo trên mặt rào (tường) trong vùng 3D, ảnh tự vừa khung.");
        }
        else if (p.Kind == "ledboard" && p.Board is { } b)
        {
            L.Add($"Bảng LED {N(b.W, 2)} x {N(b.H, 2)} m, diện tích {N(b.W * b.H, 2)} m².");
            L.Add($"Quy ra module P10 (0,32 x 0,16 m): {b.ModX} x {b.ModY} = {b.ModX * b.ModY} module.");
            L.Add(b.Mount == "posts" ? $"Đứng trên trụ, đáy bảng cao {N(b.Elev, 2)} m." : $"Gắn tường, hàng rào, đáy bảng cao {N(b.Elev, 2)} m.");
            L.Add(b.Mode == "marquee" ? $"Chạy chữ \"{b.Text}\", {N(b.Speed, 1)} m/s." : $"Chữ đứng yên \"{b.Text}\".");
        }
        else if (p.Kind == "person" && p.Person is { } pe)
        {
            L.Add($"{pe.RoleName}: cao {N(pe.H, 2)} m, {SitePersonParam.PoseName(pe.Pose)}, {SitePersonParam.HeadName(pe.Head)}"
                + (pe.Vest ? ", áo phản quang 2 dải." : "."));
            // The footprint matches RigOf: the span between outer people plus 0.35 m on each side,
            // that is (cols - 1) × gap + 0.7.
            if (pe.Count > 1) L.Add($"Tốp {pe.Count} người: {pe.Rows} hàng x {pe.Cols} người, cách nhau {N(pe.Gap, 1)} m, chiếm khoảng {N((pe.Cols - 1) * pe.Gap + 0.7, 1)} x {N((pe.Rows - 1) * pe.Gap + 0.7, 1)} m"
                    + (pe.Vary ? " (lệch nhẹ hướng, chỗ đứng cho tự nhiên)." : "."));
            if (pe.WalkPath is { } wp)
            {
                // One pass takes length divided by speed; a speed of zero reports 0 seconds.
                var len = wp.Length; var dur = wp.Speed > 0 ? len / wp.Speed : 0.0;
                L.Add($"{(wp.On ? "Đi theo tuyến " : "Có tuyến đi (đang tắt) ")}{N(len, 1)} m"
                    + (wp.Closed ? " khép kín" : wp.Back ? ", tới cuối quay lại" : ", tới cuối về đầu")
                    + $", {N(wp.Speed, 1)} m/giây: {(wp.Closed || !wp.Back ? "1 vòng" : "1 lượt")} khoảng {N(dur, 0)} giây khi diễn hoạt 4D (ngoài 4D đứng ở chỗ đặt).");
            }
            L.Add("Màu mũ theo vai trò là bộ màu đặt sẵn, đổi được từng màu. Nhóm thư viện: Người (VG, bộ lọc chọn).");
        }
        else if (p.Kind == "camera" && p.Camera is { } ca)
        {
            L.Add($"Camera {SiteCameraParam.TypeName(ca.Type)} {N(ca.Mp, ca.Mp % 1 == 0 ? 0 : 1)} MP"
                + $"{(ca.Model.Length > 0 ? " (" + ca.Model + ")" : "")}, "
                + (ca.Mount == "wall" ? $"gắn tường, hàng rào ở cao {N(ca.H, 2)} m." : $"trên cột riêng cao {N(ca.H, 2)} m, tay vươn 0,32 m."));
            // Fixed cameras report a fan-shaped area; PTZ cameras report a full circle.
            L.Add(!ca.IsPtz
                ? $"Góc nhìn ngang {N(ca.Fov, 0)}°, chúc {N(ca.Tilt, 0)}°, tầm quan sát {N(ca.Range, 0)} m{(ca.Ir ? " (hồng ngoại ban đêm)" : "")}: quạt {N(ca.Area, 0)} m²."
                : $"Xoay quét 360°, tầm quan sát {N(ca.Range, 0)} m{(ca.Ir ? " (hồng ngoại ban đêm)" : "")}: vùng quan sát tròn {N(ca.Area, 0)} m².");
            // The blind zone is reported only for fixed cameras, and only when it exceeds 0.05 m.
            if (!ca.IsPtz && ca.Near > 0.05)
                L.Add($"Vùng sát chân cột không thấy: khoảng {N(ca.Near, 1)} m (giảm bằng cách chúc thêm hoặc hạ cao lắp).");
            L.Add("Mặt bằng: quạt vùng quan sát (VG, tab Ghi chú, Vùng quan sát camera). Nút Nhìn qua camera: xem đúng khung hình camera trong vùng 3D.");
        }
        else if (p.Kind == "rod" && p.Rod is { } ro)
        {
            L.Add((ro.IsEse ? $"Kim thu sét phát tia tiên đạo sớm (ESE), dT = {N(ro.DL, 0)} µs" : "Kim thu sét Franklin")
                + (ro.Model.Length > 0 ? " (" + ro.Model + ")" : "") + $", đỉnh kim cao {N(ro.H, 2)} m.");
            L.Add($"Mặt cần bảo vệ cao {N(ro.Href, 2)} m: đỉnh kim cao hơn mặt đó h = {N(ro.Hp, 2)} m.");
            // An Rp of 0 or less is reported as the tip being less than 2 m above the protected
            // level.
            L.Add(ro.Rp > 0
                ? $"Cấp bảo vệ {SiteRodParam.LevelName(ro.Level)} (D = {N(ro.D, 0)} m): bán kính bảo vệ Rp = {N(ro.Rp, 1)} m (NF C 17-102, TCVN 9385:2012)."
                : "Đỉnh kim cao hơn mặt cần bảo vệ chưa tới 2 m: không tính được bán kính bảo vệ.");
            // Guy wires are mentioned under the same condition that widens the rig box.
            L.Add($"Cột thép ống 3 đoạn{(ro.Guy && ro.H >= 6 ? ", dây neo 3 hướng" : "")}, dây dẫn sét đồng dọc cột xuống hố tiếp địa (điện trở nối đất theo hồ sơ thiết kế).");
            L.Add("Mặt bằng: vòng tròn bảo vệ nét đứt đỏ (VG, tab Ghi chú, Vùng bảo vệ chống sét).");
        }
        else if (p.Kind == "elec" && p.Elec is { } ec)
        {
            L.Add($"{SiteElecParam.TypeName(ec.Type)} {N(ec.W * 1000, 0)} x {N(ec.H * 1000, 0)} x {N(ec.D * 1000, 0)} mm (rộng x cao x sâu)" +
                  $"{(ec.Model.Length > 0 ? ", " + ec.Model : "")}" +
                  $"{(ec.Kw > 0 ? ", phụ tải " + N(ec.Kw, ec.Kw % 1 == 0 ? 0 : 1) + " kW" : "")}.");
            // The wording depends on the mount; hanging cabinets mention the drop height only when
            // Drop is set.
            L.Add(ec.Mount == "floor" ? $"Đặt sàn trên bệ bê tông cao {N(ec.Elev, 2)} m."
                : ec.Mount == "hang" ? $"Treo lên cột, tường, hàng rào có sẵn, đáy tủ cao {N(ec.Elev, 2)} m" + (ec.Drop ? "; dây xuống từ cao " + N(ec.Top, 2) + " m." : ".")
                : $"Trên cột thép ống riêng cao {N(ec.Top, 2)} m, đáy tủ cao {N(ec.Elev, 2)} m" + (ec.Drop ? ", dây xuống từ đầu cột." : "."));
            L.Add("Tủ rải theo tuyến điện (tab Hàng rào, điện nước) gắn lên cột của tuyến; dời, xoay, nhân bản như thiết bị khác. Tờ cấp điện CĐ-01 có bảng thống kê tủ điện.");
        }
        return string.Join("\n", L);
    }

    /// <summary>
    /// An unknown leaf style is named as solid sheet.
    /// </summary>
    public static string LeafStyleName(string s) => s switch { "bar" => "Song sắt", "mesh" => "Lưới", "band" => "Dải màu, kính trên", _ => "Tôn kín" };

    public static readonly CultureInfo Vn = AnimNumConverter.Vn;
    /// <summary>
    /// Maps library ids to registered parameter sets. Every access goes through _lock.
    /// </summary>
    private static readonly Dictionary<string, SiteParamDoc> _reg = new();
    private static readonly object _lock = new();
}
