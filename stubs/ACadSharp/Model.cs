// Stand-in for ACadSharp: the drawing objects (document, tables, blocks, entities) that the program's
// title-block reader (Anim4D/SiteTitleBlockReader) and terrain reader (Terrain/TerrainCadReader) use.
// Angles are in radians, as the callers expect; DxfReader fills these from ASCII DXF.
namespace CSMath
{
    public readonly record struct XYZ(double X, double Y, double Z);
    public readonly record struct XY(double X, double Y);
}

namespace ACadSharp.Types.Units
{
    public enum UnitsType : short
    {
        Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
    }
}

namespace ACadSharp
{
    using ACadSharp.Entities;
    using ACadSharp.Tables;

    public enum LineweightType : short { Default = -3, ByBlock = -2, ByLayer = -1 }

    [Flags]
    public enum BlockTypeFlags { None = 0, Anonymous = 1, NonConstantAttributeDefinitions = 2, XRef = 4, XRefOverlay = 8, IsExternallyDependent = 16 }

    public sealed class CadHeader
    {
        public ACadSharp.Types.Units.UnitsType InsUnits { get; set; }
    }

    public sealed class CadDocument
    {
        public CadHeader Header { get; } = new();
        /// <summary>
        /// Plain lists, where ACadSharp uses tables keyed by name. ModelSpace is found by a
        /// case-insensitive linear search that throws InvalidOperationException if no *Model_Space
        /// record exists.
        /// </summary>
        public List<BlockRecord> BlockRecords { get; } = new();
        public List<Layer> Layers { get; } = new();
        public List<TextStyle> TextStyles { get; } = new();
        public BlockRecord ModelSpace => BlockRecords.First(b => b.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase));
        /// <summary>The entities of model space.</summary>
        public List<Entity> Entities => ModelSpace.Entities;
    }
}

namespace ACadSharp.Tables
{
    using ACadSharp.Blocks;
    using ACadSharp.Entities;

    [Flags]
    public enum LayerFlags { None = 0, Frozen = 1, FrozenNewViewports = 2, Locked = 4 }

    [Flags]
    public enum FontFlags { Regular = 0, Italic = 0x1000000, Bold = 0x2000000 }

    public sealed class Layer
    {
        public string Name { get; set; } = "0";
        public LayerFlags Flags { get; set; }
        /// <summary>A negative colour number in the table means the layer is off.</summary>
        public bool IsOn { get; set; } = true;
        public bool PlotFlag { get; set; } = true;
        public LineweightType LineWeight { get; set; } = LineweightType.Default;
    }

    public sealed class TextStyle
    {
        public string Name { get; set; } = "Standard";
        public string Filename { get; set; } = "";
        public double Width { get; set; } = 1;
        public FontFlags TrueType { get; set; }
    }

    public sealed class BlockRecord
    {
        public string Name { get; set; } = "";
        public BlockTypeFlags Flags { get; set; }
        public Block BlockEntity { get; } = new();
        public List<Entity> Entities { get; } = new();
    }
}

namespace ACadSharp.Blocks
{
    public sealed class Block
    {
        public CSMath.XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.Objects
{
    public sealed class ImageDefinition
    {
        public string FileName { get; set; } = "";
    }
}

namespace ACadSharp.Entities
{
    using CSMath;
    using ACadSharp.Tables;

    public abstract class Entity
    {
        public Layer Layer { get; set; } = new();
        public LineweightType LineWeight { get; set; } = LineweightType.ByLayer;
    }

    public enum TextHorizontalAlignment : short { Left = 0, Center = 1, Right = 2, Aligned = 3, Middle = 4, Fit = 5 }
    public enum TextVerticalAlignmentType : short { Baseline = 0, Bottom = 1, Middle = 2, Top = 3 }
    public enum AttachmentPointType : short
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    }

    public sealed class Line : Entity { public XYZ StartPoint { get; set; } public XYZ EndPoint { get; set; } }
    public sealed class Point : Entity { public XYZ Location { get; set; } }
    public class Circle : Entity { public XYZ Center { get; set; } public double Radius { get; set; } }
    public sealed class Arc : Circle { public double StartAngle { get; set; } public double EndAngle { get; set; } }
    public sealed class Viewport : Entity { public XYZ Center { get; set; } public double Width { get; set; } public double Height { get; set; } }

    public class Face3D : Entity
    {
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
    }

    /// <summary>
    /// Solid derives from Face3D here, so any test for Face3D also matches solids. In ACadSharp,
    /// Solid derives directly from Entity.
    /// </summary>
    public sealed class Solid : Face3D { }

    public sealed class LwPolyline : Entity
    {
        public sealed class Vertex { public XY Location { get; set; } public double Bulge { get; set; } }
        public List<Vertex> Vertices { get; } = new();
        public bool IsClosed { get; set; }
        public double ConstantWidth { get; set; }
        public double Elevation { get; set; }
    }

    public sealed class Vertex { public XYZ Location { get; set; } public double Bulge { get; set; } }

    public abstract class Polyline : Entity
    {
        public List<Vertex> Vertices { get; } = new();
        public bool IsClosed { get; set; }
        public double Elevation { get; set; }
    }

    public sealed class Polyline2D : Polyline { }
    public sealed class Polyline3D : Polyline { }

    public class TextEntity : Entity
    {
        public string Value { get; set; } = "";
        public TextStyle Style { get; set; } = new();
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignmentType VerticalAlignment { get; set; }
    }

    public abstract class AttributeBase : TextEntity { public string Tag { get; set; } = ""; }
    public sealed class AttributeEntity : AttributeBase { }
    public sealed class AttributeDefinition : AttributeBase { public string Prompt { get; set; } = ""; }

    public sealed class MText : Entity
    {
        public string Value { get; set; } = "";
        public TextStyle Style { get; set; } = new();
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double RectangleWidth { get; set; }
        public double LineSpacing { get; set; } = 1;
        public XYZ InsertPoint { get; set; }
        public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;

        /// <summary>The text without MTEXT format codes: \P is a new line, {…} groups and \f…; \H…; style codes go.</summary>
        public string PlainText
        {
            get
            {
                var s = System.Text.RegularExpressions.Regex.Replace(Value, @"\\[ACcFfHhQqTtWwp][^;\\{}]*;", "");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"\\S([^;]*)[\^/#]([^;]*);", "$1/$2");
                s = s.Replace("\\P", "\n").Replace("\\~", " ").Replace("\\L", "").Replace("\\l", "")
                     .Replace("\\O", "").Replace("\\o", "").Replace("\\K", "").Replace("\\k", "");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<!\\)[{}]", "");
                return s.Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\");
            }
        }
    }

    public sealed class Insert : Entity
    {
        internal string BlockName = "";
        public BlockRecord? Block { get; set; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public double Rotation { get; set; }
        public List<AttributeEntity> Attributes { get; } = new();
    }

    public sealed class RasterImage : Entity
    {
        internal string DefinitionHandle = "";
        public XYZ InsertPoint { get; set; }
        public XYZ UVector { get; set; }
        public XYZ VVector { get; set; }
        public XY Size { get; set; }
        public ACadSharp.Objects.ImageDefinition? Definition { get; set; }
    }

    public sealed class Hatch : Entity
    {
        public bool IsSolid { get; set; }
        public List<BoundaryPath> Paths { get; } = new();

        public sealed class BoundaryPath
        {
            public List<Edge> Edges { get; } = new();

            public abstract class Edge { }
            public sealed class Line : Edge { public XY Start { get; set; } public XY End { get; set; } }
            /// <summary>Vertices as (x, y, bulge).</summary>
            public sealed class Polyline : Edge { public List<XYZ> Vertices { get; } = new(); public bool IsClosed { get; set; } }
            public sealed class Arc : Edge
            {
                public XY Center { get; set; }
                public double Radius { get; set; }
                public double StartAngle { get; set; }
                public double EndAngle { get; set; }
                public bool CounterClockWise { get; set; }
            }
        }
    }
}
