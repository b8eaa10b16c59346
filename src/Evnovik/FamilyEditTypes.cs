/*
 * Defines the family editor's value records (planes, dimensions, drivers, flex targets) and the
 * view-model rows its WPF grids bind to. Each row class derives from FamilyEditRowBase. Its Set
 * stores the new text, raises PropertyChanged, and then passes the row, a field key and the text
 * to a commit callback supplied by whoever built the row. Bool columns are kept as "true"/"false"
 * text, so they use the same string path. FamilyEditTypeItem builds its thumbnail lazily, at most
 * once. The FamilyEditWIN part adds a Vietnamese culture and frozen status brushes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace GalvoFen.Evnovik;

/// Một mặt tham chiếu: của nguồn hoặc của mẫu (Template), mặt gốc (Origin), mặt do kích thước mẫu đẩy (Driven).
public sealed record FamilyEditPlane(string Id, string Name, string Axis, string Ref, bool Template, bool Origin, string Driven);

/// Kích thước giữa 2 mặt song song, hoặc chuỗi mặt cách đều (Eq).
public sealed record FamilyEditDim(string Id, string From, string To, string Value, IReadOnlyList<string>? Eq, string Axis)
{
    /// <summary>
    /// At least two entries are needed, so an Eq holding a single plane counts as a plain
    /// dimension.
    /// </summary>
    public bool IsEq => Eq is { Count: > 1 };
    /// <summary>
    /// For example, From "A", To "B" and Value "0.3" give "A → B = 0.3", while Eq ["A","B","C"]
    /// gives "EQ A B C".
    /// </summary>
    public string Label => IsEq ? "EQ " + string.Join(" ", Eq!) : From + " → " + To + " = " + Value;
    /// Tổng khoảng của chuỗi cách đều khi ghi bằng số (0 khi là công thức).
    public double Ref => double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}

/// Tham số hoặc kích thước đẩy một mặt; Slope = mặt đi bao nhiêu khi giá đổi 1.
public sealed record FamilyEditDriver(string Kind, string Id, double Value, double Slope, double? Min, double? Max);

/// Tham số chiều dài chạy thử co giãn từ Lo đến Hi.
public sealed record FamilyEditFlexTarget(string Key, string Name, double Value, double Lo, double Hi);

public enum FamilyEditTool { Select, Plane, Dim, Rect, Hole, Solid }

/// Một bước của hướng dẫn 5 bước.
public sealed class FamilyEditStep(string key, int no, string title, bool done, string tip)
{
    public string Key { get; } = key;
    public int No { get; } = no;
    public string Title { get; } = title;
    public bool Done { get; } = done;
    public string Tip { get; } = tip;
    /// <summary>
    /// Next is the only mutable member of a step, and it is set after the step is built.
    /// </summary>
    public bool Next { get; set; }
    /// <summary>
    /// Done takes priority over Next. Step 2 titled "X" gives "✓ 2. X" when done, "➜ 2. X" when
    /// next, and three spaces before "2. X" otherwise, so the numbers line up.
    /// </summary>
    public override string ToString() => (Done ? "✓ " : Next ? "➜ " : "   ") + No + ". " + Title;
}

/// Một loại trong danh sách loại; ảnh thu nhỏ dựng lúc rảnh.
public sealed class FamilyEditTypeItem(string name, bool isDefault) : INotifyPropertyChanged
{
    public string Name { get; } = name;
    public bool IsDefault { get; } = isDefault;
    public FamilyEditDoc? Doc { get; init; }
    ImageSource? _thumb;
    /// <summary>
    /// The setter raises the change event even when the same value is assigned.
    /// </summary>
    public ImageSource? Thumb { get => _thumb; set { _thumb = value; PropertyChanged?.Invoke(this, new(nameof(Thumb))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    public override string ToString() => IsDefault ? Name + " (mặc định)" : Name;

    /// <summary>
    /// The thumbnail is rendered at 64×48 only once. If Shape returns null, Thumb stays null and a
    /// later call tries again.
    /// </summary>
    public void Render(string view)
    {
        if (Thumb != null || Doc == null) return;
        var shape = Doc.Shape(Name);
        if (shape != null) Thumb = FamilyEditView.Render(shape, Doc.Planes, view, null, null, 64, 48, null, true);
    }
}

/// Gốc các dòng bảng hình học: đổi một ô thì gọi commit(row, field, value).
public abstract class FamilyEditRowBase<TRow> : INotifyPropertyChanged where TRow : FamilyEditRowBase<TRow>
{
    readonly System.Action<TRow, string, string> _commit;
    protected FamilyEditRowBase(System.Action<TRow, string, string> commit) => _commit = commit;
    /// <summary>
    /// A null value is treated as "", and an unchanged value returns early with no event and no
    /// commit. The field is updated before the event and the commit run, so both see the new text.
    /// Each row class here passes itself as TRow, so the cast holds.
    /// </summary>
    protected void Set(ref string f, string? v, string field, [CallerMemberName] string? prop = null)
    {
        v ??= "";
        if (f == v) return;
        f = v;
        PropertyChanged?.Invoke(this, new(prop));
        _commit.Invoke((TRow)this, field, v);
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class FamilyEditPlaneRow : FamilyEditRowBase<FamilyEditPlaneRow>
{
    /// <summary>
    /// These are editable copies. Plane keeps the original record, and it is not updated by these
    /// edits.
    /// </summary>
    string _name, _ref;
    public FamilyEditPlaneRow(FamilyEditPlane p, string id, string note, string axis, List<string> axes,
        string reference, List<string> refs, string pos, System.Action<FamilyEditPlaneRow, string, string> commit) : base(commit)
    {
        Plane = p; Id = id; Note = note; _name = p.Name; Axis = axis; Axes = axes; _ref = reference; Refs = refs; PosText = pos;
    }
    public FamilyEditPlane Plane { get; }
    public string Id { get; }
    public string Note { get; }
    /// <summary>
    /// Planes that come from the template are read-only in the grid.
    /// </summary>
    public bool CanEdit => !Plane.Template;
    public string Name { get => _name; set => Set(ref _name, value, "name"); }
    public string Axis { get; }
    public List<string> Axes { get; }
    public string Ref { get => _ref; set => Set(ref _ref, value, "ref"); }
    public List<string> Refs { get; }
    public string PosText { get; }
}

public sealed class FamilyEditDimRow : FamilyEditRowBase<FamilyEditDimRow>
{
    /// <summary>
    /// Value is kept as raw text, so a formula reaches the commit callback unchanged.
    /// </summary>
    string _from, _to, _value;
    public FamilyEditDimRow(FamilyEditDim d, string id, string text, string axis, int axisIndex, string from, string to,
        string value, string measured, string label, System.Action<FamilyEditDimRow, string, string> commit) : base(commit)
    {
        Dim = d; Id = id; Text = text; Axis = axis; AxisIndex = axisIndex; _from = from; _to = to; _value = value; NowText = measured; Label = label;
    }
    public FamilyEditDim Dim { get; }
    public string Id { get; }
    public bool IsEq => Dim.IsEq;
    public string Text { get; }
    public string Axis { get; }
    public int AxisIndex { get; }
    public string From { get => _from; set => Set(ref _from, value, "from"); }
    public string To { get => _to; set => Set(ref _to, value, "to"); }
    public string Value { get => _value; set => Set(ref _value, value, "value"); }
    /// <summary>
    /// NowText is the measured value shown beside the entered one, and it cannot be edited.
    /// </summary>
    public string NowText { get; }
    public string Label { get; }
}

public sealed class FamilyEditSolidRow : FamilyEditRowBase<FamilyEditSolidRow>
{
    string _name, _mat, _plan;
    public FamilyEditSolidRow(FamilyEditSolid s, string id, string label, string axis, string kind, string? mat,
        List<FamilyEditOpt> mats, bool isMain, bool inPlan, System.Action<FamilyEditSolidRow, string, string> commit) : base(commit)
    {
        Solid = s; Id = id; Label = label; Axis = axis; Kind = kind; _name = s.Name; _mat = mat ?? ""; Mats = mats; IsMain = isMain;
        // The flag is stored as text so that Set can handle it. InPlan converts it back, and
        // commit receives "true" or "false".
        _plan = inPlan ? "true" : "false";
    }
    public FamilyEditSolid Solid { get; }
    public string Id { get; }
    public string Label { get; }
    public string Axis { get; }
    public string Kind { get; }
    public bool IsMain { get; }
    public string Name { get => _name; set => Set(ref _name, value, "name"); }
    public string Material { get => _mat; set => Set(ref _mat, value, "mat"); }
    public List<FamilyEditOpt> Mats { get; }
    public bool InPlan { get => _plan == "true"; set => Set(ref _plan, value ? "true" : "false", "plan"); }
}

public sealed class FamilyEditVertexRow : FamilyEditRowBase<FamilyEditVertexRow>
{
    string _u, _v, _r;
    public FamilyEditVertexRow(FamilyEditVertex v, List<string> us, List<string> vs, System.Action<FamilyEditVertexRow, string, string> commit) : base(commit)
    {
        // DU and DV are read-only copies. Only U, V and R can be edited, and each goes through
        // commit.
        Index = v.Index; Kind = v.Kind; _u = v.U; _v = v.V; _r = v.R; DU = v.DU; DV = v.DV; Us = us; Vs = vs;
    }
    public int Index { get; }
    public string Kind { get; }
    public string U { get => _u; set => Set(ref _u, value, "u"); }
    public string V { get => _v; set => Set(ref _v, value, "v"); }
    public string R { get => _r; set => Set(ref _r, value, "r"); }
    public string DU { get; }
    public string DV { get; }
    public List<string> Us { get; }
    public List<string> Vs { get; }
}

public sealed class FamilyEditLineRow : FamilyEditRowBase<FamilyEditLineRow>
{
    string _name, _sub, _when, _lod, _closed;
    public FamilyEditLineRow(FamilyEditLine l, List<FamilyEditOpt> subs, System.Action<FamilyEditLineRow, string, string> commit) : base(commit)
    {
        Id = l.Id; View = l.View; Count = l.Count; Subs = subs;
        // Closed is held as "true"/"false" text, the same way as InPlan.
        _name = l.Name; _sub = l.Sub; _when = l.When; _lod = l.Lod; _closed = l.Closed ? "true" : "false";
    }
    public string Id { get; }
    public string View { get; }
    public string ViewText => FamilyEditDoc.LineViewName(View);
    public int Count { get; }
    public List<FamilyEditOpt> Subs { get; }
    public string Name { get => _name; set => Set(ref _name, value, "name"); }
    public string Sub { get => _sub; set => Set(ref _sub, value, "sub"); }
    public string When { get => _when; set => Set(ref _when, value, "when"); }
    public string Lod { get => _lod; set => Set(ref _lod, value, "lod"); }
    public bool Closed { get => _closed == "true"; set => Set(ref _closed, value ? "true" : "false", "closed"); }
}

public partial class FamilyEditWIN
{
    /// <summary>
    /// The vi-VN culture is shared by the window's code for formatting values shown to the user.
    /// </summary>
    internal static readonly System.Globalization.CultureInfo Vn = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Freezing makes each brush immutable, so WPF can share one instance everywhere it is used.
    /// </summary>
    static readonly Brush ErrBrush = Frozen(Colors.IndianRed), IdleBrush = Frozen(Colors.Gray),
        OkBrush = Frozen(Colors.SeaGreen), WarnBrush = Frozen(Colors.DarkOrange);
    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// Khối hiện trên mặt bằng.
    bool InMain(string id) => _doc.SolidInPlan(id);
}

/// Các mức tham chiếu của mặt trong họ.
internal static class DataDatabase
{
    /// <summary>
    /// Planes in EvnovikTemplates always writes "strong", the first of these two levels.
    /// </summary>
    public static readonly string[] FamilyRefs = { "strong", "weak" };
}
