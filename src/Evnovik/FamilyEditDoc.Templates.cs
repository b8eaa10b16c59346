/*
 * Builds a new family document from a named template, choosing one of several layouts from the
 * template's Placement, BodyUp, Roof and VoidOnly flags. The template JSON's "planes" array is
 * read first into FamilyEditPlane records. One TemplateBuild object then gathers new planes,
 * dimensions and parameters into JSON arrays. Each layout branch ends with Finish on its body
 * list. Branches are tested from most to least specific, and anything not "sketch" or "hosted"
 * falls through to a box extruded along a driven plane's axis or along Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// Tài liệu họ mẫu tham số của trình soạn họ mẫu.
/// </summary>
public sealed partial class FamilyEditDoc
{
    /// <summary>
    /// Dựng tài liệu mới từ mẫu <paramref name="templateId"/>: mặt tham chiếu, kích thước, tham số và thân
    /// theo kiểu đặt của mẫu (vẽ phác, mái, tấm trần, lỗ khoét trong tường chủ, khối tự do).
    /// </summary>
    public static FamilyEditDoc NewFromTemplate(string templateId, string? name = null)
    {
        // The builder carries all shared state through the branches. An unknown template id makes
        // EvnovikTemplates.Get return null, and the "TV02" exception is thrown before any JSON is
        // read.
        var b = new TemplateBuild
        {
            name = name,
            t = EvnovikTemplates.Get(templateId) ?? throw new EvnovikException("TV02", "Không có mẫu \"" + templateId + "\" trong bản GalvoFen này."),
            tp = new List<FamilyEditPlane>(),
        };
        // If the JSON is not an object or has no "planes" array, tp stays empty. Non-object
        // entries are skipped by OfType. A plane counts as origin only when "origin" is a JSON
        // boolean true; a missing, string or false value gives false.
        if (JsonNode.Parse(b.t.Json) is JsonObject root && root["planes"] is JsonArray planeList)
        {
            foreach (var r in planeList.OfType<JsonObject>())
            {
                b.tp.Add(new FamilyEditPlane(
                    S(r["id"]), S(r["name"]), S(r["axis"]), S(r["ref"]), true,
                    r["origin"] is JsonValue ov && ov.TryGetValue(out bool isOrigin) && isOrigin,
                    S(r["driven"])));
            }
        }
        // Size item use in this method: Item1 feeds X or opening width, Item2 feeds Y or host
        // thickness, and Item3 feeds Z or opening height.
        var size = NewSizes(templateId);
        // The output arrays start empty so that each parameter and dimension added below appears
        // in call order.
        b.planes = new JsonArray();
        b.dims = new JsonArray();
        b.pars = new JsonArray();
        b.cols = new List<(string, double)>();
        b.nd = 0;

        // The roof test must come before the two looser "sketch" tests below. Otherwise a roof
        // template would take the panel or slab branch.
        if (b.t.Placement == "sketch" && b.t.BodyUp && b.t.Roof)
        {
            string z0 = b.OriginOf("z") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Z.");
            b.AddParam("t", "Bề dày", 100d);
            b.AddPlane("MatTren", "Mặt trên", "z");
            // Thickness is measured upward from the Z origin to MatTren, so the slab sits on the
            // origin plane.
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = z0, ["to"] = "MatTren", ["value"] = "t" });
            if (b.pars[0] is JsonObject thickness)
            {
                thickness["min"] = 1;
            }
            // An empty RoofSlopeParam means the template wants no slope parameter, so none is
            // added.
            if (b.t.RoofSlopeParam.Length > 0)
            {
                b.pars.Add(new JsonObject
                {
                    ["key"] = b.t.RoofSlopeParam, ["name"] = "Độ dốc", ["kind"] = "family", ["by"] = "instance",
                    ["data"] = "angle", ["group"] = "Mái", ["default"] = 30, ["min"] = 0.5, ["max"] = 80,
                    ["tip"] = "Độ dốc mặt mái (độ, đo từ mặt ngang) của mọi cạnh định dốc chưa đặt riêng ở Cạnh mái",
                });
            }
            if (b.t.RoofOverParam.Length > 0)
            {
                b.pars.Add(new JsonObject
                {
                    ["key"] = b.t.RoofOverParam, ["name"] = "Đua mái", ["kind"] = "family", ["by"] = "instance",
                    ["data"] = "length", ["group"] = "Mái", ["default"] = 0, ["min"] = 0, ["max"] = 5000,
                    ["tip"] = "Đua mái (đo ngang từ đường gối ra mép diềm) của mọi cạnh chưa đặt riêng ở Cạnh mái",
                });
            }
            // The profile is the literal string "sketch" rather than a corner list, so the outline
            // comes from what the user draws.
            var roofBodies = new JsonArray(new JsonObject
            {
                ["id"] = "Than", ["name"] = "Bản mái", ["kind"] = "solid", ["shape"] = "extrude",
                ["from"] = z0, ["to"] = "MatTren", ["profile"] = "sketch",
            });
            return b.Finish(roofBodies);
        }

        if (b.t.Placement == "sketch" && b.t.BodyUp)
        {
            string z0 = b.OriginOf("z") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Z.");
            // Same shape as the roof branch but with no roof parameters. Only the default
            // thickness and the body name differ.
            b.AddParam("t", "Bề dày tấm", 9d);
            b.AddPlane("MatTren", "Mặt trên", "z");
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = z0, ["to"] = "MatTren", ["value"] = "t" });
            if (b.pars[0] is JsonObject thickness)
            {
                thickness["min"] = 1;
            }
            var panelBodies = new JsonArray(new JsonObject
            {
                ["id"] = "Than", ["name"] = "Tấm trần", ["kind"] = "solid", ["shape"] = "extrude",
                ["from"] = z0, ["to"] = "MatTren", ["profile"] = "sketch",
            });
            return b.Finish(panelBodies);
        }

        // A plain sketch body grows downward: MatDuoi is dimensioned from below up to the Z
        // origin, so the top face stays on the origin plane.
        if (b.t.Placement == "sketch")
        {
            string z0 = b.OriginOf("z") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Z.");
            b.AddParam("t", "Bề dày", 120d);
            b.AddPlane("MatDuoi", "Mặt dưới", "z");
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "MatDuoi", ["to"] = z0, ["value"] = "t" });
            var slabBodies = new JsonArray(new JsonObject
            {
                ["id"] = "Than", ["name"] = "Thân", ["kind"] = "solid", ["shape"] = "extrude",
                ["from"] = "MatDuoi", ["to"] = z0, ["profile"] = "sketch",
            });
            return b.Finish(slabBodies);
        }

        if (b.t.Placement == "hosted")
        {
            // A hosted opening needs origin planes on all three axes, and each missing one throws
            // its own "MA01" message.
            string x0 = b.OriginOf("x") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương X.");
            string y0 = b.OriginOf("y") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Y.");
            string z0 = b.OriginOf("z") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Z.");

            // Returns a new array on each call because a System.Text.Json node can have only one
            // parent. Sharing one profile between the frame and void bodies would throw. The
            // corners run Trai/z0, Phai/z0, Phai/Dinh, Trai/Dinh, a rectangle whose bottom lies on
            // the Z origin.
            JsonArray OpeningProfile() => new JsonArray(
                new JsonArray("Trai", z0),
                new JsonArray("Phai", z0),
                new JsonArray("Phai", "Dinh"),
                new JsonArray("Trai", "Dinh"));

            // An empty HostParam falls back to the key "Tw", and every later formula uses this
            // same key.
            string hostParam = b.t.HostParam.Length > 0 ? b.t.HostParam : "Tw";
            b.AddParam("W", "Bề rộng lỗ", size.Item1);
            b.AddParam("H", "Chiều cao lỗ", size.Item3);
            b.pars.Add(new JsonObject
            {
                ["key"] = hostParam, ["name"] = "Bề dày tường chủ", ["kind"] = "family", ["by"] = "instance",
                ["data"] = "length", ["group"] = "Kích thước", ["default"] = size.Item2, ["min"] = 50, ["max"] = 2000,
                ["tip"] = "Lấy theo bề dày tường chủ khi đặt vào tường",
            });
            string voidFormula;
            if (b.t.VoidMarginParam.Length > 0)
            {
                // The default margin is scaled by 1000 and rounded to 6 places. A missing value
                // gives 0.02 → 20, and 0.01 would give 10.
                double margin = Math.Round(b.t.VoidMarginDefault.GetValueOrDefault(0.02) * 1000d, 6);
                b.pars.Add(new JsonObject
                {
                    ["key"] = b.t.VoidMarginParam, ["name"] = "Lề khối khoét", ["kind"] = "family", ["by"] = "type",
                    ["data"] = "length", ["group"] = "Kích thước", ["default"] = margin, ["min"] = 0, ["max"] = MaxUndo,
                    ["tip"] = "Khối khoét thò ra mỗi mặt tường chủ để cắt thủng chắc chắn (cửa nhôm 20 mm; cửa gỗ, cửa thép có nẹp che 10 mm)",
                });
                // With host key Tw and margin key M, Tv's formula becomes "Tw + 2 * M", one margin
                // on each wall face. Without a margin parameter, a fixed "Tw + 40 mm" is used
                // instead.
                voidFormula = hostParam + " + 2 * " + b.t.VoidMarginParam;
            }
            else
            {
                voidFormula = hostParam + " + 40 mm";
            }
            // Tv has no default because its value comes only from the formula.
            b.pars.Add(new JsonObject
            {
                ["key"] = "Tv", ["name"] = "Bề dày khối khoét", ["kind"] = "family", ["by"] = "instance",
                ["data"] = "length", ["group"] = "Kích thước", ["formula"] = voidFormula,
                ["tip"] = "Khối khoét dày hơn tường chủ một lề mỗi bên cho chắc thủng",
            });
            b.AddPlane("Trai", "Mép trái lỗ", "x");
            b.AddPlane("Phai", "Mép phải lỗ", "x");
            b.AddPlane("Dinh", "Đỉnh lỗ", "z");
            b.planes.Add(new JsonObject { ["id"] = "KhoetSau", ["name"] = "Khối khoét mặt sau", ["axis"] = "y", ["ref"] = "weak" });
            b.planes.Add(new JsonObject { ["id"] = "KhoetTruoc", ["name"] = "Khối khoét mặt trước", ["axis"] = "y", ["ref"] = "weak" });
            // W spans Trai to Phai, and the "eq" entry groups Trai, the X origin and Phai, so the
            // width is laid out about the origin.
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "Trai", ["to"] = "Phai", ["value"] = "W" });
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["eq"] = new JsonArray("Trai", x0, "Phai") });
            // H is measured upward from the Z origin, matching the bottom edge used by
            // OpeningProfile.
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = z0, ["to"] = "Dinh", ["value"] = "H" });
            // The void's depth planes are sized by Tv and grouped about the Y origin in the same
            // way as the width edges.
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "KhoetSau", ["to"] = "KhoetTruoc", ["value"] = "Tv" });
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["eq"] = new JsonArray("KhoetSau", y0, "KhoetTruoc") });

            var hostedBodies = new JsonArray();
            // VoidOnly templates get no frame. The Kd parameter, the KhuonSau/KhuonTruoc planes
            // and the solid are all skipped, while the void body is added in every case.
            if (!b.t.VoidOnly)
            {
                b.pars.Add(new JsonObject
                {
                    ["key"] = "Kd", ["name"] = "Bề dày khuôn", ["kind"] = "family", ["by"] = "type",
                    ["data"] = "length", ["group"] = "Kích thước", ["default"] = 100, ["min"] = 20, ["max"] = 2000,
                });
                b.planes.Add(new JsonObject { ["id"] = "KhuonSau", ["name"] = "Khuôn mặt sau", ["axis"] = "y", ["ref"] = "weak" });
                b.planes.Add(new JsonObject { ["id"] = "KhuonTruoc", ["name"] = "Khuôn mặt trước", ["axis"] = "y", ["ref"] = "weak" });
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "KhuonSau", ["to"] = "KhuonTruoc", ["value"] = "Kd" });
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["eq"] = new JsonArray("KhuonSau", y0, "KhuonTruoc") });
                hostedBodies.Add(new JsonObject
                {
                    ["id"] = "Than", ["name"] = "Khuôn", ["kind"] = "solid", ["shape"] = "extrude",
                    ["from"] = "KhuonSau", ["to"] = "KhuonTruoc", ["profile"] = OpeningProfile(),
                });
            }
            hostedBodies.Add(new JsonObject
            {
                ["id"] = "Khoet", ["name"] = "Khối khoét tường", ["kind"] = "void", ["shape"] = "extrude",
                ["from"] = "KhoetSau", ["to"] = "KhoetTruoc", ["profile"] = OpeningProfile(), ["cuts"] = "host",
            });
            return b.Finish(hostedBodies);
        }

        // Only the first template plane with a non-empty Driven value counts, and its axis becomes
        // the extrusion direction.
        b.driven = b.tp.FirstOrDefault(p => p.Driven.Length > 0);

        JsonArray Corner(string u, string v) => new JsonArray(u, v);

        string bodyFrom, bodyTo;
        if (b.driven != null)
        {
            b.ext = b.driven.Axis;
            bodyTo = b.driven.Id;
            // The start plane is the origin on the extrusion axis, else the first plane accepted
            // by IsExtPlane. If neither exists, the method throws.
            bodyFrom = b.OriginOf(b.ext) ?? b.tp.FirstOrDefault(b.IsExtPlane)?.Id
                ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương " + AxisName(b.ext) + ".");
        }
        else
        {
            b.ext = "z";
            bodyTo = b.OriginOf("z") ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương Z.");
            bodyFrom = "MatDay";
            b.AddPlane("MatDay", "Mặt đáy", "z");
            b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "MatDay", ["to"] = bodyTo, ["value"] = "h" });
        }

        var (axisU, axisV) = PairOf(b.ext);
        var pairs = new Dictionary<string, (string, string)>();
        foreach (string axis in new[] { axisU, axisV })
        {
            string origin = b.OriginOf(axis) ?? throw new EvnovikException("MA01", "Mẫu \"" + b.t.Name + "\" thiếu mặt gốc phương " + AxisName(axis) + ".");
            var names = NewNames(templateId, axis);
            // With "bottom" justification the height grows upward from the origin. The template's
            // name tuple supplies the top plane, key and label, and Item7 decides whether the
            // parameter is per instance.
            if (axis == "z" && b.t.ZJustDefault == "bottom")
            {
                var (top, topName, key, label, instance) = names is { } zn
                    ? (zn.Item3, zn.Item4, zn.Item5, zn.Item6, zn.Item7)
                    : ("MatTren", "Mặt trên", "h", "Chiều cao", false);
                if (instance)
                {
                    b.AddInstanceParam(key, label, size.Item3);
                }
                else
                {
                    b.AddParam(key, label, size.Item3);
                }
                b.AddPlane(top, topName, "z");
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = origin, ["to"] = top, ["value"] = key });
                pairs[axis] = (origin, top);
            }
            else if (axis == "z")
            {
                // Any other Z justification hangs the height below the origin, from MatDuoi up to
                // it.
                b.AddParam("h", "Chiều cao", size.Item3);
                b.AddPlane("MatDuoi", "Mặt dưới", "z");
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = "MatDuoi", ["to"] = origin, ["value"] = "h" });
                pairs[axis] = ("MatDuoi", origin);
            }
            else
            {
                // For X or Y, two edge planes are dimensioned by one parameter and grouped about
                // that axis's origin. Without template names, X uses Trai/Phai with "a" and Y uses
                // Truoc/Sau with "b".
                var (first, second, firstName, secondName, key, label) = names is { } xn
                    ? (xn.Item1, xn.Item3, xn.Item2, xn.Item4, xn.Item5, xn.Item6)
                    : axis == "x"
                        ? ("Trai", "Phai", "Mép trái", "Mép phải", "a", "Cạnh theo phương X")
                        : ("Truoc", "Sau", "Mép trước", "Mép sau", "b", "Cạnh theo phương Y");
                double value = axis == "x" ? size.Item1 : size.Item2;
                b.AddParam(key, label, value);
                b.AddPlane(first, firstName, axis);
                b.AddPlane(second, secondName, axis);
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["from"] = first, ["to"] = second, ["value"] = key });
                b.dims.Add(new JsonObject { ["id"] = b.NextDimId(), ["eq"] = new JsonArray(first, origin, second) });
                pairs[axis] = (first, second);
            }
        }
        if (b.driven == null)
        {
            b.AddParam("h", "Chiều cao", size.Item3);
        }

        // The profile walks the four corners of the two edge pairs. If the axes are X then Y with
        // default names, it gives [Trai,Truoc], [Phai,Truoc], [Phai,Sau], [Trai,Sau].
        var (u0, u1) = pairs[axisU];
        var (v0, v1) = pairs[axisV];
        var bodies = new JsonArray(new JsonObject
        {
            ["id"] = "Than", ["name"] = "Thân", ["kind"] = "solid", ["shape"] = "extrude",
            ["from"] = bodyFrom, ["to"] = bodyTo,
            ["profile"] = new JsonArray(Corner(u0, v0), Corner(u1, v0), Corner(u1, v1), Corner(u0, v1)),
        });
        return b.Finish(bodies);
    }

    /// <summary>Trạng thái dựng dở của <see cref="NewFromTemplate"/>.</summary>
    private sealed partial class TemplateBuild
    {
        /// <summary>
        /// Null unless the caller passed a name.
        /// </summary>
        public string? name;
        public EvnovikTemplate t = null!;
        public List<FamilyEditPlane> tp = null!;
        public JsonArray planes = null!;
        public JsonArray dims = null!;
        public JsonArray pars = null!;
        public List<(string K, double V)> cols = null!;
        public int nd;
        /// <summary>
        /// Stays null except on the fall-through path, where it holds the plane that fixes the
        /// extrusion axis.
        /// </summary>
        public FamilyEditPlane? driven;
        /// <summary>
        /// Empty until the fall-through path sets it to the driven plane's axis or "z".
        /// </summary>
        public string ext = "";
    }
}
