/*
 * Builds the list of estimated quantity lines for one road, each with a value, a unit and a worked
 * explanation. Of uses the WebView base numbers, or SiteRoadBase.Estimate when there are none.
 * Flags on the road's kind decide which groups appear: surface area and layers, concrete formwork,
 * joints and mesh, median items by median type, and walkways. Values are rounded to 3 decimals,
 * mesh weight to 2, and the text is formatted with SiteRoadTypes.Vn.
 */
namespace GalvoFen.Anim4D;

/// <summary>Một dòng khối lượng ước tính, rút từ số dưới tính lại (hoặc từ hình học khi chưa có số WebView).</summary>
public sealed record SiteRoadQtyLine(string Name, double Value, string Unit, string How);

public sealed class SiteRoadQty
{
    public SiteRoadBase Base { get; init; } = new();
    public List<SiteRoadQtyLine> Lines { get; init; } = new();

    internal static string ile(double v, string f = "N2") => v.ToString(f, SiteRoadTypes.Vn);

    public static SiteRoadQty Of(SiteRoad r, SiteRoadBase? bi)
    {
        bi ??= SiteRoadBase.Estimate(r);
        var k = r.Kind;
        var lines = new List<SiteRoadQtyLine>();
        // Kinds without quantities still return the base, with an empty list.
        if (!k.HasQty) return new SiteRoadQty { Base = bi, Lines = lines };

        double area = bi.Area;
        lines.Add(new SiteRoadQtyLine("Diện tích mặt đường", Math.Round(area, 3), "m²",
            "gồm nút giao, góc nối, phần vuốt nối"));
        if (k.Compact)
            lines.Add(new SiteRoadQtyLine("San, đầm mặt đường", Math.Round(area, 3), "m²", "theo diện tích mặt đường"));
        foreach (var ly in r.LayersEff)
        {
            // Area layers are priced in m²; layers with thickness become area × T in m³, for
            // example 72 m² × 0.2 m = 14.4 m³, "dày 200 mm". Layers that are not area layers and
            // have no thickness add nothing.
            if (ly.IsArea) lines.Add(new SiteRoadQtyLine(ly.Name, Math.Round(area, 3), "m²", "theo diện tích mặt đường"));
            else if (ly.T > 0) lines.Add(new SiteRoadQtyLine(
                ly.Name + " dày " + ile(ly.T * 1000, "0") + " mm", Math.Round(area * ly.T, 3), "m³",
                ile(area) + " m² x " + ile(ly.T, "0.###") + " m"));
        }
        if (k.Concrete)
        {
            double sf = r.TopT;
            if (sf > 0)
                lines.Add(new SiteRoadQtyLine("Ván khuôn thành", Math.Round(bi.Edge * sf, 3), "m²", "mép " + ile(bi.Edge, "N1") + " m x " + ile(sf, "0.###") + " m"));
            var sS = r.JointSEff;
            if (sS > 0)
            {
                // The transverse joint length is area ÷ spacing, for example 72 / 4 = 18 m; a
                // centreline joint of the road length is added only for two-way roads.
                double jL = area / sS, jLo = r.OneWay ? 0 : bi.Len;
                lines.Add(new SiteRoadQtyLine("Khe co cắt ngang, cách " + ile(sS, "0.##") + " m",
                    Math.Round(jL, 3), "m", "diện tích / khoảng cách khe"));
                if (jLo > 0) lines.Add(new SiteRoadQtyLine("Khe dọc tim đường", Math.Round(jLo, 3), "m", "dài tim đường 2 chiều"));
            }
            int mD = r.MeshDEff; double mA = r.MeshAEff;
            if (mD > 0 && mA > 0)
            {
                // Two directions of bars at spacing mA give area·2/mA metres of bar, for example
                // 72·2/0.2 = 720 m, multiplied by kg per metre for diameter mD.
                double mK = area * 2 / mA * SiteRoadTypes.SteelKgPerM(mD);
                lines.Add(new SiteRoadQtyLine("Lưới thép D" + mD + " a" + ile(mA * 1000, "0"),
                    Math.Round(mK, 2), "kg", ile(area) + " m² x 2 phương x " + ile(1 / mA, "0.##") + " thanh/m x " + ile(SiteRoadTypes.SteelKgPerM(mD), "0.###") + " kg/m (chưa tính nối chồng)"));
            }
        }

        if (r.HasMedian && bi.MedLen > 0)
        {
            double ml = bi.MedLen; var t = r.MedWEff;
            switch (r.MedianEff)
            {
                case "jersey":
                    double sec = SiteMedians.JerseyArea(t);
                    lines.Add(new SiteRoadQtyLine("Lươn bê tông New Jersey đáy " + ile(t * 1000, "0") + " mm", Math.Round(ml, 3), "m", "dài dải phân cách, trừ chỗ mở ở nút, quay đầu"));
                    lines.Add(new SiteRoadQtyLine("Bê tông lươn", Math.Round(ml * sec, 3), "m³",
                        ile(ml, "N1") + " m x " + ile(sec, "0.###") + " m² mặt cắt"));
                    break;
                case "wbeam":
                    lines.Add(new SiteRoadQtyLine("Tôn sóng hộ lan (2 mặt)", Math.Round(2 * ml, 3), "m", "2 x " + ile(ml, "N1") + " m"));
                    lines.Add(new SiteRoadQtyLine("Trụ thép hộ lan cách 2 m", bi.MedPosts, "cái", "theo từng đoạn dải phân cách"));
                    break;
                case "planter":
                    const double depth = 0.5;
                    // The soil area is the median area minus a 0.15 m strip under the curb, never
                    // below 0: 18 − 18·0.15 = 15.3 m², giving 7.65 m³ at 0.5 m deep.
                    double soil = Math.Max(0, bi.MedArea - bi.MedCurb * 0.15);
                    lines.Add(new SiteRoadQtyLine("Bó vỉa bồn cây", Math.Round(bi.MedCurb, 3), "m", "2 bên + mũi bo tròn"));
                    lines.Add(new SiteRoadQtyLine("Đất màu bồn cây dày 500 mm", Math.Round(soil * depth, 3), "m³", ile(soil) + " m² x 0,5 m"));
                    lines.Add(new SiteRoadQtyLine("Trồng cỏ bồn cây", Math.Round(soil, 3), "m²", "lòng bồn trong bó vỉa"));
                    if (bi.MedTrees > 0) lines.Add(new SiteRoadQtyLine("Cây xanh trên dải phân cách, cách " + ile(r.TreeGapEff, "0.#") + " m",
                        bi.MedTrees, "cây", "lùi 4 m khỏi mũi bồn"));
                    break;
                case "barrier":
                    lines.Add(new SiteRoadQtyLine("Barrier nhựa 1,5 x 0,5 x 0,8 m", bi.MedUnits, "cái", ile(ml, "N1") + " m / 1,5 m"));
                    break;
            }
            // Lamps are listed for any median type, including one the switch does not match.
            if (bi.MedLamps > 0) lines.Add(new SiteRoadQtyLine("Cột đèn trên dải phân cách, cách " + ile(r.LampGapEff, "0.#") + " m",
                bi.MedLamps, "cột", "theo thư viện đèn đã chọn"));
        }

        if (bi.Walk > 0)
        {
            string nm = k.WalkWord;
            lines.Add(new SiteRoadQtyLine(nm, Math.Round(bi.Walk, 3), "m²", "2 bên, gồm góc bo ở nút"));
            // Walkway concrete volume is walkway area × WalkTEff and appears only for concrete
            // kinds.
            if (k.Concrete && r.WalkTEff > 0)
                lines.Add(new SiteRoadQtyLine("Bê tông " + nm.ToLower(SiteRoadTypes.Vn) + " dày " + ile(r.WalkTEff * 1000, "0") + " mm",
                    Math.Round(bi.Walk * r.WalkTEff, 3), "m³", ile(bi.Walk) + " m² x " + ile(r.WalkTEff, "0.###") + " m"));
        }
        return new SiteRoadQty { Base = bi, Lines = lines };
    }
}
