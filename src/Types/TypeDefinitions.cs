using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Types;

/// <summary>Một lựa chọn của tham số kiểu liệt kê (Choice): <see cref="Key"/> là khoá ghi xuống, <see cref="Text"/> là nhãn hiển thị.</summary>
public sealed class ParamOption
{
    /// <summary>
    /// Options are matched by Key with an ordinal, case-sensitive comparison in Canon and Text.
    /// </summary>
    public ParamOption(string key, string text) { Key = key; Text = text; }
    public string Key { get; }
    public string Text { get; }
    public override string ToString() => Text;
}

/// <summary>Kết quả chỉnh sửa của tham số: giá trị chính <see cref="Value"/>, kèm những tham số khác đổi theo (<see cref="Also"/>).</summary>
public sealed class ParamEdit
{
    public ParamEdit(object? value, IReadOnlyDictionary<string, object?>? also = null)
    { Value = value; Also = also ?? new Dictionary<string, object?>(StringComparer.Ordinal); }

    public object? Value { get; }
    public IReadOnlyDictionary<string, object?> Also { get; }
}

/// <summary>Khai báo một thông số của họ kiểu (<see cref="FamilyDef"/>).
/// <see cref="Scale"/> chuyển giữa trị hiển thị và trị lưu trong.</summary>
public sealed class ParamDef
{
    public ParamKind Kind { get; init; }                       // Num / Bool / Choice / chuỗi
    public bool IsType { get; init; }                          // Thuộc Kiểu (lưu vào Kiểu) hay chỉ thuộc Hồ sơ
    public object? Def { get; init; }                          // Trị mặc định (double đã quy về đơn vị trong)
    public bool Auto { get; init; }                            // Số: cho phép để trống = tính tự động
    public Func<IReadOnlyDictionary<string, object?>, bool>? When { get; init; }   // Chỉ có nghĩa khi bộ giá trị thoả điều kiện
    public bool TypeOnly { get; init; }                        // Luôn chỉ thuộc Kiểu, không ghi lên hồ sơ
    /// <summary>Trị mặc định cũng ghi xuống (xem <see cref="Stored"/>).</summary>
    public bool Explicit { get; init; }
    public Func<object, string>? Show { get; init; }           // Hiển thị
    /// <summary>Đọc chữ nhập vào thay cho cách đọc số mặc định: (ok, value, error).</summary>
    public Func<string, (bool Ok, object? Value, string? Error)>? Read { get; init; }
    /// <summary>Nguồn của thông số (<see cref="ParamOrigin"/>).</summary>
    public ParamOrigin Origin { get; init; }
    public string? Sid { get; init; }                          // Id Thông số
    public string? Formula { get; init; }                      // Thông số tính theo công thức
    public bool ReadOnly { get; init; }                        // Ô chỉ đọc
    public bool IsColor { get; init; }                         // Chọn màu
    /// <summary>Chuỗi hiển thị tính từ cả bộ giá trị.</summary>
    public Func<IReadOnlyDictionary<string, object?>, string>? ShowAll { get; init; }
    /// <summary>Liệt kê lựa chọn của thông số.</summary>
    public Func<IEnumerable<string>>? Choices { get; init; }
    /// <summary>Trình sửa riêng của tham số: nhận cửa sổ cha, bộ giá trị và trị hiện tại; trả về (ok, trị mới).</summary>
    public Func<System.Windows.Window, IReadOnlyDictionary<string, object?>, object?, (bool Ok, object? Value)>? Editor { get; init; }
    /// <summary>Màu tự động tính từ bộ giá trị.</summary>
    public Func<IReadOnlyDictionary<string, object?>, string?>? AutoColor { get; init; }

    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string Unit { get; init; } = "";
    /// <summary>
    /// Example: internal value 0.25 with Scale 1000 is shown as 250; TryParse divides the typed
    /// value by Scale.
    /// </summary>
    public double Scale { get; init; } = 1;                // Trị hiển thị (đơn vị <see cref="Unit"/>) = trị trong × Scale
    public double Min { get; init; } = double.NegativeInfinity;
    public double Max { get; init; } = double.PositiveInfinity;
    public IReadOnlyList<ParamOption> Options { get; init; } = Array.Empty<ParamOption>();
    public string Tip { get; init; } = "";

    public bool IsComputed => !string.IsNullOrWhiteSpace(Formula);
    /// <summary>Thông số dùng chung (<see cref="ParamOrigin.Shared"/>).</summary>
    public bool IsShared => Origin == ParamOrigin.Shared;

    /// <summary>Thông số có nghĩa với bộ giá trị này không (theo <see cref="When"/>).</summary>
    public bool Relevant(IReadOnlyDictionary<string, object?> v) => When == null || When(v);

    /// <summary>Đưa trị về dạng chuẩn: sai dạng thì lấy mặc định, số kẹp theo <see cref="Min"/>/<see cref="Max"/>.</summary>
    public object? Canon(object? v)
    {
        switch (Kind)
        {
            // Any non-bool value, including null, becomes Def.
            case ParamKind.Bool:  return v is bool b ? b : Def;
            // A choice key that matches no option falls back to Def.
            case ParamKind.Choice: return v is string s && Options.Any(o => o.Key == s) ? s : Def;
            case ParamKind.Num:
                var d = v switch
                {
                    double x => (double?)x,
                    float x => x,
                    int x => x,
                    long x => x,
                    decimal x => (double)x,
                    _ => (double?)null
                };
                // NaN, infinity and non-numeric values become Def, or null if Def is not a double.
                // Finite numbers are clamped, so a value of 12 with Max 10 becomes 10.
                return d is double num && double.IsFinite(num) ? Math.Max(Min, Math.Min(Max, num)) : (Def is double dd ? dd : null);
            default:    return (v as string)?.Trim() is { Length: > 0 } str ? str : Def;   // Chuỗi: bỏ khoảng trắng hai đầu, rỗng thì lấy mặc định
        }
    }

    /// <summary>Hai trị có xem là giống nhau không (số lệch không quá 1e-6).</summary>
    public bool Same(object? a, object? b)
    {
        a = Canon(a);
        b = Canon(b);
        // Values are canonicalised before comparing, so an invalid value equals the default. Two
        // nulls (for example an Auto number left empty) count as equal.
        if (a == null || b == null) return a == null && b == null;
        // Tolerance is in internal units, not display units.
        if (a is double x && b is double y) return Math.Abs(x - y) <= 1e-6;
        return Equals(a, b);
    }

    /// <summary>Trị ghi xuống KIỂU: trùng mặc định thì bỏ (null), trừ khi <see cref="Explicit"/>.</summary>
    public object? Stored(object? v)
    {
        v = Canon(v);
        if (v == null) return null;
        // Values equal to the default are stored as null, which keeps saved types sparse. Canon
        // later fills Def back in when the value is read.
        return !Explicit && Def != null && Same(v, Def) ? null : v;
    }

    static readonly System.Globalization.CultureInfo Vn = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>Ghi thành chuỗi để hiển thị</summary>
    public string Text(object? v)
    {
        v = Canon(v);
        // When Show is set, a null value is shown as "" instead of being passed to Show.
        if (Show != null) return v == null ? "" : Show(v);
        return v switch
        {
            double x       => (Math.Round(x * Scale, 6)).ToString("0.###", Vn),
            bool b          => b ? "Có" : "Không",
            string s when Kind == ParamKind.Choice => Options.FirstOrDefault(o => o.Key == s)?.Text ?? s,
            _              => v?.ToString() ?? ""
        };
    }

    /// <summary>Đọc chuỗi đưa vào. Số trống = trị tự động (null).</summary>
    public bool TryParse(string? text, out object? value, out string? error)
    {
        error = null;
        value = null;
        var raw = (text ?? "").Trim();
        if (Read != null)
        {
            // An empty input means automatic (null) only when Auto is set; otherwise it means the
            // default. Read is not called for empty input.
            if (raw.Length == 0) { value = Auto ? null : Def; return true; }
            var (ok, v, e) = Read(raw);
            if (!ok) { error = e ?? "Giá trị chưa đúng."; return false; }
            value = Canon(v);
            return true;
        }
        // Non-numeric kinds never fail here: invalid text is replaced by the default through
        // Canon.
        if (Kind != ParamKind.Num) { value = Canon(raw); return true; }

        if (raw.Length == 0) { value = Auto ? null : Def; return true; }
        if (!Coord.CoordText.TryNum(raw, out var num) || !double.IsFinite(num))
        { error = "Nhập số cho ô " + Name.ToLower(Vn) + " (dấu phẩy thập phân)."; return false; }

        // Out-of-range input is rejected rather than clamped as Canon does. The 1e-9 margin keeps
        // a boundary value typed in display units from being rejected by rounding.
        var internalValue = Math.Round(num / Scale, 6);   // Từ đơn vị ô hiển thị về đơn vị trong
        if (internalValue < Min - 1e-9 || internalValue > Max + 1e-9)
        { error = Name + " từ " + Math.Round(Min * Scale, 6).ToString("0.###", Vn) + " đến " + Math.Round(Max * Scale, 6).ToString("0.###", Vn) + (Unit.Length > 0 ? " " + Unit : "") + (Auto ? " (để trống: tự động)." : "."); return false; }
        value = internalValue;
        return true;
    }
}

/// <summary>Một họ kiểu: các thông số, các kiểu hệ thống, cách đặt tên và tính toán.</summary>
public sealed class FamilyDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string TypeLabel { get; init; } = "";
    public IReadOnlyList<ParamDef> Params { get; init; } = Array.Empty<ParamDef>();
    public IReadOnlyList<TypeDef> SystemTypes { get; init; } = Array.Empty<TypeDef>();
    public string DefaultTypeId { get; init; } = "";
    // Tên tự động theo tham số
    public Func<IReadOnlyDictionary<string, object?>, string> AutoName { get; init; } = _ => "";
    public Func<IReadOnlyDictionary<string, object?>, string> Summary { get; init; } = _ => "";
    public Func<IReadOnlyDictionary<string, object?>, IEnumerable<(string Label, string Value)>> Info { get; init; } = _ => Array.Empty<(string, string)>();
    // Tiền tố Ký hiệu cho Loại (xem TypeMarkAuto)
    public string MarkPrefix { get; init; } = "";
    public int MarkZone { get; init; }
    public int MarkOrder { get; init; }

    /// <summary>Bộ giá trị chuẩn đã qua <see cref="Fix"/> (lỗi thì giữ bản chuẩn).</summary>
    public Dictionary<string, object?> Fixed(IReadOnlyDictionary<string, object?> v)
    {
        var g = Canon(v);
        if (Fix == null) return g;
        // If Fix throws, the canonical values without the fix are used. The result is
        // canonicalised again because Fix may add values of the wrong type or out of range.
        try { return Canon(Fix(g)); } catch { return g; }
    }
    /// <summary>Sửa bộ giá trị trước khi dùng (xem <see cref="Fixed"/>).</summary>
    public Func<Dictionary<string, object?>, Dictionary<string, object?>>? Fix { get; init; }
    /// <summary>Hình vẽ xem trước của họ.</summary>
    public TypeDraw? Preview { get; init; }
    public Func<IReadOnlyDictionary<string, object?>, TypeComputed>? Compute { get; init; }   // Tính ra kết quả phụ và kiểm tra quy tắc họ

    /// <summary>Thông số của Kiểu</summary>
    public IEnumerable<ParamDef> TypeParams => Params.Where(p => p.IsType);
    /// <summary>Thông số ghi vào Kiểu (bỏ thông số tính theo công thức)</summary>
    public IEnumerable<ParamDef> StoredParams => Params.Where(p => p.IsType && !p.IsComputed);
    /// <summary>Thông số ghi lên hồ sơ: của Kiểu, không chỉ thuộc Kiểu, không dùng chung, không tính theo công thức</summary>
    public IEnumerable<ParamDef> HostParams => Params.Where(p => p.IsType && !p.TypeOnly && !p.IsShared && !p.IsComputed);

    public ParamDef? Param(string key) => Params.FirstOrDefault(p => p.Key == key);
    public TypeDef? SystemType(string? id) => id == null ? null : SystemTypes.FirstOrDefault(t => t.Id == id);

    /// <summary>Bộ giá trị đủ khoá của mọi thông số ghi vào Kiểu, đã chuẩn hoá</summary>
    public Dictionary<string, object?> Canon(IReadOnlyDictionary<string, object?>? v)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in StoredParams)
            d[p.Key] = p.Canon(v != null && v.TryGetValue(p.Key, out var val) ? val : p.Def);
        return d;
    }

    /// <summary>Như <see cref="Canon"/>, thông số không có nghĩa với bộ giá trị thì về mặc định</summary>
    public Dictionary<string, object?> Clean(IReadOnlyDictionary<string, object?>? v)
    {
        var d = Canon(v);
        // Relevance is checked against the canonical set before any value is reset. A reset
        // therefore does not change the relevance of other parameters in this pass.
        foreach (var p in StoredParams) if (!p.Relevant(d)) d[p.Key] = p.Canon(p.Def);
        return d;
    }

    /// <summary>Tính kết quả của bộ giá trị; lỗi khi tính thì trả về thành vấn đề</summary>
    public TypeComputed Evaluate(IReadOnlyDictionary<string, object?>? v)
    {
        var d = Canon(v);
        if (Compute != null)
        {
            // A null result from Compute falls through to the default result.
            try { var c = Compute(d); if (c != null) return c; }
            catch (Exception e) { return new TypeComputed { Values = d, Issues = { new TypeRuleIssue { IsError = true, Message = "Không tính được thông số của " + Name + ": " + e.Message } } }; }
        }
        var rel = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Relevance is recorded only for type parameters. TypeComputed treats a missing key as
        // relevant.
        foreach (var p in TypeParams) rel[p.Key] = p.Relevant(d);
        return new TypeComputed { Values = d, Relevant = rel };
    }

    /// <summary>Hai bộ giá trị giống nhau trên mọi thông số có nghĩa với ít nhất một bộ.</summary>
    public bool SameValues(IReadOnlyDictionary<string, object?>? a, IReadOnlyDictionary<string, object?>? b) => Same(a, b, StoredParams);
    /// <summary>
    /// Compares only parameters written to the host: shared, type-only and computed parameters are
    /// ignored.
    /// </summary>
    public bool SameHostValues(IReadOnlyDictionary<string, object?>? a, IReadOnlyDictionary<string, object?>? b) => Same(a, b, HostParams);
    private bool Same(IReadOnlyDictionary<string, object?>? a, IReadOnlyDictionary<string, object?>? b, IEnumerable<ParamDef> ps)
    {
        var x = Canon(a);
        var y = Canon(b);
        foreach (var p in ps)
            if ((p.Relevant(x) || p.Relevant(y)) && !p.Same(x[p.Key], y[p.Key])) return false;
        return true;
    }
}

public sealed class TypeRuleIssue
{
    public string Message { get; init; } = "";
    public bool IsError { get; init; }
    public string? Key { get; init; }   // Tham số liên quan
}

public sealed class TypeComputed
{
    public Dictionary<string, object?> Values { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Relevant { get; set; } = new(StringComparer.Ordinal);   // Thông số nào có nghĩa với giá trị hiện tại (thiếu = có)
    public List<TypeRuleIssue> Issues { get; set; } = new();
    public bool HasError => Issues.Any(i => i.IsError);
    public string? FirstError => Issues.FirstOrDefault(i => i.IsError)?.Message;
    /// <summary>
    /// Keys without an entry count as relevant.
    /// </summary>
    public bool IsRelevant(string key) => !Relevant.TryGetValue(key, out var r) || r;
}

/// <summary>Một kiểu của một họ</summary>
public sealed class TypeDef
{
    public string Id { get; set; } = "";
    public string Family { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonConverter(typeof(TypeValuesConverter))]
    public Dictionary<string, object?> Values { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Ký hiệu cho Loại.</summary>
    public string? TypeMark { get; set; }
    /// <summary>Ghi chú riêng của kiểu.</summary>
    public string? Note { get; set; }
    public string? Src { get; set; }
    /// <summary>Kiểu hệ thống của họ.</summary>
    [JsonPropertyName("system")] public bool IsSystem { get; set; }
    /// <summary>Đã sửa so với bản gốc.</summary>
    [JsonPropertyName("edited")] public bool IsEdited { get; set; }
    public TypeDef Clone() => new()
    {
        Id = Id, Family = Family, Name = Name,
        Values = new Dictionary<string, object?>(Values ?? new(), StringComparer.Ordinal),
        TypeMark = TypeMark, Note = Note, Src = Src, IsSystem = IsSystem, IsEdited = IsEdited
    };
    public object? Value(string key) => Values != null && Values.TryGetValue(key, out var v) ? v : null;
    /// <summary>
    /// Only double values are returned, so an int or string stored under the key gives null.
    /// </summary>
    public double? Num(string key) => Value(key) is double d ? d : null;
    public override string ToString() => Name;   // Hiển thị thẳng trong ô liệt kê
}
