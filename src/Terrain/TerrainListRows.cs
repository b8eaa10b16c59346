/*
 * Row view models for the terrain tables, each built from a domain object, with numbers turned
 * into display text through CoordText and TerrainWIN.NumShort. All rows share TerrainRowBase,
 * whose Set writes a field and raises PropertyChanged only when the value really changes, so bound
 * cells refresh without redundant events. Pit and area rows get computed results after
 * construction through Apply, which re-raises the properties that read those results. A borehole
 * owns its soil-layer rows, and editing a row's bottom makes the owner re-raise EndText, its
 * deepest bottom.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Cơ sở cho các dòng bảng — báo đổi thuộc tính để bảng cập nhật.</summary>
public abstract class TerrainRowBase : INotifyPropertyChanged {
	public event PropertyChangedEventHandler PropertyChanged;
	/// <summary>
	/// Equal values return early with no event; CallerMemberName fills name with the calling
	/// property, so setters need not pass it.
	/// </summary>
	protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null) {
		if (EqualityComparer<T>.Default.Equals(field, value)) return;
		field = value;
		PropertyChanged?.Invoke(this, new(name));
	}
	/// <summary>
	/// Used for computed properties that have no backing field, which Set cannot notify.
	/// </summary>
	protected void Raise(string name) => PropertyChanged?.Invoke(this, new(name));
	public bool Bold { get; protected set; }
}

/// <summary>Một dòng bảng lớp CAD: số chữ, số điểm, số đường, nhãn cao độ — On = lớp được lấy tự động.</summary>
public sealed class TerrainCadLayerRow : TerrainRowBase {
	public TerrainCadLayerRow(TerrainCadLayer l) {
		// Name falls back to the full layer name when Short is null or empty; On starts from the
		// layer's Auto flag.
		I = l.I; Full = l.Name; Name = string.IsNullOrEmpty(l.Short) ? l.Name : l.Short; _on = l.Auto;
		// Pts is one count summing Pts, Ins and Fac; Cnt shows zero or negative counts as an empty
		// cell.
		Text = Cnt(l.Text); Pts = Cnt(l.Pts + l.Ins + l.Fac); Lin = Cnt(l.Lin);
		// Shown as labelled/total only when both are positive, e.g. FlatLab 3 and Flat 10 give
		// "3/10"; otherwise empty.
		Flat = l.Flat > 0 && l.FlatLab > 0 ? l.FlatLab.ToString("N0", CoordText.Vn) + "/" + l.Flat.ToString("N0", CoordText.Vn) : "";
		// Only the first four samples are shown, each with up to two decimals, joined by "; ".
		Samples = string.Join("; ", l.Samples.Take(4).Select(v => v.ToString("0.##", CoordText.Vn)));
	}
	static string Cnt(int n) => n <= 0 ? "" : n.ToString("N0", CoordText.Vn);

	public int I { get; }
	public string Name { get; }
	public string Full { get; }
	bool _on;
	public bool On { get => _on; set => Set(ref _on, value); }
	public string Text { get; }
	public string Pts { get; }
	public string Lin { get; }
	public string Flat { get; }
	public string Samples { get; }
}

public sealed class TerrainLayerRow : TerrainRowBase {
	public TerrainLayerRow(TerrainLayer l) {
		Id = l.Id;
		_name = l.Name; _color = l.Color; _thickText = TerrainWIN.NumShort(l.Thick);
		_grade = l.Grade ?? "";
		// A missing soil becomes "muon", the same default the Soil setter applies to null.
		_soil = l.Soil ?? "muon";
	}

	public string Id { get; }
	string _name;
	public string Name { get => _name; set => Set(ref _name, value ?? ""); }
	string _color;
	public string Color { get => _color; set => Set(ref _color, value ?? ""); }
	string _thickText;
	public string ThickText { get => _thickText; set => Set(ref _thickText, value ?? ""); }
	string _grade;
	public string Grade { get => _grade; set => Set(ref _grade, value ?? ""); }
	string _soil;
	public string Soil { get => _soil; set => Set(ref _soil, value ?? "muon"); }
	bool _notLast = true;
	public bool NotLast { get => _notLast; set => Set(ref _notLast, value); }
}

/// <summary>Một dòng bảng Giếng. Host ≠ null = giếng con nằm trong giếng cha — không hiện đáy/độ sâu riêng.</summary>
public sealed class TerrainPitRow(TerrainPit p, TerrainPit host = null) : TerrainRowBase {
	public TerrainPit Pit { get; } = p;
	public TerrainPit Host { get; } = host;
	public TerrainPitInfo Info { get; private set; }
	/// <summary>
	/// Nested pits get a "↳ " prefix, and a warning mark is appended once Info holds any warnings.
	/// </summary>
	public string Name => (Host != null ? "↳ " : "") + Pit.Name + (Info is { Warnings.Count: > 0 } ? "  ⚠" : "");
	public string BottomText => Host == null ? CoordText.F(Pit.Bottom, 2) : "";
	/// <summary>
	/// Depth appears only for a top-level pit whose Info reports Ok; bottom and depth stay blank
	/// for nested pits.
	/// </summary>
	public string DepthText => Info is { Ok: true } && Host == null ? CoordText.F(Info.Depth, 2) : "";
	/// <summary>
	/// Both Name and DepthText read Info, so both are re-raised; BottomText depends only on the
	/// pit.
	/// </summary>
	public void Apply(TerrainPitInfo info) { Info = info; Raise("Name"); Raise("DepthText"); }
}

/// <summary>Một dòng bảng Khối đổ — ValueText: cao độ nếu là cấp phẳng, không thì bề dày.</summary>
public sealed class TerrainAreaRow(TerrainArea a) : TerrainRowBase {
	public TerrainArea Area { get; } = a;
	public TerrainAreaInfo Info { get; private set; }
	public string Name => Area.Name + (Info is { Warnings.Count: > 0 } ? "  ⚠" : "");
	/// <summary>
	/// Kind keys missing from AreaKinds are shown as the raw key.
	/// </summary>
	public string KindText => TerrainSoils.AreaKinds.TryGetValue(Area.Kind, out var l) ? l : Area.Kind;
	/// <summary>
	/// Grade areas show their level; others show thickness when positive, else nothing.
	/// </summary>
	public string ValueText => Area.IsGrade ? CoordText.F(Area.Level, 2) : Area.Thick > 0 ? TerrainWIN.NumShort(Area.Thick) : "";
	public void Apply(TerrainAreaInfo info) { Info = info; Raise("Name"); }
}

/// <summary>Một lựa chọn trong ComboBox. ToString trả Text — hiện nguyên trong khung khi combo đóng.</summary>
public sealed class TerrainChoice(string key, string text) : TerrainRowBase {
	public string Key { get; } = key;
	string _text = text;
	public string Text { get => _text; set => Set(ref _text, value ?? ""); }
	public override string ToString() => Text;
}

/// <summary>Một hố khoan trong bảng — mỗi hố một dòng, các lớp đất ở Rows.</summary>
public sealed class TerrainHoleVM : TerrainRowBase {
	public ObservableCollection<TerrainHoleRowVM> Rows { get; } = new();

	public TerrainHoleVM(TerrainBorehole h) {
		Id = h.Id; _name = h.Name; _x = CoordText.F(h.X, 3); _y = CoordText.F(h.Y, 3);
		// Z is optional; a missing value gives an empty cell rather than zero.
		_z = h.Z is { } z ? CoordText.F(z, 3) : "";
		// Each layer row gets this hole as owner so its bottom edits can refresh EndText.
		foreach (var r in h.Rows) Rows.Add(new TerrainHoleRowVM(this, r.Layer, TerrainWIN.NumShort(r.Bottom)));
	}

	public string Id { get; }
	string _name;
	public string Name { get => _name; set => Set(ref _name, value ?? ""); }
	string _x;
	public string XText { get => _x; set => Set(ref _x, value ?? ""); }
	string _y;
	public string YText { get => _y; set => Set(ref _y, value ?? ""); }
	string _z;
	public string ZText { get => _z; set => Set(ref _z, value ?? ""); }
	public string EndText {
		// Takes the largest parsable bottom across rows, skipping text TryNum rejects; e.g.
		// bottoms 3, 7 and unparsable text give 7. A result not above zero, including no rows,
		// shows empty.
		get { var m = 0d; foreach (var r in Rows) if (CoordText.TryNum(r.BottomText, out var b)) m = Math.Max(m, b); return m > 0 ? TerrainWIN.NumShort(m) : ""; }
	}
	public void RaiseEnd() => Raise("EndText");
}

/// <summary>Một dòng lớp đất của hố.</summary>
public sealed class TerrainHoleRowVM(TerrainHoleVM owner, string layer, string bottom) : TerrainRowBase {
	public string Layer {
		get => layer;
		// Null is ignored and the old layer kept, unlike the other setters, which coerce null to
		// "".
		set { if (value != null) Set(ref layer, value); }
	}
	public string BottomText {
		get => bottom;
		// RaiseEnd runs even when Set found no change, so EndText is re-raised on every
		// assignment.
		set { Set(ref bottom, value ?? ""); owner.RaiseEnd(); }
	}
}

/// <summary>Một cạnh của hố — chiều dài và loại tường theo cạnh.</summary>
public sealed class TerrainEdgeRow(int no, double len, string kind) : TerrainRowBase {
	public int No { get; } = no;
	public double Len { get; } = len;
	public string LenText => CoordText.F(Len, 2);
	string _kind = kind ?? "";
	public string Kind { get => _kind; set => Set(ref _kind, value ?? ""); }
}

/// <summary>Một dòng bảng tổng hợp khối lượng lớp đất.</summary>
public sealed class TerrainVolRow : TerrainRowBase {
	public TerrainVolRow(string pit, string pitFull, string stage, string layer, string grade, double vol, string unit, bool bold = false) {
		// Bold has a protected setter, so only this constructor marks a total row.
		Pit = pit; PitFull = pitFull; Stage = stage; Layer = layer; Grade = grade; Vol = vol; Unit = unit; Bold = bold;
	}
	public string Unit { get; }
	public string Pit { get; }
	public string PitFull { get; }
	public string Stage { get; }
	public string Layer { get; }
	public string Grade { get; }
	public double Vol { get; }
	/// <summary>
	/// Piles and segments are counts shown as whole numbers with grouping; every other unit gets
	/// two decimals.
	/// </summary>
	public string VolText => Unit is "cọc" or "đoạn" ? Vol.ToString("#,0", CoordText.Vn) : CoordText.F(Vol, 2);
}
