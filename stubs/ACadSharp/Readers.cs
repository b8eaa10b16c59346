// Stand-in for ACadSharp's readers. DxfReader reads ASCII DXF (group code / value pairs): HEADER $INSUNITS,
// TABLES LAYER and STYLE, BLOCKS, ENTITIES and OBJECTS IMAGEDEF, with the entity kinds the program uses;
// other entities are skipped. DWG is a closed binary format that no served package reads: DwgReader refuses
// it with a message asking for the drawing as DXF.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public static class DwgReader
    {
        /// <summary>
        /// Always throws NotSupportedException without opening the file, unlike ACadSharp's
        /// DwgReader, which reads DWG drawings.
        /// </summary>
        public static CadDocument Read(string path) =>
            throw new NotSupportedException(
                $"Không đọc được tệp DWG \"{Path.GetFileName(path)}\": hãy lưu bản vẽ thành DXF (ASCII) trong AutoCAD (Save As → DXF) rồi mở tệp DXF. " +
                "DWG files cannot be read here; save the drawing as ASCII DXF and open that.");
    }

    public sealed class DxfReader
    {
        readonly List<(int Code, string Value)> pairs = new();
        readonly CadDocument doc = new();
        readonly Dictionary<string, Layer> layers = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, TextStyle> styles = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, ACadSharp.Objects.ImageDefinition> images = new(StringComparer.OrdinalIgnoreCase);
        readonly List<Insert> inserts = new();
        readonly List<RasterImage> rasters = new();
        int i;

        public static CadDocument Read(string path) => new DxfReader(File.ReadAllBytes(path), path).Parse();

        DxfReader(byte[] bytes, string path)
        {
            // Binary DXF is refused by its sentinel text, whereas ACadSharp's DxfReader reads
            // binary as well as ASCII DXF.
            if (bytes.Length >= 18 && Encoding.ASCII.GetString(bytes, 0, 18) == "AutoCAD Binary DXF")
                throw new NotSupportedException($"\"{Path.GetFileName(path)}\" is a binary DXF; save it as ASCII DXF.");
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int k = 0; k + 1 < lines.Length; k += 2)
            {
                if (!int.TryParse(lines[k].Trim(), out var code))
                    throw new InvalidDataException($"\"{Path.GetFileName(path)}\" is not a DXF file (line {k + 1}).");
                pairs.Add((code, lines[k + 1].TrimEnd()));
            }
        }

        CadDocument Parse()
        {
            doc.BlockRecords.Add(new BlockRecord { Name = "*Model_Space" });
            doc.BlockRecords.Add(new BlockRecord { Name = "*Paper_Space" });
            Layer("0");
            Style("Standard");
            while (i < pairs.Count)
            {
                if (pairs[i] is (0, "SECTION") && i + 1 < pairs.Count)
                {
                    var name = pairs[i + 1].Value;
                    i += 2;
                    switch (name)
                    {
                        case "HEADER": Header(); break;
                        case "TABLES": Tables(); break;
                        case "BLOCKS": Blocks(); break;
                        case "ENTITIES": Entities(null); break;
                        case "OBJECTS": Objects(); break;
                    }
                    while (i < pairs.Count && pairs[i] is not (0, "ENDSEC")) i++;
                }
                i++;
            }
            foreach (var ins in inserts)
                ins.Block = doc.BlockRecords.FirstOrDefault(b => b.Name.Equals(ins.BlockName, StringComparison.OrdinalIgnoreCase));
            foreach (var r in rasters) r.Definition = images.GetValueOrDefault(r.DefinitionHandle);
            return doc;
        }

        Layer Layer(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "0";
            if (!layers.TryGetValue(name, out var l)) { layers[name] = l = new Layer { Name = name }; doc.Layers.Add(l); }
            return l;
        }

        TextStyle Style(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "Standard";
            if (!styles.TryGetValue(name, out var s)) { styles[name] = s = new TextStyle { Name = name }; doc.TextStyles.Add(s); }
            return s;
        }

        /// <summary>The pairs of the record at i (its code-0 line excluded); i moves to the next record.</summary>
        List<(int Code, string Value)> Record()
        {
            var g = new List<(int, string)>();
            for (i++; i < pairs.Count && pairs[i].Code != 0; i++) g.Add(pairs[i]);
            return g;
        }

        static string S(List<(int Code, string Value)> g, int code, string def = "")
        {
            foreach (var p in g) if (p.Code == code) return p.Value;
            return def;
        }
        static double D(List<(int Code, string Value)> g, int code, double def = 0) =>
            double.TryParse(S(g, code, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
        static int I(List<(int Code, string Value)> g, int code, int def = 0) =>
            int.TryParse(S(g, code, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
        static XYZ P(List<(int Code, string Value)> g, int code) => new(D(g, code), D(g, code + 10), D(g, code + 20));
        static double Rad(double deg) => deg * Math.PI / 180;

        void Header()
        {
            for (; i < pairs.Count && pairs[i] is not (0, "ENDSEC"); i++)
                if (pairs[i] is (9, "$INSUNITS") && i + 1 < pairs.Count && short.TryParse(pairs[i + 1].Value.Trim(), out var u))
                    doc.Header.InsUnits = (ACadSharp.Types.Units.UnitsType)u;
        }

        void Tables()
        {
            while (i < pairs.Count && pairs[i] is not (0, "ENDSEC"))
            {
                if (pairs[i].Code != 0) { i++; continue; }
                var type = pairs[i].Value;
                var g = Record();
                // Only LAYER and STYLE records are read. The other tables that ACadSharp fills,
                // such as line types, dimension styles, viewports and block records, are skipped.
                if (type == "LAYER")
                {
                    var l = Layer(S(g, 2, "0"));
                    l.Flags = (LayerFlags)I(g, 70);
                    // Only the sign of the layer colour survives, as IsOn; ACadSharp also keeps
                    // the colour itself.
                    l.IsOn = I(g, 62, 7) >= 0;
                    l.PlotFlag = I(g, 290, 1) != 0;
                    l.LineWeight = (LineweightType)I(g, 370, -3);
                }
                else if (type == "STYLE")
                {
                    var s = Style(S(g, 2, "Standard"));
                    s.Filename = S(g, 3);
                    s.Width = D(g, 41, 1);
                    s.TrueType = (FontFlags)I(g, 1071);
                }
            }
        }

        void Blocks()
        {
            while (i < pairs.Count && pairs[i] is not (0, "ENDSEC"))
            {
                if (pairs[i] is not (0, "BLOCK")) { i++; continue; }
                var g = Record();
                var name = S(g, 2);
                var rec = doc.BlockRecords.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (rec == null) doc.BlockRecords.Add(rec = new BlockRecord { Name = name });
                rec.Flags = (BlockTypeFlags)I(g, 70);
                rec.BlockEntity.BasePoint = P(g, 10);
                Entities(rec);
                if (i < pairs.Count && pairs[i] is (0, "ENDBLK")) Record();
            }
        }

        void Objects()
        {
            // Only IMAGEDEF objects are read, keyed by handle for RasterImage.Definition.
            // ACadSharp reads the other objects too, such as dictionaries and layouts.
            while (i < pairs.Count && pairs[i] is not (0, "ENDSEC"))
            {
                if (pairs[i] is not (0, "IMAGEDEF")) { i++; continue; }
                var g = Record();
                images[S(g, 5)] = new ACadSharp.Objects.ImageDefinition { FileName = S(g, 1) };
            }
        }

        /// <summary>Entities up to ENDBLK/ENDSEC into the block (or, in the ENTITIES section, into model or
        /// paper space by group 67). VERTEX and ATTRIB records join the POLYLINE or INSERT before them.</summary>
        void Entities(BlockRecord? block)
        {
            Entity? owner = null;
            while (i < pairs.Count && pairs[i] is not (0, "ENDSEC") && pairs[i] is not (0, "ENDBLK"))
            {
                if (pairs[i].Code != 0) { i++; continue; }
                var type = pairs[i].Value;
                var g = Record();
                switch (type)
                {
                    case "VERTEX":
                        if (owner is Polyline pl && (I(g, 70) & 128) == 0) pl.Vertices.Add(new Vertex { Location = P(g, 10), Bulge = D(g, 42) });
                        continue;
                    case "ATTRIB":
                        if (owner is Insert ins && Build("ATTRIB", g) is AttributeEntity a) ins.Attributes.Add(a);
                        continue;
                    case "SEQEND":
                        owner = null;
                        continue;
                }
                var e = Build(type, g);
                owner = e is Polyline || (e is Insert && I(g, 66) == 1) ? e : null;
                // Polyface and polygon meshes get a throwaway owner, so their VERTEX records are
                // swallowed and nothing reaches the drawing; ACadSharp returns such meshes as
                // entities.
                if (type == "POLYLINE" && (I(g, 70) & (16 | 64)) != 0) { owner = new Polyline3D(); continue; } // meshes: vertices dropped
                if (e == null) continue;
                var target = block ?? doc.BlockRecords[I(g, 67) == 1 ? 1 : 0];
                target.Entities.Add(e);
            }
        }

        Entity? Build(string type, List<(int Code, string Value)> g)
        {
            // Any other entity type, such as ELLIPSE, SPLINE, DIMENSION or LEADER, gives null and
            // is dropped, whereas ACadSharp builds entities for these.
            Entity? e = type switch
            {
                "LINE" => new Line { StartPoint = P(g, 10), EndPoint = P(g, 11) },
                "POINT" => new Point { Location = P(g, 10) },
                "CIRCLE" => new Circle { Center = P(g, 10), Radius = D(g, 40) },
                "ARC" => new Arc { Center = P(g, 10), Radius = D(g, 40), StartAngle = Rad(D(g, 50)), EndAngle = Rad(D(g, 51)) },
                "3DFACE" => new Face3D { FirstCorner = P(g, 10), SecondCorner = P(g, 11), ThirdCorner = P(g, 12), FourthCorner = P(g, 13) },
                "SOLID" => new Solid { FirstCorner = P(g, 10), SecondCorner = P(g, 11), ThirdCorner = P(g, 12), FourthCorner = P(g, 13) },
                "VIEWPORT" => new Viewport { Center = P(g, 10), Width = D(g, 40), Height = D(g, 41) },
                "LWPOLYLINE" => LwPolyline(g),
                "POLYLINE" => (I(g, 70) & 8) != 0
                    ? new Polyline3D { IsClosed = (I(g, 70) & 1) != 0, Elevation = D(g, 30) }
                    : new Polyline2D { IsClosed = (I(g, 70) & 1) != 0, Elevation = D(g, 30) },
                "TEXT" => Text(new TextEntity(), g, 73),
                "ATTRIB" => Text(new AttributeEntity { Tag = S(g, 2) }, g, 74),
                "ATTDEF" => Text(new AttributeDefinition { Tag = S(g, 2), Prompt = S(g, 3) }, g, 74),
                "MTEXT" => MText(g),
                "INSERT" => Insert(g),
                "HATCH" => Hatch(g),
                "IMAGE" => Image(g),
                _ => null,
            };
            if (e != null)
            {
                // Only layer and lineweight are set on every entity here. Colour and linetype,
                // which ACadSharp's Entity holds, are not read.
                e.Layer = Layer(S(g, 8, "0"));
                e.LineWeight = (LineweightType)I(g, 370, -1);
            }
            return e;
        }

        static LwPolyline LwPolyline(List<(int Code, string Value)> g)
        {
            var lw = new LwPolyline { IsClosed = (I(g, 70) & 1) != 0, ConstantWidth = D(g, 43), Elevation = D(g, 38) };
            double x = 0;
            foreach (var (code, value) in g)
            {
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
                if (code == 10) x = v;
                else if (code == 20) lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(x, v) });
                else if (code == 42 && lw.Vertices.Count > 0) lw.Vertices[^1].Bulge = v;
            }
            return lw;
        }

        TextEntity Text(TextEntity t, List<(int Code, string Value)> g, int verticalCode)
        {
            t.Value = S(g, 1);
            t.InsertPoint = P(g, 10);
            t.AlignmentPoint = g.Any(p => p.Code == 11) ? P(g, 11) : t.InsertPoint;
            t.Height = D(g, 40);
            t.Rotation = Rad(D(g, 50));
            t.WidthFactor = D(g, 41, 1);
            t.Style = Style(S(g, 7, "Standard"));
            t.HorizontalAlignment = (TextHorizontalAlignment)I(g, 72);
            t.VerticalAlignment = (TextVerticalAlignmentType)I(g, verticalCode);
            return t;
        }

        MText MText(List<(int Code, string Value)> g)
        {
            var m = new MText
            {
                Value = string.Concat(g.Where(p => p.Code == 3).Select(p => p.Value)) + S(g, 1),
                InsertPoint = P(g, 10),
                Height = D(g, 40),
                RectangleWidth = D(g, 41),
                LineSpacing = D(g, 44, 1),
                AttachmentPoint = (AttachmentPointType)I(g, 71, 1),
                Style = Style(S(g, 7, "Standard")),
            };
            m.Rotation = g.Any(p => p.Code == 11) ? Math.Atan2(D(g, 21), D(g, 11)) : Rad(D(g, 50));
            return m;
        }

        Insert Insert(List<(int Code, string Value)> g)
        {
            var ins = new Insert
            {
                BlockName = S(g, 2), InsertPoint = P(g, 10),
                XScale = D(g, 41, 1), YScale = D(g, 42, 1), ZScale = D(g, 43, 1), Rotation = Rad(D(g, 50)),
            };
            inserts.Add(ins);
            return ins;
        }

        RasterImage Image(List<(int Code, string Value)> g)
        {
            var r = new RasterImage
            {
                InsertPoint = P(g, 10), UVector = P(g, 11), VVector = P(g, 12),
                Size = new XY(D(g, 13), D(g, 23)), DefinitionHandle = S(g, 340),
            };
            rasters.Add(r);
            return r;
        }

        /// <summary>Boundary paths read in order: polyline paths, or edges (line, arc, ellipse and spline
        /// skipped by their counts).</summary>
        static Hatch Hatch(List<(int Code, string Value)> g)
        {
            // Only the solid flag and boundary geometry are read. Pattern name, angle and scale,
            // which ACadSharp's Hatch keeps, are ignored.
            var h = new Hatch { IsSolid = I(g, 70) == 1 };
            int k = g.FindIndex(p => p.Code == 91);
            if (k < 0) return h;
            double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            double Take(int code, double def = 0)
            {
                if (k < g.Count && g[k].Code == code) return Num(g[k++].Value);
                return def;
            }
            int paths = (int)Take(91);
            for (int p = 0; p < paths && k < g.Count; p++)
            {
                while (k < g.Count && g[k].Code != 92) k++;
                var path = new Hatch.BoundaryPath();
                int flags = (int)Take(92);
                if ((flags & 2) != 0)
                {
                    bool bulges = Take(72) != 0;
                    var pl = new Hatch.BoundaryPath.Polyline { IsClosed = Take(73) != 0 };
                    int n = (int)Take(93);
                    for (int v = 0; v < n; v++)
                    {
                        double x = Take(10), y = Take(20), b = bulges ? Take(42) : 0;
                        pl.Vertices.Add(new XYZ(x, y, b));
                    }
                    path.Edges.Add(pl);
                }
                else
                {
                    int edges = (int)Take(93);
                    for (int ed = 0; ed < edges && k < g.Count; ed++)
                    {
                        switch ((int)Take(72))
                        {
                            case 1:
                                path.Edges.Add(new Hatch.BoundaryPath.Line { Start = new XY(Take(10), Take(20)), End = new XY(Take(11), Take(21)) });
                                break;
                            case 2:
                                var c = new XY(Take(10), Take(20));
                                double r = Take(40), a0 = Take(50), a1 = Take(51);
                                path.Edges.Add(new Hatch.BoundaryPath.Arc { Center = c, Radius = r, StartAngle = Rad(a0), EndAngle = Rad(a1), CounterClockWise = Take(73, 1) != 0 });
                                break;
                            // Ellipse (3) and spline (4) edges are read past to keep k aligned but
                            // never added, so such boundaries lack those edges; ACadSharp keeps
                            // them as Ellipse and Spline edges.
                            case 3:
                                Take(10); Take(20); Take(11); Take(21); Take(40); Take(50); Take(51); Take(73);
                                break;
                            case 4:
                                Take(94); bool rational = Take(73) != 0; Take(74);
                                int knots = (int)Take(95), ctrl = (int)Take(96);
                                for (int q = 0; q < knots; q++) Take(40);
                                for (int q = 0; q < ctrl; q++) { Take(10); Take(20); if (rational) Take(42); }
                                int fit = (int)Take(97);
                                for (int q = 0; q < fit; q++) { Take(11); Take(21); }
                                Take(12); Take(22); Take(13); Take(23);
                                break;
                        }
                    }
                }
                int sources = (int)Take(97);
                for (int q = 0; q < sources; q++) Take(330);
                h.Paths.Add(path);
            }
            return h;
        }
    }
}
