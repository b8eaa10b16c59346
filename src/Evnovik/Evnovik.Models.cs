/*
 * View-model rows let a table edit a family's parameters and rules, and plain data classes
 * describe a file's parameters and types. Each row copies its starting values into private fields
 * when it is built. A change passes through a private Set, which turns null into "" and ignores an
 * unchanged value. It then stores the value and hands the row, a lowercase field key and the new
 * text to the commit callback from the constructor. Only the parameter row raises change
 * notifications.
 */
using System.Linq;

namespace GalvoFen.Evnovik;

public sealed record FamilyEditOpt(string Value, string Label);

/// Một dòng bảng tham số — tên chỉ đổi được ở tham số không phải tham số chia sẻ.
public sealed class FamilyEditParamRow : System.ComponentModel.INotifyPropertyChanged
{
    readonly System.Action<FamilyEditParamRow, string, string> _commit;
    public FamilyEditParamRow(FamilyEditParam p, string value, string? tip,
        System.Action<FamilyEditParamRow, string, string> commit)
    {
        // The callback is kept so each later property change can be passed on with a field key
        // such as "name" or "value".
        _commit = commit;
        Key = p.Key; Kind = p.Kind; IsComputed = p.IsComputed;
        _name = p.Name; _by = p.By; _data = p.Data; _group = p.Group; _value = value;
        _formula = p.Formula;
        // A missing bound becomes "" rather than null, so the text-based Set and the Min/Max
        // setters always work on strings.
        _min = p.Min is double mn ? FamilyEditDoc.Num(mn) : "";
        _max = p.Max is double mx ? FamilyEditDoc.Num(mx) : "";
        ValueTip = tip;
    }
    public string Key { get; }
    public string Kind { get; }
    public bool IsComputed { get; }
    /// <summary>
    /// Only "shared" blocks renaming; any other Kind text, including unexpected ones, allows it.
    /// </summary>
    public bool CanEditName => Kind != "shared";
    public bool IsNumber => Data is "length" or "angle" or "number" or "integer";
    public string? ValueTip { get; }

    /// <summary>
    /// Notification comes before the commit callback. A "value" change raises "Value" and then
    /// "Shown". Any other field raises a null property name, which PropertyChanged listeners read
    /// as all properties changed.
    /// </summary>
    void Set(ref string f, string? v, string field)
    {
        v ??= "";
        if (f == v) return;
        f = v;
        On(field == "value" ? "Value" : null);
        if (field == "value") On(nameof(Shown));
        _commit.Invoke(this, field, v);
    }
    string _name, _by, _data, _group, _value, _formula, _min, _max;
    public string Name { get => _name; set => Set(ref _name, value, "name"); }
    public string By { get => _by; set => Set(ref _by, value, "by"); }
    public string Data { get => _data; set => Set(ref _data, value, "data"); }
    public string Group { get => _group; set => Set(ref _group, value, "group"); }
    public string Value { get => _value; set => Set(ref _value, value, "value"); }
    /// Với công thức khoá: hiện "= công thức" khi chưa tính được trị số.
    public string Shown
    {
        // For example, with IsComputed true, an empty value and formula "A*2", the getter returns
        // "= A*2". Once a value is stored, that value is shown instead.
        get => IsComputed && _value.Length == 0 && _formula.Length > 0 ? "= " + _formula : _value;
        // The setter ignores edits on computed rows, so a formula-driven value cannot be typed
        // over through Shown.
        set { if (!IsComputed) Value = value; }
    }
    public string Formula { get => _formula; set => Set(ref _formula, value, "formula"); }
    public string Min { get => _min; set => Set(ref _min, value, "min"); }
    public string Max { get => _max; set => Set(ref _max, value, "max"); }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

    public static System.Collections.Generic.List<FamilyEditOpt> ByOptions { get; } = new()
    {
        new("type", "Loại"),
        new("instance", "Đối tượng"),
    };
    /// <summary>
    /// Built once, with a label for each kind in FamilyEditDoc.DataKinds looked up in
    /// FamilyEditDoc.DataNames.
    /// </summary>
    public static System.Collections.Generic.List<FamilyEditOpt> DataOptions { get; } =
        FamilyEditDoc.DataKinds.Select(k => new FamilyEditOpt(k, FamilyEditDoc.DataNames[k])).ToList();
}

/// Một dòng điều kiện — biểu thức, mức & thông điệp soạn được.
public sealed class FamilyEditRuleRow : System.ComponentModel.INotifyPropertyChanged
{
    readonly System.Action<FamilyEditRuleRow, string, string> _commit;
    string _must, _level, _msg;
    public FamilyEditRuleRow(int index, FamilyEditRule r, System.Action<FamilyEditRuleRow, string, string> commit)
    {
        // Index is the rule's position, passed in by the caller and stored as given.
        Index = index; _commit = commit;
        _must = r.Must; _level = r.Level; _msg = r.Msg;
    }
    public int Index { get; }
    /// <summary>
    /// Works like the parameter row's Set, but raises no PropertyChanged, so the row's own bindings
    /// are not told of changes.
    /// </summary>
    void Set(ref string f, string? v, string field)
    {
        v ??= "";
        if (f == v) return;
        f = v;
        _commit.Invoke(this, field, v);
    }
    public string Must { get => _must; set => Set(ref _must, value, "must"); }
    public string Level { get => _level; set => Set(ref _level, value, "level"); }
    public string Msg { get => _msg; set => Set(ref _msg, value, "msg"); }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    public static System.Collections.Generic.List<FamilyEditOpt> LevelOptions { get; } = new()
    {
        new("error", "Lỗi"), new("warn", "Lưu ý"),
    };
}

public sealed record FamilyEditIssueRow(string Text, System.Windows.Media.Brush Brush, string Type);

/// Tham số trong FILE GALVOFEN.
public sealed class EvnovikParam
{
    public string Key { get; init; } = "";   // vd "INN_P10"
    public string Name { get; init; } = "";
    /// "family" | "shared" — nhóm trong Revit.
    public string Kind { get; init; } = "family";
    /// "type" (Loại) | "instance" (Đối tượng).
    public string By { get; init; } = "type";
    /// Kiểu dữ liệu: length/angle/number/integer/yesno/text/choice.
    public string Data { get; init; } = "length";
    public string Group { get; init; } = "";
    /// Mã sid để làm tiêu đề chia nhóm trong bảng.
    public string Sid { get; init; } = "";
    /// Các lựa chọn (giá trị, nhãn).
    public System.Collections.Generic.List<(string Key, string Text)> Options { get; init; } = new();
    public object? Default { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public string Tip { get; init; } = "";

    /// Công thức (rỗng = là tham số nhập tay).
    public string? Formula { get; init; }
    /// Điều kiện áp dụng công thức.
    public string? When { get; init; }

    public bool IsType => By == "type";
    /// <summary>
    /// A formula that is only whitespace counts as no formula, so the parameter is entered by hand.
    /// </summary>
    public bool IsComputed => !string.IsNullOrWhiteSpace(Formula);
}

/// Một loại trong FILE GALVOFEN: bộ giá trị tham số của loại.
public sealed class EvnovikFileType
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so parameter keys must match exactly.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object?> Values { get; init; }
        = new(System.StringComparer.Ordinal);
}
