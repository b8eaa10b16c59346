/*
 * A view-model row that lets one RigPart of a RigDocument be edited for animation: its joint kind,
 * motion axis, limits, a preview value and a "show when" condition tied to another part's repeat
 * count. The constructor copies the part's fields into local editable state and converts slide
 * limits from metres to millimetres for display. Setters raise notifications for every dependent
 * property and report to the owning AnimLibraryVM, through OnPartParamChanged for settings and
 * OnPartValueChanged for the preview value. Nothing reaches the part's joint, limits or axis until
 * WriteBack converts units back, picks the axis by mode and fills in a missing wheel radius, steer
 * axis and pivot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một bộ phận trong bảng cấu hình animation.</summary>
public sealed class AnimPartRow : BaseViewModel
{
    /// <summary>
    /// The wrapped part. WriteBack writes into it, and a few members write to it at once:
    /// Min/Max/Joint/Invert clear or use LimitsAuto, and SetPickedAxis stores AxisPicked and
    /// CenterPicked.
    /// </summary>
    public RigPart Part { get; }
    /// <summary>
    /// Supplies the sibling rows (Parts) for the show-choice list and the ShowText lookup, and
    /// receives change callbacks.
    /// </summary>
    private readonly AnimLibraryVM _owner;
    /// <summary>
    /// Used only as the fallback bounding box in SizeMm when the part has none.
    /// </summary>
    private readonly RigDocument _rig;

    private string _joint;
    /// <summary>
    /// Filled by ReadTrack from Extra["track"]. A perimeter above 0 is what makes a "track" joint
    /// movable (IsTrack).
    /// </summary>
    private double _trackPerimeter;
    private int _trackShoes;
    private string _showJoint = "";
    /// <summary>
    /// A null bound is open on that side, so both null means any count.
    /// </summary>
    private double? _showMin, _showMax;
    /// <summary>
    /// Written by the ShowChoices getter and compared in RefreshShowChoices, so both must build
    /// their code lists by the same rules or the notification fires on every refresh.
    /// </summary>
    private string _showChoicesKey = ""; // khóa danh sách ShowChoices đã dựng
    private string _axisMode;
    private bool _invert;
    /// <summary>
    /// Limits are held in display units, so a slide limit is in millimetres here and in metres on
    /// the part (see ToDisplay/FromDisplay).
    /// </summary>
    private double? _min, _max;
    /// <summary>
    /// The last non-empty limit unit. Joint kinds without a unit leave it unchanged, so their
    /// limits are neither cleared nor converted.
    /// </summary>
    private string _limUnit;
    /// <summary>
    /// The preview value, in display units. WriteBack does not store it.
    /// </summary>
    private double _value;

    public AnimPartRow(AnimLibraryVM owner, RigPart part, RigDocument rig)
    {
        _owner = owner; _rig = rig; Part = part;
        _joint = part.Joint ?? "fixed";
        _invert = part.Invert;
        // The first time a non-user axis is seen, it is kept as AxisImported. "file" mode can then
        // restore it after WriteBack has replaced Part.Axis with a user or picked axis. It is
        // cloned so that later writes to Axis leave it untouched.
        if (part.AxisImported == null && part.Axis is not null
            && part.AxisSource is not ("user" or "user2p"))
        { part.AxisImported = (double[])part.Axis.Clone(); part.AxisImportedSource = part.AxisSource; }
        // A user axis maps to x/y/z by its dominant unit component, and "none" if it is tilted.
        // "user2p" counts as "pick" only while the picked axis still exists; otherwise it falls
        // through to "file" or "none" like any other source.
        _axisMode = part.AxisSource switch
        {
            "user" => AxisCodeOf(part.Axis),
            "user2p" when part.AxisPicked != null => "pick",
            _ => part.Axis != null ? "file" : "none",
        };
        // The unit must be known before ToDisplay runs, so a stored slide limit of 0.25 m is shown
        // as 250 mm.
        _limUnit = LimitUnit(_joint);
        _min = ToDisplay(part.Min); _max = ToDisplay(part.Max);
        // Every other joint starts at 0.
        if (_joint == "height") _value = HeightStart(); // giá trị bắt đầu, quyết định dạng thân lúc dựng
        ReadTrack();
        // A show condition with a blank joint is dropped, which leaves the row always shown.
        if (part.Show is { } sh && !string.IsNullOrWhiteSpace(sh.Joint))
        { _showJoint = sh.Joint.Trim(); _showMin = sh.Min; _showMax = sh.Max; }
    }

    public string Id => Part.Id;
    /// <summary>
    /// "_than" marks the main body. Its setters return early and WriteBack skips it.
    /// </summary>
    public bool IsBody => Part.Id == "_than";
    /// <summary>
    /// Only element-sourced parts with a name show that name; the rest show their id.
    /// </summary>
    public string DisplayName => IsBody ? "Thân chính" : Part.Source == "element" && !string.IsNullOrWhiteSpace(Part.Name) ? Part.Name : Part.Id;
    public string ParentText => string.IsNullOrEmpty(Part.Parent) ? "" : Part.Parent == "_than" ? "Thân chính" : Part.Parent;

    /// <summary>
    /// Short status line joined with " · ". For example, a wheel with radius 0.45 m adds "R = 450
    /// mm", and a track with 40 shoes adds the shoe count and perimeter.
    /// </summary>
    public string ExtraText
    {
        get
        {
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(Part.Step)) bits.Add($"Bước {Part.Step}{(Part.Order is null ? "" : $" #{Part.Order}")}");
            if (Part.Lap == true) bits.Add("Đoạn lặp");
            // A single element is not worth mentioning, so the count appears only above one.
            if (Part.Elements is { Count: > 1 } es) bits.Add($"{es.Count} phần tử");
            if (Part.Radius is { } rr) bits.Add($"R = {(rr * 1000).ToString("N0", AnimLibraryVM.Vn)} mm");
            if (_trackShoes > 0) bits.Add($"{_trackShoes} guốc, chu vi {_trackPerimeter.ToString("N2", AnimLibraryVM.Vn)} m");
            if (Joint == "mast" && AnimPoseRow.MastPitch(Part) is { } mp) bits.Add($"Bước đốt {mp.ToString("N2", AnimLibraryVM.Vn)} m");
            if (Joint == "jib" && Part.RepeatPitch is { } jp)
                bits.Add($"Bước đoạn {jp.ToString("N2", AnimLibraryVM.Vn)} m" + (Part.JibLength0 is { } l0 ? $", cần dài {l0.ToString("N2", AnimLibraryVM.Vn)} m lúc dựng" : ""));
            if (Joint == "slide" && Part.ExtendRef is { Item1: { } root }) bits.Add($"Chạy xa theo {root}");
            if (Joint == "height") bits.Add($"Cao lúc dựng {Part.TreeHeightOrBox().ToString("N2", AnimLibraryVM.Vn)} m");
            // Adds the show condition in words, with the jib length range when ShowText can work
            // it out.
            if (ShowText() is { } sh) bits.Add(sh);
            return string.Join(" · ", bits);
        }
    }

    /// <summary>
    /// Lists at most 8 element names, with unnamed elements as "#id". With 11 elements the list
    /// ends with " (+3)". The id is added in parentheses only when the shown name differs from it.
    /// </summary>
    public string ToolTipText
    {
        get
        {
            var names = Part.Elements?.Select(e => string.IsNullOrEmpty(e.Name) ? "#" + e.Id : e.Name).Take(8).ToList()
                        ?? new List<string>();
            var more = (Part.Elements?.Count ?? 0) > 8 ? $" (+{Part.Elements!.Count - 8})" : "";
            return $"{(DisplayName == Part.Id ? DisplayName : DisplayName + " (" + Part.Id + ")")}"
                 + (names.Count > 0 ? "\nPhần tử: " + string.Join(", ", names) + more : "")
                 + $"\n{Part.Triangles:N0} tam giác";
        }
    }

    public bool IsEditable => !IsBody;

    public string Joint
    {
        get => _joint;
        set
        {
            // SetProperty returning false means the kind did not change, so nothing else is
            // recomputed.
            if (IsBody || value == null || !SetProperty(ref _joint, value)) return;
            var u = LimitUnit(value);
            // For example, rot limits of −90..90 degrees switched to slide (mm) are cleared.
            // Switching to a unitless kind such as cyl keeps them, and so does switching between
            // two kinds that share a unit.
            if (u != "" && _limUnit != "" && u != _limUnit && (_min != null || _max != null))
            {
                // đơn vị khác (độ ↔ mm) — giới hạn cũ không còn nghĩa, xóa về "chạy hết"
                _min = _max = null; Part.LimitsAuto = null;
                OnPropertyChanged(nameof(Min)); OnPropertyChanged(nameof(Max));
            }
            // A unitless kind keeps the old unit. So rot → cyl → slide still compares degrees with
            // millimetres and clears the limits.
            if (u != "") _limUnit = u;
            OnPropertyChanged(nameof(JointLabel)); OnPropertyChanged(nameof(NeedsAxis));
            OnPropertyChanged(nameof(HasJointAxis)); OnPropertyChanged(nameof(IsDriven));
            OnPropertyChanged(nameof(IsTrack)); OnPropertyChanged(nameof(CanMove));
            OnPropertyChanged(nameof(Unit)); OnPropertyChanged(nameof(SliderMin));
            OnPropertyChanged(nameof(SliderMax)); OnPropertyChanged(nameof(AxisChoices));
            // The preview resets because its old number means something else under the new kind.
            _value = value == "height" ? HeightStart() : 0; OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(ValueText));
            _owner.OnPartParamChanged(this);
        }
    }

    /// <summary>
    /// An unknown code is shown as the code itself.
    /// </summary>
    public string JointLabel => AnimLibraryVM.JointChoices.FirstOrDefault(c => c.Code == Joint)?.Label ?? Joint;
    public bool NeedsAxis => Joint is "rot" or "jib" or "slide" or "wheel" or "spin" or "mast"
                                   or "steerWheel" or "height";
    public bool IsDriven => Joint is "cyl" or "link"; // giá trị theo phần tử gốc
    public bool HasJointAxis => NeedsAxis || IsDriven;  // theo trục: trên trang Parts chính nó, trên Poses phần tử gốc
    /// <summary>
    /// A "track" without perimeter data is not movable and gets no unit.
    /// </summary>
    public bool IsTrack => Joint == "track" && _trackPerimeter > 0;

    /// <summary>
    /// Quietly ignores a missing or wrongly typed "track" object. The shoe count is the length of
    /// the "shoes" array.
    /// </summary>
    private void ReadTrack()
    {
        if (Part.Extra == null || !Part.Extra.TryGetValue("track", out var t) || t.ValueKind != JsonValueKind.Object) return;
        if (t.TryGetProperty("perimeter", out var p) && p.ValueKind == JsonValueKind.Number) _trackPerimeter = p.GetDouble();
        if (t.TryGetProperty("shoes", out var s) && s.ValueKind == JsonValueKind.Array) _trackShoes = s.GetArrayLength();
    }

    public bool IsSlide => Joint == "slide"; // khớp tịnh tiến

    // Hiện khi: bỏ trống = luôn hiện. ShowChoices = các khớp Đoạn cần lặp và Đốt lặp.
    public string ShowJoint
    {
        get => _showJoint;
        set
        {
            // Does not check that the value names a jib or mast row. A row that is no longer one
            // stays selectable through ShowChoices.
            if (IsBody || value == null || value == _showJoint) return;
            _showJoint = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasShow));
            OnPropertyChanged(nameof(ExtraText)); _owner.OnPartParamChanged(this);
        }
    }

    public bool HasShow => !string.IsNullOrEmpty(_showJoint);

    // Khoảng số đoạn/số đốt hiện bộ phận: "2..8" (từ 2 đến 8), "2.." (từ 2 trở lên),
    // "..1" (tới 1), "3" (đúng 3).
    public string ShowRange
    {
        get => FormatRange(_showMin, _showMax);
        set
        {
            if (IsBody) return;
            // On unparsable text, the property is raised again without a change so the bound field
            // reverts to the stored range.
            if (!TryParseRange(value, out var lo, out var hi)) { OnPropertyChanged(nameof(ShowRange)); return; }
            // "8..2" is stored as 2..8.
            if (lo is { } a && hi is { } b && a > b) (lo, hi) = (hi, lo); // gõ ngược thì đổi lại
            // Raised even when unchanged so text like "2 đến 8" is redrawn in the normal "2..8"
            // form.
            if (lo == _showMin && hi == _showMax) { OnPropertyChanged(); return; }
            _showMin = lo; _showMax = hi;
            OnPropertyChanged(); OnPropertyChanged(nameof(ExtraText)); _owner.OnPartParamChanged(this);
        }
    }

    /// <summary>
    /// The first entry, code "", means always shown. It is followed by every other row whose joint
    /// is jib or mast. A current choice that is no longer such a row is kept with a note so the
    /// combobox does not lose it. Reading the list also records _showChoicesKey.
    /// </summary>
    public IReadOnlyList<AnimChoice> ShowChoices
    {
        get
        {
            var list = new List<AnimChoice> { new("", "Luôn hiện") };
            foreach (var r in _owner.Parts)
                if (!ReferenceEquals(r, this) && (r.Joint is "jib" or "mast"))
                    list.Add(new(r.Id, r.Id + (r.Joint == "jib" ? " (số đoạn)" : " (số đốt)")));
            if (HasShow && !list.Any(c => c.Code == _showJoint)) list.Add(new(_showJoint, _showJoint + " (không còn là khớp lặp)"));
            _showChoicesKey = string.Join("|", list.Select(c => c.Code));
            return list;
        }
    }

    /// Báo danh sách khớp "Hiện khi" dựng lại khi tập khớp lặp đã đổi, để combobox có chỗ chọn.
    internal void RefreshShowChoices()
    {
        // Builds only the codes, with the same rules as ShowChoices. Notification is raised only
        // when they differ from the last built list, so an unchanged set does not rebuild the
        // combobox.
        var keys = new List<string> { "" };
        foreach (var r in _owner.Parts)
            if (!ReferenceEquals(r, this) && (r.Joint is "jib" or "mast")) keys.Add(r.Id);
        if (HasShow && !keys.Contains(_showJoint)) keys.Add(_showJoint);
        if (string.Join("|", keys) != _showChoicesKey) OnPropertyChanged(nameof(ShowChoices));
    }

    public string ShowToolTip => "Hiện khi: bộ phận (cả các bộ phận con) chỉ hiện khi số đoạn tay cần (khớp Đoạn cần lặp) hoặc số đốt thân (khớp Đốt lặp) nằm trong khoảng.\n"
        + "Chọn khớp, rồi gõ khoảng: 2..8 (từ 2 đến 8), 2.. (từ 2 trở lên), ..1 (tới 1), 3 (đúng 3). Số đoạn tính từ lúc dựng mô hình: 0 = như Revit, -1 = bỏ 1 đoạn.\n"
        + "Vd cáp treo 1 nhánh: ..1, cáp treo 2 nhánh: 2..; tay cần đối trọng ngắn: ..3, dài: 4..";

    /// <summary>
    /// For a jib whose pitch and initial length are known, counts become lengths as l0 + N × pitch.
    /// With l0 = 12, pitch = 2.5 and range 2..4, this gives "cần 17 đến 22 m".
    /// </summary>
    private string? ShowText()
    {
        if (!HasShow) return null;
        var txt = $"Hiện khi {_showJoint} {RangeWords(_showMin, _showMax)}";
        // Khớp Đoạn cần lặp: đổi số đoạn ra chiều dài cần — cần = dựng + N × bước
        if (_owner.Parts.FirstOrDefault(r => r.Id == _showJoint) is var j && j?.Joint == "jib"
                 && j.Part.RepeatPitch is { } p && j.Part.JibLength0 is { } l0)
            txt += _showMin is { } a && _showMax is { } b ? $" (cần {Num(l0 + a * p)} đến {Num(l0 + b * p)} m)"
                 : _showMin is { } a1 ? $" (cần từ {Num(l0 + a1 * p)} m)"
                 : _showMax is { } b1 ? $" (cần tới {Num(l0 + b1 * p)} m)" : "";
        return txt;
    }

    private static string Num(double v) => v.ToString("0.##", AnimLibraryVM.Vn);

    /// <summary>
    /// Bounds within 1e-9 of each other collapse to one number, for example (3,3) → "3". An open
    /// side is left empty, for example (2,null) → "2..".
    /// </summary>
    private static string FormatRange(double? lo, double? hi)
    {
        if (lo is null && hi is null) return "";
        if (lo is { } a && hi is { } b && Math.Abs(a - b) < 1e-9) return Num(a);
        return (lo is { } x ? Num(x) : "") + ".." + (hi is { } y ? Num(y) : "");
    }

    /// Phần nói thường: "từ 2 đến 8", "từ 2 trở lên", "tới 1", "đúng 3".
    private static string RangeWords(double? lo, double? hi)
    {
        if (lo is { } a && hi is { } b) return Math.Abs(a - b) < 1e-9 ? $"đúng {Num(a)}" : $"{Num(a)} đến {Num(b)}";
        if (lo is { } x) return $"từ {Num(x)} trở lên";
        if (hi is { } y) return $"tới {Num(y)}";
        return "(mọi giá trị)";
    }

    /// <summary>
    /// Each side is optional, may be negative and may have decimals; the parser rejects ".." alone.
    /// No spaces are allowed because TryParseRange strips them first.
    /// </summary>
    private static readonly Regex RxRange = new(@"^(-?\d+(?:\.\d+)?)?\.\.(-?\d+(?:\.\d+)?)?$", RegexOptions.CultureInvariant);
    private static readonly Regex RxNum = new(@"^-?\d+(?:\.\d+)?$", RegexOptions.CultureInvariant);

    /// Phân tích khoảng số đoạn/số đốt hiện bộ phận: "2..8", "2..", "..1", "3", ">= 2", "≤ 5",
    /// "2 đến 8", "2 tới 8". Trống = luôn hiện.
    internal static bool TryParseRange(string? text, out double? lo, out double? hi)
    {
        lo = hi = null;
        // Comma is read as a decimal point, so "2,8" is 2.8 rather than a list. "đến" and "tới"
        // become "..", so "2 đến 8" becomes "2..8".
        var t = (text ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace(",", ".")
                            .Replace("đến", "..").Replace("tới", "..");
        // Empty text is a valid range with both bounds null, meaning always shown.
        if (t.Length == 0) return true;
        double p(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        // Prefix forms are checked first. TrimStart removes the operator characters, so ">=-1"
        // leaves "-1" and gives lo = −1.
        if (t.StartsWith(">=") || t.StartsWith("≥"))
        { var n = t.TrimStart('>', '=', '≥'); if (!RxNum.IsMatch(n)) return false; lo = p(n); return true; }
        if (t.StartsWith("<=") || t.StartsWith("≤"))
        { var n = t.TrimStart('<', '=', '≤'); if (!RxNum.IsMatch(n)) return false; hi = p(n); return true; }
        // A single number sets both bounds, giving an exact count.
        if (RxNum.IsMatch(t)) { lo = hi = p(t); return true; }
        var m = RxRange.Match(t);
        // This rejects ".." with no numbers on either side.
        if (!m.Success || (!m.Groups[1].Success && !m.Groups[2].Success)) return false;
        if (m.Groups[1].Success) lo = p(m.Groups[1].Value);
        if (m.Groups[2].Success) hi = p(m.Groups[2].Value);
        return true;
    }

    // ---- Trục chuyển động ----
    public string AxisMode
    {
        get => _axisMode;
        // When the mode changes, HasAxis is raised and the owner is told. Body rows are not
        // guarded here.
        set { if (value == null || !SetProperty(ref _axisMode, value)) return; OnPropertyChanged(nameof(HasAxis)); _owner.OnPartParamChanged(this); }
    }

    public IReadOnlyList<AnimChoice> AxisChoices
    {
        get
        {
            var list = new List<AnimChoice>();
            // "file" is offered only when an imported axis exists, with a label that names where
            // that axis came from.
            if (Part.AxisImported != null)
            {
                var label = Part.AxisImportedSource switch
                {
                    "truc" => "Theo cây trục",
                    "auto" => Joint is "wheel" or "steerWheel" ? "Tự dò (bánh xe)" : "Tự dò",
                    "node" => "Theo nút glb",
                    _ => "Theo file",
                };
                list.Add(new("file", label));
            }
            if (Part.AxisPicked != null) list.Add(new("pick", "Theo 2 điểm"));
            list.Add(new("x", "Trục X (ngang)")); list.Add(new("y", "Trục Y (dọc thân)")); list.Add(new("z", "Trục Z (đứng)"));
            // "none" is offered only when there is no imported axis to fall back on.
            if (Part.AxisImported == null) list.Add(new("none", "Chưa có"));
            return list;
        }
    }

    public bool HasAxis => AxisMode switch { "file" => Part.AxisImported != null, "pick" => Part.AxisPicked != null, "x" or "y" or "z" => true, _ => false };

    /// <summary>
    /// The picked axis and centre are stored on the part at once. Already in "pick" mode, the
    /// AxisMode setter would see no change, so HasAxis and the owner are raised by hand; otherwise
    /// setting AxisMode raises them.
    /// </summary>
    public void SetPickedAxis(double[] axis, double[] center)
    {
        if (IsBody) return;
        Part.AxisPicked = axis; Part.CenterPicked = center;
        OnPropertyChanged(nameof(AxisChoices));
        if (_axisMode == "pick") { OnPropertyChanged(nameof(HasAxis)); _owner.OnPartParamChanged(this); }
        else AxisMode = "pick";
    }

    /// <summary>
    /// An unknown code gives null, which WriteBack writes as no axis.
    /// </summary>
    private static double[]? AxisOfCode(string code) => code switch
    {
        // trục X = (1,0,0); trục Y → (0,0,-1); trục Z → (0,1,0).
        "x" => new double[] { 1, 0, 0 },
        "y" => new[] { 0.0, 0, -1 },
        "z" => new[] { 0.0, 1, 0 },
        _ => null,
    };

    /// <summary>
    /// Tests index 0 for x, index 2 for y and index 1 for z, matching the vectors of AxisOfCode.
    /// The sign is ignored, and any axis not within 1e-6 of a unit axis, such as (0.7,0.7,0), gives
    /// "none".
    /// </summary>
    private static string AxisCodeOf(double[]? a)
    {
        if (a == null || a.Length < 3) return "none";
        if (Math.Abs(Math.Abs(a[0]) - 1) < 1e-6) return "x";
        if (Math.Abs(Math.Abs(a[2]) - 1) < 1e-6) return "y";
        if (Math.Abs(Math.Abs(a[1]) - 1) < 1e-6) return "z";
        return "none";
    }

    public bool Invert
    {
        get => _invert;
        set
        {
            if (IsBody || !SetProperty(ref _invert, value)) return;
            // Only auto-detected limits are mirrored. Min −30 and max 90 become min −90 and max
            // 30; a lone min of 10 becomes a lone max of −10. Limits typed by hand stay as they
            // are.
            if (Part.LimitsAuto == true && (_min != null || _max != null))
            {
                // Giới hạn tự dò chiếu lại qua trục đảo — giữ khoảng [−max, −min]
                var nmin = _max is { } mx ? -mx : (double?)null;
                var nmax = _min is { } mi ? -mi : (double?)null;
                _min = nmin; _max = nmax;
                OnPropertyChanged(nameof(Min)); OnPropertyChanged(nameof(Max));
                OnPropertyChanged(nameof(SliderMin)); OnPropertyChanged(nameof(SliderMax));
            }
            _owner.OnPartParamChanged(this);
        }
    }

    /// <summary>
    /// The order matters: slide, mast and jib are matched before the track/height and axis cases.
    /// </summary>
    public string Unit => Joint switch
    {
        "slide" => "mm", "mast" => "đốt", "jib" => "đoạn",
        _ when IsTrack || Joint == "height" => "m",
        _ when NeedsAxis => "°", _ => ""
    };

    // Mỗi dạng khớp nhập giới hạn theo một đơn vị khác nhau —
    // độ cho quay/cuộn, mm cho tịnh tiến, m cho xích/chiều cao, số đếm cho đốt/đoạn.
    private static string LimitUnit(string j) => j == "slide" ? "mm" : j is "track" or "height" ? "m"
        : j is "mast" or "jib" ? "count"
        : j is "rot" or "spin" or "wheel" or "steerWheel" ? "deg" : "";

    public double? Min
    {
        get => _min;
        set
        {
            // Clearing LimitsAuto stops Invert from mirroring these limits later.
            if (!SetProperty(ref _min, value)) return;
            Part.LimitsAuto = null; // người dùng nhập tay — không còn là giới hạn tự dò
            OnPropertyChanged(nameof(SliderMin)); OnPropertyChanged(nameof(SliderMax));
            _owner.OnPartParamChanged(this);
        }
    }
    public double? Max
    {
        get => _max;
        set
        {
            if (!SetProperty(ref _max, value)) return;
            Part.LimitsAuto = null;
            OnPropertyChanged(nameof(SliderMin)); OnPropertyChanged(nameof(SliderMax));
            _owner.OnPartParamChanged(this);
        }
    }
    /// <summary>
    /// Metres to millimetres, rounded to 3 decimals, so 0.1234567 becomes 123.457. FromDisplay
    /// divides back. Every other unit passes through unchanged.
    /// </summary>
    private double? ToDisplay(double? v) => v is null ? null : _limUnit == "mm" ? Math.Round(v.Value * 1000, 3) : v;
    private double? FromDisplay(double? v) => v is null ? null : _limUnit == "mm" ? v.Value / 1000 : v;

    public bool CanMove => (NeedsAxis || IsTrack) && !IsBody;
    /// Thang thanh trượt: theo giới hạn khi có, không thì theo phạm vi hợp lý của đơn vị khớp.
    public double SliderMin => Joint == "rot" ? Lo(Min, Max, -180) : Joint == "slide" ? Lo(Min, Max, -SizeMm())
        : IsTrack ? -Math.Round(_trackPerimeter, 2) : Joint == "jib" ? Lo(Min, Max, -1)
        : Joint == "height" ? Lo(Min, Max, Math.Round(Part.TreeHeightOrBox() * 0.3, 2)) : Min ?? 0;
    public double SliderMax => Joint == "rot" ? Hi(Min, Max, 180) : Joint == "slide" ? Hi(Min, Max, SizeMm())
        : IsTrack ? Math.Round(_trackPerimeter, 2) : Joint == "mast" ? (Max ?? 20) : Joint == "jib" ? Hi(Min, Max, 8)
        : Joint == "height" ? Hi(Min, Max, Math.Round(Part.TreeHeightOrBox() * 1.5, 2)) : Max ?? 360;
    private static double Lo(double? a, double? b, double d) => a is { } x && b is { } y ? Math.Min(x, y) : a ?? d;
    private static double Hi(double? a, double? b, double d) => a is { } x && b is { } y ? Math.Max(x, y) : b ?? d;
    /// Chiều cao bắt đầu: Init khi có (> 0.05), không thì chiều cao của bộ phận (làm tròn 2 số lẻ).
    private double HeightStart() => Part.Init > 0.05 ? Part.Init : Math.Round(Part.TreeHeightOrBox(), 2);

    /// Nút ⟲: về lại giá trị bắt đầu của khớp.
    public void ResetValue() => Value = Joint == "height" ? HeightStart() : 0;
    /// Hành trình mặc định (mm): cạnh lớn nhất khối bao bộ phận, không thì của cả mô hình; ít nhất 100.
    private double SizeMm()
    {
        // The largest bounding-box edge in millimetres, with a floor of 100: an edge of 0.05 m
        // gives 100. With no box on the part or the rig it uses 1 m, giving 1000.
        var bb = Part.Bbox ?? _rig.Bbox;
        return Math.Max(100, Math.Round((bb?.MaxSize() ?? 1) * 1000));
    }

    public double Value
    {
        get => _value;
        set
        {
            var raw = value;
            // NaN and infinities are left unrounded. A typed 2.6 becomes 3.
            if (Joint is "mast" or "jib" && double.IsFinite(value)) value = Math.Round(value); // đốt/đoạn nguyên
            if (!SetProperty(ref _value, value))
            {
                // If the old value was already 3, SetProperty reports no change. Raising Value
                // again makes the input show 3 instead of 2.6.
                if (raw != value) OnPropertyChanged(nameof(Value)); // số đã làm tròn trùng giá trị cũ — báo lại để ô nhập hiện số tròn
                return;
            }
            OnPropertyChanged(nameof(ValueText));
            // Value edits use the owner's separate value callback, not OnPartParamChanged.
            _owner.OnPartValueChanged();
        }
    }

    /// <summary>
    /// Fixed rows show no text. Otherwise counts and millimetres have no decimals, track and height
    /// show two, and angles one.
    /// </summary>
    public string ValueText => CanMove ? Value.ToString(Joint is "slide" or "mast" or "jib" ? "N0"
        : IsTrack || Joint == "height" ? "N2" : "N1", AnimLibraryVM.Vn) + " " + Unit : "";

    /// Giá trị gửi cho rig: mm → m với khớp tịnh tiến; còn lại để nguyên.
    public double RigValue => Joint == "slide" ? Value / 1000.0 : Value;

    public void WriteBack()
    {
        if (IsBody) return;
        // The show condition keeps the Extra of the existing Show. Limits are converted back to
        // metres and then ordered.
        Part.Joint = Joint; Part.Invert = Invert;
        // Số đoạn/số đốt hiện bộ phận này — lưu về Show; giữ Extra của bản gốc
        // để không mất khóa do công cụ khác đặt.
        Part.Show = string.IsNullOrEmpty(_showJoint) ? null : new RigShow()
        { Joint = _showJoint, Min = _showMin, Max = _showMax, Extra = Part.Show?.Extra };
        Part.Min = FromDisplay(Min); Part.Max = FromDisplay(Max);
        // Giới hạn gõ ngược (vd "100 mm, 0 mm") thì hoán đổi cho đúng.
        if (Part.Min is { } a && Part.Max is { } b && a > b) { Part.Min = b; Part.Max = a; }
        // Centre is cleared first so only "pick" mode leaves one set.
        Part.Center = null;
        switch (AxisMode)
        {
            // Axes are cloned so later edits to the imported or picked arrays do not alter the
            // written axis.
            case "file": Part.Axis = Part.AxisImported is null ? null : (double[])Part.AxisImported.Clone(); Part.AxisSource = Part.AxisImportedSource ?? "none"; break;
            case "pick": Part.Axis = Part.AxisPicked is null ? null : (double[])Part.AxisPicked.Clone();
                         Part.Center = Part.CenterPicked is null ? null : (double[])Part.CenterPicked.Clone(); Part.AxisSource = Part.AxisPicked == null ? "none" : "user2p"; break;
            case "x": case "y": case "z": Part.Axis = AxisOfCode(AxisMode); Part.AxisSource = "user"; break;
            default: Part.Axis = null; Part.AxisSource = "none"; break;
        }
        // Runs after the axis switch because the radius uses the axis just written. An existing
        // radius is never replaced.
        if (Joint is "wheel" or "steerWheel")
        {
            // Bán kính bánh: chưa có thì lấy nửa cạnh lớn nhất khối bao, bỏ qua cạnh theo trục quay.
            if (Part.Radius == null && Part.Axis is { Length: 3 })
            {
                var amin = Part.Bbox?.Min; var amax = Part.Bbox?.Max;
                if (amin is { Length: >= 3 } && amax is { Length: >= 3 })
                {
                    int ax = 0;
                    // The bounding-box edge along the axis's dominant component is skipped. For
                    // axis (1,0,0) and extents 0.2, 0.9, 0.9 m, the radius is 0.45.
                    for (int k = 1; k < 3; k++) if (Math.Abs(Part.Axis[k]) > Math.Abs(Part.Axis[ax])) ax = k;
                    double r = 0;
                    for (int k = 0; k < 3; k++) if (k != ax) r = Math.Max(r, (Part.Bbox!.Max[k] - Part.Bbox.Min[k]) / 2);
                    if (r > 1e-3) Part.Radius = Math.Round(r, 6);
                }
            }
        }
        // The default steer axis equals the vector AxisOfCode gives for "z".
        if (Joint == "steerWheel" && Part.SteerAxis == null) Part.SteerAxis = new[] { 0d, 1, 0 };
        // Chưa có điểm xoay thì lấy tâm khối bao bộ phận.
        if (Part.Pivot == null && Part.Bbox is { Min: not null, Max: not null } tb)
            Part.Pivot = new[] { (tb.Min[0] + tb.Max[0]) / 2, (tb.Min[1] + tb.Max[1]) / 2, (tb.Min[2] + tb.Max[2]) / 2 };
    }
}
