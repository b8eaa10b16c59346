/*
 * Option lists for the terrain combo boxes, built once as key/text pairs from TerrainSoils tables,
 * plus the wall table row and a converter from colour text to a brush. Each option type returns
 * Text from ToString, so a closed combo shows the label instead of the type name. TerrainWallRow
 * follows the other rows: computed wall results arrive through Apply, which re-raises the
 * properties reading them.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Terrain {

	/// <summary>
	/// Kinds and Backs are built once at type initialisation and then shared by every binding.
	/// </summary>
	public static class TerrainWallUi {
		/// <summary>Loại tường/cừ — key trùng TerrainSoils.WallKinds.</summary>
		public static List<TerrainOption> Kinds { get; } = TerrainSoils.WallKinds.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();

		/// <summary>Mặt lưng tuyến cừ.</summary>
		public static List<TerrainOption> Backs { get; } = new() {
			new TerrainOption("", "Lưng về phía đất"),
			new TerrainOption("in", "Lưng về phía nét vẽ")
		};
	}

	/// <summary>Một dòng bảng Tường/Cừ.</summary>
	public sealed class TerrainWallRow : TerrainRowBase {
		public TerrainWallRow(TerrainWall w) { Wall = w; }
		public TerrainWall Wall { get; }
		public TerrainWallInfo Info { get; private set; }

		public string Name => Wall.Name + (Info != null && Info.Warnings.Count > 0 ? "  ⚠" : "");
		/// <summary>
		/// Known kind keys map to labels; any other key is shown unchanged.
		/// </summary>
		public string KindText => Wall.Kind switch {
			"larsen" => "Cừ âm dương",
			"larsenC" => "Cừ tiếp xúc",
			"pwContig" => "Cọc liền kề",
			"pwSpaced" => "Cọc cách quãng",
			"pwDouble" => "Cọc 2 hàng",
			"dw" => "Tường vây",
			_ => Wall.Kind
		};
		public string LenText => GalvoFen.Coord.CoordText.F(Wall.Length, 1);
		/// <summary>
		/// The first result with a positive count wins, checked in order sheet piles, then piles,
		/// then panels; with none, the cell is empty.
		/// </summary>
		public string QtyText => Info?.Sheet is { N: > 0 } sh ? sh.N.ToString("#,0", GalvoFen.Coord.CoordText.Vn) + " cây" :
			Info?.Pw is { N: > 0 } pw ? pw.N.ToString("#,0", GalvoFen.Coord.CoordText.Vn) + " cọc" :
			Info?.Dw is { N: > 0 } dw ? dw.N.ToString("#,0", GalvoFen.Coord.CoordText.Vn) + " panel" : "";
		/// <summary>
		/// Name and QtyText read Info and are re-raised; LenText reads only the wall.
		/// </summary>
		public void Apply(TerrainWallInfo info) { Info = info; Raise("Name"); Raise("QtyText"); }
	}

	/// <summary>Một lựa chọn — ToString trả Text (hiện nguyên trong khung khi combo đóng).</summary>
	public sealed class TerrainOption(string key, string text) {
		public string Key { get; } = key;
		public string Text { get; } = text;
		public override string ToString() => Text;
	}

	/// <summary>Bảng chọn cho các ComboBox.</summary>
	public static class TerrainUi {
		/// <summary>
		/// Returns the FillCoef key closest to k, e.g. keys 1.0 and 1.1 with k 1.04 give 1.0;
		/// OrderBy is stable, so a tie keeps the earlier key, and an empty table makes First throw.
		/// </summary>
		public static double NearestK(double k)
			=> TerrainSoils.FillCoef.Keys.OrderBy(x => System.Math.Abs(x - k)).First();

		public static List<string> Grades { get; } = TerrainSoils.Grades.ToList();
		public static List<TerrainOption> Soils { get; } = TerrainSoils.Names.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> Walls { get; } = TerrainSoils.Walls.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> Sheets { get; } = TerrainSoils.Sheets.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> PwKinds { get; } = TerrainSoils.PwKinds.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> PwLayouts { get; } = TerrainSoils.PwLayouts.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		/// <summary>
		/// Fixed choices with string keys "2" and "3", not taken from TerrainSoils.
		/// </summary>
		public static List<TerrainOption> DwBites { get; } = [new TerrainOption("2", "2 gầu"), new TerrainOption("3", "3 gầu")];
		public static List<TerrainOption> DwOrders { get; } = TerrainSoils.DwOrders.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> DwJoints { get; } = TerrainSoils.DwJoints.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainOption> SheetModes { get; } = [
			new TerrainOption("", "Đóng âm dương (khoá ngàm)"),
			new TerrainOption("out", "Đóng tiếp xúc, lưng ra ngoài"),
			new TerrainOption("in", "Đóng tiếp xúc, lưng vào hố")];
		/// <summary>
		/// An empty-key option comes first, ahead of the EdgeWallKinds entries.
		/// </summary>
		public static List<TerrainOption> EdgeKinds { get; } = [
			new TerrainOption("", "Theo vách hố"),
			.. TerrainSoils.EdgeWallKinds.Select(kv => new TerrainOption(kv.Key, kv.Value))];
		public static List<TerrainOption> AreaKinds { get; } = TerrainSoils.AreaKinds.Select(kv => new TerrainOption(kv.Key, kv.Value)).ToList();
		public static List<TerrainKOption> Ks { get; } = TerrainSoils.FillCoef.Keys.Select(k => new TerrainKOption(k)).ToList();
	}

	/// <summary>Hệ số K chuẩn — ToString trả Text (combo đóng không hiện tên kiểu).</summary>
	public sealed class TerrainKOption {
		/// <summary>
		/// Text is fixed at two decimals in the Vn culture when the option is built.
		/// </summary>
		public TerrainKOption(double k) { Key = k; Text = k.ToString("0.00", GalvoFen.Coord.CoordText.Vn); }
		public double Key { get; }
		public string Text { get; }
		public override string ToString() => Text;
	}


	/// <summary>Chuỗi màu → ô màu ngay trong bảng (hiện nguyên chuỗi là rác với người dùng).</summary>
	public sealed class TerrainColorConverter : System.Windows.Data.IValueConverter {
		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// Non-string or null values become an empty string before trimming.
			var s = (value as string ?? "").Trim();
			if (TerrainSoils.IsColor(s)) {
				// The brush is frozen so it is read-only and can be shared across threads; a parse
				// failure is swallowed and falls through to transparent.
				try { var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s)); b.Freeze(); return b; }
				catch { }
			}
			// Text rejected by IsColor or by the parser shows as a transparent cell.
			return System.Windows.Media.Brushes.Transparent;
		}
		/// <summary>
		/// Binding.DoNothing leaves the source untouched, so the converter only works one way.
		/// </summary>
		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
	}
}
