using System.Globalization;
using System.IO;
using System.Xml;

namespace GalvoFen.Terrain;

/// <summary>Một mặt bề mặt trong file LandXML (mặt thiết kế, mặt đá, bóc hữu cơ v.v.).</summary>
public sealed class TerrainLandSurface
{
    public string Name { get; set; } = "";
    public List<double[]> Points { get; } = new();
    /// <summary>
    /// Each face holds three indices into Points of the same surface, not the point ids from the
    /// file.
    /// </summary>
    public List<int[]> Faces { get; } = new();

    public override string ToString()
        => Name + "  (" + Points.Count.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) + " điểm"
           + (Faces.Count > 0 ? ", " + Faces.Count.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) + " tam giác)" : ")");
}

/// <summary>
/// Đọc file LandXML (*.xml).
/// Dạng file: &lt;Surface name><Definition><Pnts><P id="1">x y z</P>... &lt;/Pnts><Faces><F>1 2 3</F>...
/// Cờ i="1" trên &lt;F> = mặt ẩn, bỏ qua.
/// Khác đơn vị đo (ft/mm) thì đổi về mét. Điểm đo &lt;CgPoint> gom thành một mặt riêng.
/// </summary>
public sealed class TerrainLandXml
{
    public string FileName { get; private set; } = "";
    public List<TerrainLandSurface> Surfaces { get; } = new();
    /// <summary>
    /// Multiply by this to get metres. For example, with foot, 100 file units become 30.48 m.
    /// </summary>
    public double Unit { get; private set; } = 1d;          // số mét của 1 đơn vị file
    public string UnitName { get; private set; } = "m";

    public static TerrainLandXml Read(string path)
    {
        var doc = new TerrainLandXml { FileName = Path.GetFileName(path) };
        var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true,
            DtdProcessing = DtdProcessing.Ignore };   // không chạy XXE/billion-laughs
        TerrainLandSurface cur = null;
        Dictionary<string, int> ids = null;
        var pnts = new TerrainLandSurface { Name = "Điểm đo (CgPoints)" };
        bool sawRoot = false;

        using (var r = XmlReader.Create(path, settings))
        {
            r.MoveToContent();                          // bỏ qua khai báo XML/BOM/dòng trắng trước node gốc
            // Only recorded here. A file without a LandXML root is still accepted if it contains
            // surfaces or survey points.
            sawRoot = r.LocalName.Equals("LandXML", StringComparison.OrdinalIgnoreCase);
            while (!r.EOF)
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    switch (r.LocalName)
                    {
                        // P and F elements are read only inside an open Surface. Elsewhere they
                        // fall through and are skipped.
                        case "P" when cur != null:      // điểm: {x, Y, z}
                        {
                            var id = r.GetAttribute("id");
                            // ReadElementContentAsString already moves the reader past the
                            // element, so continue skips the r.Read at the end of the loop, which
                            // would otherwise step over the next node.
                            var v = Nums(r.ReadElementContentAsString());
                            if (v.Length < 3) continue;   // điểm hỏng thì bỏ; không xoá cả mặt
                            // A point without an id gets a synthetic key from its index, so the
                            // point is kept even though no face can reference it. A duplicate id
                            // overwrites the earlier mapping, and faces then use the later point.
                            ids[id ?? "#" + cur.Points.Count] = cur.Points.Count;
                            cur.Points.Add(new[] { v[0], v[1], v[2] });
                            continue;
                        }
                        case "F" when cur != null:      // mặt tam giác: đỉnh tham chiếu theo id
                        {
                            var flag = r.GetAttribute("i");
                            // The content is read before checking the hidden flag, so the reader
                            // moves past hidden faces as well.
                            var ns = r.ReadElementContentAsString();
                            if (flag == "1") continue;  // mặt ẩn
                            var iv = ns.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            // A face referring to an unknown id is dropped on its own, and the
                            // rest of the surface is kept.
                            if (iv.Length < 3 || !ids.TryGetValue(iv[0], out int a) || !ids.TryGetValue(iv[1], out int b) || !ids.TryGetValue(iv[2], out int c)) continue;
                            cur.Faces.Add(new[] { a, b, c });
                            continue;
                        }
                        case "CgPoint":                 // điểm đo địa hình
                        {
                            var v = Nums(r.ReadElementContentAsString());
                            if (v.Length >= 3) pnts.Points.Add(new[] { v[0], v[1], v[2] });
                            continue;
                        }
                        case "Surface":
                            cur = new TerrainLandSurface { Name = (r.GetAttribute("name") ?? "").Trim() };
                            if (cur.Name.Length == 0) cur.Name = "Mặt " + (doc.Surfaces.Count + 1);
                            ids = new Dictionary<string, int>(StringComparer.Ordinal);
                            doc.Surfaces.Add(cur);
                            // An empty Surface element has no end tag, so the surface is closed
                            // here. It is added to the list but later removed for having fewer
                            // than 3 points.
                            if (r.IsEmptyElement) cur = null;
                            break;
                        case "Metric" or "Imperial":    // linearUnit nằm trong <Units>
                        {
                            var lu = (r.GetAttribute("linearUnit") ?? "").Trim();
                            (doc.Unit, doc.UnitName) = lu.ToLowerInvariant() switch
                            {
                                "foot" => (0.3048, "feet"),
                                "ussurveyfoot" => (0.30480060960121920, "US survey feet"),
                                "inch" => (0.0254, "inch"),
                                "millimeter" => (0.001, "mm"),
                                "centimeter" => (0.01, "cm"),
                                "kilometer" => (1000d, "km"),
                                _ => r.LocalName == "Imperial" && lu.Length == 0   // Imperial không ghi đơn vị = ft
                                        ? (0.3048, "feet")
                                        : (1d, "m")
                            };
                            break;
                        }
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "Surface")
                    cur = null;
                // Breaking out of the switch needs an explicit advance. The content readers above
                // have already advanced, which is why those cases use continue.
                r.Read();
            }
        }

        if (!sawRoot && doc.Surfaces.Count == 0 && pnts.Points.Count == 0)
            throw new InvalidDataException("File XML này không phải LandXML.");

        // A surface with fewer than 3 points cannot form a triangle, so it is removed. Only the
        // survey-point surface is appended afterwards, with the same threshold.
        doc.Surfaces.RemoveAll(s => s.Points.Count < 3);
        if (pnts.Points.Count >= 3) doc.Surfaces.Add(pnts);

        // Đưa về mét trên mọi mặt (cao độ + tọa độ XY) để chênh cao giữa các mặt giữ nguyên trong cùng hệ mét.
        if (Math.Abs(doc.Unit - 1.0) > 1e-12)
            foreach (var s in doc.Surfaces)
                foreach (var p in s.Points) { p[0] *= doc.Unit; p[1] *= doc.Unit; p[2] *= doc.Unit; }
        return doc;
    }

    /// <summary>Tối đa 3 số đầu tiên trong một phần tử (tách theo dấu phẩy/khoảng trắng).</summary>
    private static double[] Nums(string s)
    {
        // Returns at most 3 values. Callers reject results shorter than 3, so a single bad token
        // invalidates the whole point.
        var out3 = new List<double>(3);
        foreach (var t in s.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
                return Array.Empty<double>();   // giá trị lạ (hex/Infinity/quá lớn) coi như điểm hỏng
            out3.Add(v);
            if (out3.Count == 3) break;         // chỉ lấy 3 số đầu
        }
        return out3.ToArray();
    }
}
