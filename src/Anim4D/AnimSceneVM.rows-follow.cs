/*
 * Row view models for an animation scene's path table and for each object's follow legs and
 * attachments. Every row wraps one AnimPath, AnimFollow or AnimAttach and writes edits straight
 * into it. The setters reject non-finite or empty input, then clamp and round the value, and skip
 * values that match what is stored. After that they raise change notifications and report the edit
 * to the AnimSceneVM that owns the row. Derived texts such as path info and leg speed ask the
 * owner for PathLength and PathUses, so the owner calls Raise, RaiseSpeed or RaisePathChoices when
 * those results may have changed.
 */
using System;
using System.Collections.Generic;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một đường đi trong bảng đường.</summary>
public sealed class AnimPathRow : BaseViewModel
{
    private readonly AnimSceneVM _owner;
    public AnimPath Path { get; }

    public AnimPathRow(AnimSceneVM owner, AnimPath path) { _owner = owner; Path = path; }

    public string Id => Path.Id;
    public string Name => Path.Name;
    /// <summary>Từ khóa, không phải nhãn: fillet hoặc centripetal (mặc định).</summary>
    public string Kind
    {
        // Any Spline value other than "fillet", including null, reads as centripetal.
        get => Path.Spline == "fillet" ? "fillet" : "centripetal";
        set
        {
            // The check compares against Kind, not Spline, so writing "centripetal" while Spline
            // is null returns early and leaves it null.
            if (string.IsNullOrEmpty(value) || Kind == value) return;
            Path.Spline = value;
            // A radius of 6 is stored only when none exists; an earlier radius is kept when
            // switching back to fillet.
            if (value == "fillet") Path.Radius ??= 6;
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(IsFillet));
            OnPropertyChanged(nameof(Radius));
            _owner.OnPathStyleEdited(this);
        }
    }
    public bool IsFillet => Kind == "fillet";
    public double Radius
    {
        get => Path.Radius ?? 6;
        set
        {
            // Non-finite values are rejected before Clamp, which would let NaN through unchanged.
            if (!double.IsFinite(value)) return;
            // For example, 250 becomes 200, 0.1 becomes 0.5, and 3.14159 becomes 3.14.
            double v = Math.Round(Math.Clamp(value, 0.5, 200), 2);
            // The comparison uses the rounded value, so typing 3.141 over a stored 3.14 raises
            // nothing.
            if (Path.Radius == v) return;
            Path.Radius = v;
            OnPropertyChanged(nameof(Radius));
            _owner.OnPathStyleEdited(this);
        }
    }
    public string Info
    {
        get
        {
            int uses = _owner.PathUses(Id);
            // The suffix reads "chưa dùng" when no leg uses the path, for example "12 điểm · 84,3
            // m · chưa dùng".
            return $"{Path.Pts.Count} điểm · {_owner.PathLength(Id).ToString("N1", AnimSceneVM.Vn)} m" + (uses > 0 ? $" · {uses} chặng" : " · chưa dùng");
        }
    }

    /// <summary>
    /// Name and Info can change outside this row, so the owner calls this to refresh them.
    /// </summary>
    internal void Raise()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Info));
    }

    public static IReadOnlyList<AnimChoice> KindChoices { get; } = new[]
    {
        new AnimChoice("fillet", "Thẳng, bo góc"),
        new AnimChoice("centripetal", "Cong mềm qua điểm"),
    };
}

/// <summary>Một chặng cho một xe chạy trên một đường trong một khoảng thời gian.</summary>
public sealed class AnimFollowRow : BaseViewModel
{
    private readonly AnimSceneVM _vm;
    public AnimObjectRow Owner { get; }
    public AnimFollow F { get; }

    public AnimFollowRow(AnimSceneVM vm, AnimObjectRow owner, AnimFollow f)
    {
        _vm = vm;
        Owner = owner;
        F = f;
    }

    public IReadOnlyList<AnimChoice> PathChoices => _vm.PathChoices;

    public string PathId
    {
        get => F.Path;
        set
        {
            // Empty ids are ignored; the id is not checked against PathChoices.
            if (string.IsNullOrEmpty(value) || F.Path == value) return;
            F.Path = value;
            Changed(nameof(PathId));
        }
    }
    public double T0
    {
        get => F.T0;
        set
        {
            if (!double.IsFinite(value)) return;
            // Times are clamped to 0–3600 seconds and rounded to hundredths.
            double v = Math.Round(Math.Clamp(value, 0, 3600), 2);
            if (F.T0 == v) return;
            F.T0 = v;
            // This keeps T0 ≤ T1 by pushing T1 up. With T1 = 3, setting T0 = 5 moves both to 5. T1
            // is notified here because Changed raises only T0.
            if (F.T1 < v) { F.T1 = v; OnPropertyChanged(nameof(T1)); }
            Changed(nameof(T0));
        }
    }
    public double T1
    {
        get => F.T1;
        set
        {
            if (!double.IsFinite(value)) return;
            double v = Math.Round(Math.Clamp(value, 0, 3600), 2);
            if (F.T1 == v) return;
            F.T1 = v;
            // This mirrors T0: lowering T1 below T0 pulls T0 down to it.
            if (F.T0 > v) { F.T0 = v; OnPropertyChanged(nameof(T0)); }
            Changed(nameof(T1));
        }
    }
    public double U0Pct
    {
        // U0 is stored as a fraction from 0 to 1 and shown as a percent, so 0.1234 reads as 12.34.
        get => Math.Round(F.U0 * 100, 2);
        set
        {
            if (!double.IsFinite(value)) return;
            // Rounding happens in percent before dividing: 33.333 becomes 33.33, which is stored
            // as 0.3333, and 150 is stored as 1.
            double u = Math.Round(Math.Clamp(value, 0, 100), 2) / 100;
            if (F.U0 == u) return;
            F.U0 = u;
            Changed(nameof(U0Pct));
        }
    }
    public double U1Pct
    {
        get => Math.Round(F.U1 * 100, 2);
        set
        {
            if (!double.IsFinite(value)) return;
            double u = Math.Round(Math.Clamp(value, 0, 100), 2) / 100;
            if (F.U1 == u) return;
            F.U1 = u;
            Changed(nameof(U1Pct));
        }
    }
    public bool Reverse
    {
        get => F.Reverse;
        set
        {
            if (F.Reverse == value) return;
            F.Reverse = value;
            Changed(nameof(Reverse));
        }
    }
    public string Ease
    {
        // A null or empty Ease reads as the default inOutSine.
        get => string.IsNullOrEmpty(F.Ease) ? "inOutSine" : F.Ease!;
        set
        {
            if (string.IsNullOrEmpty(value) || Ease == value) return;
            // The default is stored as null, so F.Ease holds only non-default easings.
            F.Ease = value == "inOutSine" ? null : value;
            Changed(nameof(Ease));
        }
    }

    /// <summary>Quãng đường chặng, mét: |u1 − u0| × độ dài đường.</summary>
    public double Distance => Math.Abs(F.U1 - F.U0) * _vm.PathLength(F.Path);
    /// <summary>Tốc độ trung bình km/h. "đứng" khi quãng đường gần 0, "nhảy" khi thời gian gần 0.</summary>
    public string SpeedText
    {
        get
        {
            double d = Distance, dt = F.T1 - F.T0;
            if (d < 0.01) return "đứng";
            if (dt < 0.01) return "nhảy";
            // For example, 100 m over 20 s is 5 m/s, which is 18 km/h after multiplying by 3.6.
            return (d / dt * 3.6).ToString("N1", AnimSceneVM.Vn);
        }
    }
    /// <summary>Chú thích của ô Tốc độ: quãng đường, thời gian, chiều, tốc độ trung bình và nhanh nhất theo kiểu tăng tốc.</summary>
    public string SpeedTip
    {
        get
        {
            double d = Distance, dt = F.T1 - F.T0;
            // Direction comes from the order of U0 and U1; Reverse separately says whether the
            // vehicle drives backwards.
            string dir = F.U1 >= F.U0 ? "xuôi chiều vẽ" : "ngược chiều vẽ";
            string tip = $"{d.ToString("N1", AnimSceneVM.Vn)} m trong {dt.ToString("0.##", AnimSceneVM.Vn)} giây, {dir}, xe {(F.Reverse ? "lùi" : "tiến")}.";
            if (d >= 0.01 && dt >= 0.01)
            {
                double kmh = d / dt * 3.6;
                tip += " Trung bình " + kmh.ToString("N1", AnimSceneVM.Vn) + " km/h";
                // This is the ratio of peak to mean speed for each easing. The derivative of t²
                // peaks at 2, and the derivative of the sine in-out peaks at π/2. Unknown names
                // fall to π/2, so a mean of 18 km/h shows a peak of about 28,3.
                double peak = Ease switch { "linear" => 1, "inQuad" or "outQuad" => 2, _ => Math.PI / 2 };
                if (peak > 1) tip += $", nhanh nhất khoảng {(kmh * peak).ToString("N1", AnimSceneVM.Vn)} km/h";
                tip += ".";
                // The 25 km/h warning tests the mean speed, not the peak.
                if (kmh > 25) tip += " Xe trên công trường thường chạy dưới 15 km/h: nên tăng thời gian chặng.";
            }
            return tip;
        }
    }

    internal void RaiseSpeed()
    {
        // Distance depends on the owner's PathLength, so the owner can refresh all three speed
        // texts without any edit to this leg.
        OnPropertyChanged(nameof(Distance));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(SpeedTip));
    }

    internal void RaisePathChoices() => OnPropertyChanged(nameof(PathChoices));

    /// <summary>
    /// Changed runs in this order: the edited property, then the speed texts, then the owner's
    /// OnFollowEdited.
    /// </summary>
    private void Changed(string prop)
    {
        OnPropertyChanged(prop);
        RaiseSpeed();
        _vm.OnFollowEdited(this);
    }

    public static IReadOnlyList<AnimChoice> EaseChoices { get; } = new[]
    {
        new AnimChoice("inOutSine", "Êm"),
        new AnimChoice("linear", "Đều"),
        new AnimChoice("inQuad", "Tăng tốc"),
        new AnimChoice("outQuad", "Giảm tốc"),
    };
}

/// <summary>Một dòng gắn xe vào xe mang trong một khoảng thời gian.</summary>
public sealed class AnimAttachRow : BaseViewModel
{
    private readonly AnimSceneVM _vm;
    public AnimObjectRow Owner { get; }
    public AnimAttach A { get; }

    public AnimAttachRow(AnimSceneVM vm, AnimObjectRow owner, AnimAttach a)
    {
        _vm = vm;
        Owner = owner;
        A = a;
    }

    public IReadOnlyList<AnimChoice> CarrierChoices => _vm.CarrierChoices;

    public string CarrierId
    {
        get => A.To;
        set
        {
            if (string.IsNullOrEmpty(value) || A.To == value) return;
            A.To = value;
            Changed(nameof(CarrierId));
        }
    }
    public double T0
    {
        get => A.T0;
        set
        {
            if (!double.IsFinite(value)) return;
            double v = Math.Round(Math.Clamp(value, 0, 3600), 2);
            if (A.T0 == v) return;
            A.T0 = v;
            // T1 is nullable and is pushed up only when it is set; null keeps the attachment until
            // the scene ends.
            if (A.T1 is { } t1 && t1 < v) { A.T1 = v; OnPropertyChanged(nameof(T1Text)); }
            Changed(nameof(T0));
        }
    }
    /// <summary>Rỗng là gắn đến hết cảnh; không rỗng là giây tháo ra.</summary>
    public string T1Text
    {
        get => A.T1 is { } t1 ? t1.ToString("0.##", AnimSceneVM.Vn) : "";
        set
        {
            string s = (value ?? "").Trim();
            double? v = null;
            if (s.Length > 0)
            {
                // For unparsable text, A.T1 stays unchanged and a re-raise makes the box show the
                // stored value again.
                if (!AnimNumConverter.TryParse(s, out double d)) { OnPropertyChanged(nameof(T1Text)); return; }
                // The lower bound is T0, so the release time can never come before the attach
                // time. With T0 = 10, typing 4 stores 10.
                v = Math.Round(Math.Clamp(d, A.T0, 3600), 2);
            }
            // The re-raise on an equal value makes the box show the formatted value, for example
            // "5" after typing "5,0".
            if (A.T1 == v) { OnPropertyChanged(nameof(T1Text)); return; }
            A.T1 = v;
            Changed(nameof(T1Text));
        }
    }
    /// <summary>move giữ hướng, rigid theo cả quay.</summary>
    public string Mode
    {
        // Any Mode other than "rigid", including null, reads as move.
        get => A.Mode == "rigid" ? "rigid" : "move";
        set
        {
            if (string.IsNullOrEmpty(value) || Mode == value) return;
            A.Mode = value;
            Changed(nameof(Mode));
        }
    }

    /// <summary>
    /// Unlike follow legs, attachments have no speed texts to refresh, so only the property and the
    /// owner are notified.
    /// </summary>
    private void Changed(string prop)
    {
        OnPropertyChanged(prop);
        _vm.OnAttachEdited(this);
    }

    public static IReadOnlyList<AnimChoice> ModeChoices { get; } = new[]
    {
        new AnimChoice("move", "Treo (giữ hướng)"),
        new AnimChoice("rigid", "Theo cả quay"),
    };
}
