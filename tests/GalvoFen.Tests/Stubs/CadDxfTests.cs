/*
 * Writes small ASCII DXF files to the temporary folder and reads them back with the title-block
 * and terrain readers. WriteDxf emits a header with $INSUNITS, a layer table, one block holding an
 * attribute definition, and then the caller's entities; each test deletes its file in a finally
 * block. The title-block tests check paper size, texts, block attributes and the joining of texts
 * on one line. The terrain test checks the flat arrays of points, polylines and bounds, and that a
 * DWG file is refused.
 */
using System.Globalization;
using System.Text;
using GalvoFen.Anim4D;
using GalvoFen.Terrain;
using Xunit;

namespace GalvoFen.Tests.Stubs;

/// <summary>Title block and terrain read from DXF through the ACadSharp stand-in (stubs/ACadSharp).</summary>
public class CadDxfTests
{
    /// <summary>Writes an ASCII DXF: header units, one layer, a block with an attribute definition, and
    /// the given entity records (each a list of group code / value pairs).</summary>
    static string WriteDxf(int insUnits, params (int Code, object Value)[][] entities)
    {
        var sb = new StringBuilder();
        // Each pair is written as a code line followed by a value line. Invariant culture keeps
        // decimal points as dots whatever the machine's locale.
        void P(int code, object v) => sb.Append(code).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
        P(0, "SECTION"); P(2, "HEADER"); P(9, "$INSUNITS"); P(70, insUnits); P(0, "ENDSEC");
        P(0, "SECTION"); P(2, "TABLES"); P(0, "TABLE"); P(2, "LAYER");
        P(0, "LAYER"); P(2, "KHUNG"); P(70, 0); P(62, 7); P(370, 50); P(0, "ENDTAB"); P(0, "ENDSEC");
        P(0, "SECTION"); P(2, "BLOCKS");
        // Flag 70 = 2 marks the block as having attribute definitions, which the INSERT below
        // fills in.
        P(0, "BLOCK"); P(2, "TB_FIELD"); P(70, 2); P(10, 0); P(20, 0); P(30, 0);
        // Group 2 is the attribute tag and group 3 its prompt; the default value is empty.
        P(0, "ATTDEF"); P(8, "0"); P(10, 0); P(20, 0); P(30, 0); P(40, 3); P(1, ""); P(2, "DRAWING_NO"); P(3, "No");
        P(0, "ENDBLK"); P(0, "ENDSEC");
        P(0, "SECTION"); P(2, "ENTITIES");
        foreach (var e in entities) foreach (var (c, v) in e) P(c, v);
        P(0, "ENDSEC"); P(0, "EOF");
        var path = Path.Combine(Path.GetTempPath(), $"cad_{Guid.NewGuid():N}.dxf");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    static (int, object)[] Line(double x1, double y1, double x2, double y2) =>
        new (int, object)[] { (0, "LINE"), (8, "KHUNG"), (10, x1), (20, y1), (30, 0), (11, x2), (21, y2), (31, 0) };

    [Fact]
    public void Title_block_from_dxf_has_paper_texts_and_fields()
    {
        // Units 4 mean millimetres. The outer rectangle is 420 by 297, the A3 sheet size, and the
        // inner lines form the title-block grid.
        var path = WriteDxf(4,
            Line(0, 0, 420, 0), Line(420, 0, 420, 297), Line(420, 297, 0, 297), Line(0, 297, 0, 0),
            Line(250, 0, 250, 40), Line(250, 40, 420, 40), Line(250, 20, 420, 20),
            new (int, object)[] { (0, "TEXT"), (8, "KHUNG"), (10, 255), (20, 25), (30, 0), (40, 3.5), (1, "CÔNG TRÌNH: NHÀ XƯỞNG A") },
            new (int, object)[] { (0, "MTEXT"), (8, "KHUNG"), (10, 255), (20, 15), (30, 0), (40, 2.5), (41, 100), (71, 1), (1, "{\\fArial|b1;Người vẽ:} Trần B") },
            new (int, object)[] { (0, "INSERT"), (8, "KHUNG"), (66, 1), (2, "TB_FIELD"), (10, 380), (20, 5), (30, 0),
                (0, "ATTRIB"), (8, "KHUNG"), (10, 380), (20, 5), (30, 0), (40, 3), (1, "KC-01"), (2, "DRAWING_NO"), (0, "SEQEND") });
        try
        {
            var tb = SiteTitleBlockReader.Read(path, null);

            Assert.Equal("A3", tb.PaperName);
            Assert.InRange(tb.W, 419, 421);
            Assert.InRange(tb.H, 296, 298);
            Assert.NotEmpty(tb.Lines);
            var texts = tb.Texts.Select(t => t.S).ToList();
            Assert.Contains(texts, s => s.Contains("NHÀ XƯỞNG A"));
            Assert.Contains(texts, s => s.Contains("Trần B"));
            // The attribute value comes through as a text of its own, and the block counts as a
            // field.
            Assert.Contains(tb.Texts, t => t.S == "KC-01");
            Assert.True(tb.FieldCount > 0);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Title_block_joins_texts_on_one_line_with_a_space_across_a_gap()
    {
        // Both texts share the baseline y = 25, with a gap between x = 255 and x = 280, and the
        // reader joins them with one space.
        var path = WriteDxf(4, Line(0, 0, 420, 0), Line(0, 0, 0, 297),
            new (int, object)[] { (0, "TEXT"), (8, "KHUNG"), (10, 255), (20, 25), (30, 0), (40, 3.5), (1, "CHỦ ĐẦU TƯ:") },
            new (int, object)[] { (0, "TEXT"), (8, "KHUNG"), (10, 280), (20, 25), (30, 0), (40, 3.5), (1, "CÔNG TY A") });
        try
        {
            var tb = SiteTitleBlockReader.Read(path, null);

            Assert.Contains(tb.Texts, t => t.S.Contains("CHỦ ĐẦU TƯ: CÔNG TY A"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Terrain_from_dxf_has_points_and_a_3d_polyline_and_dwg_is_refused()
    {
        // Units 6 mean metres. The POLYLINE's flag 8 and its vertices' flag 32 mark a 3D polyline.
        var path = WriteDxf(6,
            new (int, object)[] { (0, "POINT"), (8, "CAO_DO"), (10, 100.5), (20, 200.25), (30, 12.75) },
            new (int, object)[] { (0, "POINT"), (8, "CAO_DO"), (10, 110), (20, 205), (30, 13.5) },
            new (int, object)[] { (0, "POLYLINE"), (8, "DONG_MUC"), (66, 1), (10, 0), (20, 0), (30, 0), (70, 8),
                (0, "VERTEX"), (8, "DONG_MUC"), (10, 0), (20, 0), (30, 10), (70, 32),
                (0, "VERTEX"), (8, "DONG_MUC"), (10, 50), (20, 5), (30, 11), (70, 32),
                (0, "VERTEX"), (8, "DONG_MUC"), (10, 90), (20, 30), (30, 12), (70, 32),
                (0, "SEQEND") });
        try
        {
            var raw = TerrainCadReader.Read(path);

            Assert.Equal(new[] { 100.5, 200.25, 12.75 }, raw.Pts.Take(3));
            // Each point takes four values: x, y, z and an index into Layers. Two points therefore
            // give 8 values.
            Assert.Equal(8, raw.Pts.Count);
            Assert.Equal("CAO_DO", raw.Layers[(int)raw.Pts[3]]);
            var line = Assert.Single(raw.Lin);
            Assert.Equal("DONG_MUC", raw.Layers[(int)line[0]]);
            // A polyline list starts with its layer index, followed by x, y and z for each vertex.
            Assert.Equal(new double[] { 0, 0, 10, 50, 5, 11, 90, 30, 12 }, line.Skip(1));
            // The box spans only the points, as min x, min y, max x, max y; the polyline vertices
            // down to 0, 0 do not widen it.
            Assert.Equal(new[] { 100.5, 200.25, 110, 205 }, raw.Box);
        }
        finally { File.Delete(path); }

        var dwg = Path.Combine(Path.GetTempPath(), $"cad_{Guid.NewGuid():N}.dwg");
        // A .dwg file with a short ASCII header must throw, and the message must mention DXF.
        File.WriteAllBytes(dwg, Encoding.ASCII.GetBytes("AC1032"));
        try { Assert.Contains("DXF", Assert.ThrowsAny<Exception>(() => TerrainCadReader.Read(dwg)).Message); }
        finally { File.Delete(dwg); }
    }
}
