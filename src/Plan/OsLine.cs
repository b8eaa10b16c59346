using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Plan;

/// <summary>Option trong Form dropdown (kiểu nét đứt, độ dày).</summary>
public sealed class OsOpt
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public override string ToString() => Name;
}

/// <summary>Mẫu để vẽ xem trước: màu, độ dày, kiểu (chuỗi).</summary>
public sealed class OsPrev
{
    public string C { get; init; } = "#000000";
    public double W { get; init; } = 0.25;
    public double[] D { get; init; } = Array.Empty<double>();
}

/// <summary>Hàng phẳng của bảng tra cứu (WPF binding).</summary>
public abstract class OsRow : INotifyPropertyChanged
{
    /// <summary>Giá trị tạm, gán trước khi gán giá trị thật để combo chọn lại đúng mục.</summary>
    protected const string Reselect = "\u0001";
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected void OnAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    /// <summary>Do UI chọn/gõ (chứ không phải cập nhật từ code): báo cho cửa sổ để đặt kiểu nét / đổi tên.</summary>
    public Action<OsRow, string, string>? Edited { get; set; }
    protected void Raise(string field, string value)
    {
        // Edits made while the static Applying flag is set are dropped here, so a table rebuild
        // that re-fires combo SelectedValue changes never reaches the window as a user edit. The
        // flag is shared by every row of every kind.
        if (!Applying) Edited?.Invoke(this, field, value);
    }
    /// <summary>Bảng được dựng lại vẫn phát PropertyChanged (SelectedValue của combo). True để Raise bỏ qua lúc đó.</summary>
    public static bool Applying;
    /// <summary>Khoá của hàng (tên loại / mã kiểu nét), để giữ con trỏ khi dựng lại bảng.</summary>
    public abstract string Key { get; }
}

/// <summary>Một hàng Loại chú thích. Cat = khoá ("site:route:CODE"...), Name = tên đang dùng,
/// N = số thực thể loại này trên tờ,
/// Custom = người dùng đã đặt tuỳ chỉnh chứ không theo mặc định. Opts là danh sách kiểu nét để chọn.</summary>
public sealed class OsCatRow : OsRow
{
    public const string Mixed = "~";
    public override string Key => Cat;
    public string Cat { get; private set; } = "";
    public string Name { get; private set; } = "";
    public string Path { get; private set; } = "";
    public int N { get; private set; }
    public bool Custom { get; private set; }
    public bool IsSite { get; private set; }
    /// <summary>Loại tô nền: chỉ lấy màu của kiểu nét.</summary>
    public bool FillOnly { get; private set; }
    public List<OsOpt> Opts { get; private set; } = new();
    public OsPrev CutPrev { get; private set; } = new();
    public OsPrev SeePrev { get; private set; } = new();
    private string _cut = "cut", _see = "see";

    public bool IsGroup { get; private set; }
    public string GroupId { get; private set; } = "";
    public int Kids { get; private set; }
    private bool _expanded;
    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            // ArrowGeo depends on _expanded, so it has to be reported along with Expanded.
            On(); On(nameof(ArrowGeo));
        }
    }
    /// <summary>
    /// The geometries are frozen once and shared by every row.
    /// </summary>
    private static readonly Geometry GeoDown = Freeze(Geometry.Parse("M0,0 L8,0 L4,6 Z"));
    private static readonly Geometry GeoRight = Freeze(Geometry.Parse("M0,0 L6,4 L0,8 Z"));
    private static Geometry Freeze(Geometry g) { g.Freeze(); return g; }
    public Geometry ArrowGeo => _expanded ? GeoDown : GeoRight;
    public Visibility ArrowVis => IsGroup ? Visibility.Visible : Visibility.Collapsed;
    public double IndentW => IsGroup ? 0 : 24;
    public string KidsText => IsGroup ? Kids.ToString(CultureInfo.CurrentCulture) + " loại" : "";
    public Visibility KidsVis => IsGroup ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Loại dựng có nét cắt / nét thấy hay không.</summary>
    public bool HasCut { get; private set; } = true;
    public bool HasSee { get; private set; } = true;

    /// <summary>Mặc định không vẽ nét (chỉ hình tô).</summary>
    public bool NoLine { get; private set; }

    /// <summary>
    /// The column is Hidden, not Collapsed, so it keeps its space and the grid stays aligned. This
    /// only applies to site rows that lack that line kind.
    /// </summary>
    public Visibility SeeVis => IsSite && !HasSee ? Visibility.Hidden : Visibility.Visible;
    public Visibility CutVis => IsSite && !HasCut ? Visibility.Hidden : Visibility.Visible;

    /// <summary>Chú giải cho người dùng: dòng nào là gì, cột nào nghĩa gì.</summary>
    public string NameTip => IsGroup
        ? "Nhóm: bấm mũi tên, bấm đúp hoặc Enter để mở, thu. Chọn kiểu nét ở dòng nhóm là đặt cho cả nhóm; (Nhiều kiểu) là các loại trong nhóm đang khác nhau."
        : IsSite
            ? "Loại dựng trong GalvoFen."
              + (HasSee ? " Nét thấy: đường bao, đường tuyến nhìn từ trên, ở mặt bằng và tờ bản vẽ." : "")
              + (HasCut ? " Nét cắt: phần bị mặt cắt đứng cắt qua." : "")
              + (NoLine ? " Mặc định là không vẽ nét (chỉ hình tô); chọn kiểu nét thì mặt bằng, tờ bản vẽ vẽ thêm đường bao."
                        : " Để (Mặc định) thì giữ màu, nét như trước.")
              + (FillOnly ? " Loại này chỉ lấy màu của kiểu nét." : "")
              + (Cat.StartsWith("site:route:", StringComparison.Ordinal) ? " Tuyến đã đặt kiểu nét riêng ở bảng chú thích thì giữ kiểu riêng đó." : "")
            : Cat;
    public string CountText => N > 0 ? N.ToString(CultureInfo.CurrentCulture) : "";
    /// <summary>Đậm khi là nhóm hoặc đã đặt tuỳ chỉnh.</summary>
    public FontWeight NameWeight => IsGroup || Custom ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// A null from the combo is ignored, which keeps the last style. Only a real change raises
    /// PropertyChanged and reports the "cut" field.
    /// </summary>
    public string Cut { get => _cut; set { if (value == null) return; if (_cut != value) { _cut = value; On(); Raise("cut", value); } } }
    public string See { get => _see; set { if (value == null) return; if (_see != value) { _see = value; On(); Raise("see", value); } } }

    /// <summary>Cập nhật cả hàng mà không báo Edited, rồi đặt hai kiểu nét để combo chọn lại đúng mục.</summary>
    /// <param name="fillOnly">Loại tô nền: chỉ lấy màu.</param>
    /// <param name="isGroup">Là một nhóm.</param>
    /// <param name="gid">Mã nhóm.</param>
    public void Update(string cat, string name, int n, bool custom, string cut, string see, List<OsOpt> opts, OsPrev cutPrev, OsPrev seePrev, bool site = false, bool fillOnly = false, bool isGroup = false, string gid = "", int kids = 0, string path = "", bool hasCut = true, bool hasSee = true, bool noLine = false)
    {
        Cat = cat; Name = name; N = n; Custom = custom; Opts = opts;
        CutPrev = cutPrev; SeePrev = seePrev; IsSite = site; FillOnly = fillOnly;
        IsGroup = isGroup; GroupId = gid; Kids = kids;
        Path = path;
        HasCut = hasCut; HasSee = hasSee; NoLine = noLine;
        // Setting both kinds to the placeholder and raising a change for all properties forces
        // each combo to see a value change. The real value assigned next then makes it re-select
        // its item even when the old and new values are equal.
        _cut = Reselect; _see = Reselect; OnAll();   // giá trị tạm để combo chọn lại khi gán giá trị thật
        // The backing fields are written directly, so the Cut and See setters never run and Edited
        // is not raised. If the combos had bound these before the real values arrived, Update
        // would not report an edit.
        _cut = cut; _see = see; On(nameof(Cut)); On(nameof(See));
    }
}

/// <summary>Một hàng định nghĩa Kiểu nét. Id là khoá; P là kiểu gạch, Dash là mẫu gạch để vẽ xem trước.</summary>
public sealed class OsLineRow : OsRow
{
    public override string Key => Id;
    public string Id { get; private set; } = "";
    public bool Builtin { get; private set; }
    public int Used { get; private set; }
    public List<OsOpt> Pats { get; private set; } = new();
    public List<OsOpt> Widths { get; private set; } = new();
    public double[] Dash { get; private set; } = Array.Empty<double>();
    public double W { get; private set; } = 0.25;
    /// <summary>
    /// A new OsPrev is built on every read from the current colour, width and dash. A change to C
    /// reports Prev so the preview gets redrawn.
    /// </summary>
    public OsPrev Prev => new OsPrev { C = _c, W = W, D = Dash };
    public Visibility ShownVis => Builtin ? Visibility.Visible : Visibility.Collapsed;
    public string UsedText => Used > 0 ? Used.ToString(CultureInfo.CurrentCulture) : "";
    public FontStyle NameStyle => Builtin ? FontStyles.Italic : FontStyles.Normal;
    public Brush Swatch
    {
        get
        {
            // A colour string that cannot be parsed falls back to black rather than throwing
            // during binding. The brush is frozen so it can be shared safely.
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_c)); b.Freeze(); return b; }
            catch { return Brushes.Black; }
        }
    }

    private string _name = "";
    public string Name { get => _name; set { value ??= ""; if (_name != value) { _name = value; On(); Raise("name", value); } } }
    private string _c = "#000000";
    public string C { get => _c; set { if (_c != value) { _c = value; On(); On(nameof(Swatch)); On(nameof(Prev)); Raise("c", value); } } }
    private string _p = "solid";
    public string P { get => _p; set { if (value == null) return; if (_p != value) { _p = value; On(); Raise("p", value); } } }
    private string _wKey = "0.25";
    public string WKey { get => _wKey; set { if (value == null) return; if (_wKey != value) { _wKey = value; On(); Raise("w", value); } } }
    private bool _shown = true;
    /// <summary>
    /// The shown flag is reported to Edited as the text "true" or "false".
    /// </summary>
    public bool Shown { get => _shown; set { if (_shown != value) { _shown = value; On(); Raise("on", value ? "true" : "false"); } } }

    public void Update(string id, string name, bool builtin, int used, string c, double w, string p, bool shown, double[] dash, List<OsOpt> pats, List<OsOpt> widths)
    {
        Id = id; Builtin = builtin; Used = used; W = w; Dash = dash;
        Pats = pats; Widths = widths;
        // The name, colour and shown flag go to their fields without their setters, so no Edited
        // is raised. P and WKey get the placeholder first so the combos re-select their items, as
        // in the category row.
        _name = name; _c = c; _shown = shown; _p = Reselect; _wKey = Reselect;
        OnAll();   // trước, rồi mới gán p/wKey, để ComboBox thật sự chọn đúng mục khi dựng lại bảng
        // The width key is the width formatted with invariant culture and at most three decimals,
        // so it stays stable across locales. For example 0.25 gives "0.25", 0.5 gives "0.5" and
        // 1.0 gives "1", with no ".000" tail.
        _p = p; _wKey = w.ToString("0.###", CultureInfo.InvariantCulture); On(nameof(P)); On(nameof(WKey));
    }
}

/// <summary>Một hàng định nghĩa Kiểu gạch cho hình tô. Id là khoá; Seq là chuỗi mẫu gạch, Dash là mẫu để vẽ xem trước.</summary>
public sealed class OsPatRow : OsRow
{
    public override string Key => Id;
    public string Id { get; private set; } = "";
    public bool Builtin { get; private set; }
    public int Used { get; private set; }
    public double[] Dash { get; private set; } = Array.Empty<double>();
    /// <summary>Mẫu vẽ xem trước: nét đen, dày 0.35, theo Dash.</summary>
    public OsPrev Prev => new OsPrev { C = "#000000", W = 0.35, D = Dash };
    public string UsedText => Used > 0 ? Used.ToString(CultureInfo.CurrentCulture) : "";
    public FontStyle NameStyle => Builtin ? FontStyles.Italic : FontStyles.Normal;

    private string _name = "";
    public string Name { get => _name; set { value ??= ""; if (_name != value) { _name = value; On(); Raise("name", value); } } }
    private string _seq = "";
    public string Seq { get => _seq; set { value ??= ""; if (_seq != value) { _seq = value; On(); Raise("seq", value); } } }

    /// <summary>Cập nhật cả hàng mà không báo Edited.</summary>
    public void Update(string id, string name, bool builtin, int used, string seq, double[] dash)
    {
        Id = id; Builtin = builtin; Used = used; Dash = dash;
        // Like the other rows, this sets fields directly and raises one change for every property,
        // so Edited is not reported.
        _name = name; _seq = seq; OnAll();
    }
}
