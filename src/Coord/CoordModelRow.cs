using System.Collections.Generic;

namespace GalvoFen.Coord
{
    /// <summary>
    /// Diễn giải một dòng của bảng Hệ toạ độ.
    /// </summary>
    public sealed class CoordModelRow
    {
        public string Id { get; }
        public string Name { get; }
        public CoordGeo Crs { get; }
        public CoordPlacement P { get; }

        public string ModeText => CoordPlacement.ModeText(P.Mode);
        public string DxText => CoordText.F(P.Dx, 3);
        public string DyText => CoordText.F(P.Dy, 3);
        public string DzText => CoordText.F(P.Dz, 3);
        public string RotText => CoordFrameWIN.AngShort(P.Rot);

        /// <summary>Ghi hệ toạ độ quốc gia trong file (IFC4 Map Conversion hoặc lưới toạ độ).</summary>
        public CoordGridInfo Grid { get; }

        /// <summary>Cột "Hệ toạ độ quốc gia" (Map Conversion): Có, Có (IFC2x3) hoặc Không.</summary>
        public string CrsText => Crs != null ? (Crs.Source == "pset" ? "Có (IFC2x3)" : "Có") : "Không";
        /// <summary>
        /// Without a map conversion, the file's own coordinates appear only when Grid reports them
        /// as national. They are rounded to whole metres, and the VN-2000 note is added only when
        /// flagged.
        /// </summary>
        public string CrsTip => Crs == null
            ? "File IFC không ghi hệ toạ độ quốc gia"
              + (Grid is { IsNational: true } g ? ". Toạ độ trong file: X " + CoordText.F(g.X, 0) + ", Y " + CoordText.F(g.Y, 0)
                 + (g.IsVn2000 ? " (dạng VN-2000)" : "") : "")
            : string.IsNullOrWhiteSpace(Crs.Name) ? "Có IfcMapConversion" : Crs.Name;

        /// <summary>Cột "Geolocation": hệ EPSG nếu Map Conversion có mã, toạ độ quốc gia trong file, hoặc "chưa có".</summary>
        public string GeoFromText => Crs != null
            ? (string.IsNullOrWhiteSpace(Crs.Name) ? "có IfcMapConversion" : Crs.Name)
            : Grid?.ShortText ?? "không ghi hệ quốc gia";

        public List<string> GridNames { get; }

        /// <summary>
        /// Copies the model's data by reference. The placement P decides the Mode, Dx, Dy, Dz and
        /// Rot columns.
        /// </summary>
        public CoordModelRow(CoordViewerModel m, CoordPlacement p)
        {
            Id = m.Id;
            // A blank name falls back to the Id, so the table never shows an empty name.
            Name = string.IsNullOrWhiteSpace(m.Name) ? m.Id : m.Name;
            Crs = m.Crs;
            Grid = m.Grid;
            GridNames = m.GridNames;
            P = p;
        }
    }

    /// <summary>Mục trong ô chọn mô hình bên cửa sổ Hệ toạ độ quốc gia.</summary>
    public sealed class CoordPickItem
    {
        public string Id { get; }
        public string Text { get; }
        public CoordPickItem(string id, string text) { Id = id; Text = text; }
    }
}
