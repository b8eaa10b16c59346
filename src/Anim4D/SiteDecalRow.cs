/*
 * Exposes one image decal on a route as a bindable row, reading band edges and image length
 * through the route. Each setter drops values that did not really change, then calls Set. Set runs
 * the change through the owner's Edit, normalizes the route inside that same action, and then
 * refreshes the route row and the owner. Nothing is written while the owner is loading.
 */
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một dòng "Ảnh Y trên tuyến" — ảnh gắn lên tuyến đường. Phiên bản row mỏng của <see cref="SiteRouteDecal"/>;
/// mọi thay đổi gọi <see cref="SiteLayoutVM.Edit(string, Action)"/> để Ctrl+Z hoàn nguyên và để số lên cùng lúc. Đơn vị: <see cref="SiteUnit"/>.</summary>
public sealed class SiteDecalRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;

    public SiteDecalRow(SiteLayoutVM owner, SiteRouteRow route, SiteRouteDecal d, int index)
    {
        _owner = owner;
        Route = route;
        D = d;
        Index = index;
    }

    public SiteRouteRow Route { get; }

    public SiteRouteDecal D { get; }

    public int Index { get; }

    private SiteRoute R => Route.R;

    /// <summary>
    /// An empty property name conventionally tells bindings that every property changed.
    /// </summary>
    public void Raise() => OnPropertyChanged(string.Empty);

    private void Set(string prop, Action change)
    {
        if (_owner.Loading) return;
        // The key joins route id, decal index and property, so index 0 editing Start ends in
        // ":0:Start".
        _owner.Edit("decal:" + Route.Id + ":" + Index + ":" + prop, () =>
        {
            change();
            // Normalize runs inside the edited action, so whatever it adjusts belongs to the same
            // change.
            R.Normalize();
        });
        Route.RaiseAll();
        _owner.RaiseRoute();
    }

    /// <summary>
    /// Shown 1-based: Index 0 displays "1".
    /// </summary>
    public string No => (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string Name => D.Name ?? D.File;

    public string Tip => $"{Name}: {D.Px} x {D.Py} điểm ảnh, 1 lần ảnh dài {SiteLayoutVM.F(D.ImgW(R))} m, cao {SiteLayoutVM.F(D.BandH(R))} m, in khoảng {D.Dpi(R).ToString("N0", SiteLayoutVM.Vn)} điểm ảnh mỗi inch"
        + (SiteDecalStore.ProjectPath(D.File) == null ? ". Không còn file ảnh trong dự án." : "");

    // ── Mặt gắn ───────────────────────────────────────────────────────────
    public int FaceIndex
    {
        // IndexOf gives -1 for a face not in the list, which Max turns into 0.
        get => Math.Max(0, Array.IndexOf(SiteLayoutVM.DecalFaces, D.FaceEff));
        set
        {
            var f = SiteLayoutVM.DecalFaces[Math.Clamp(value, 0, 2)];
            if (f == D.FaceEff) return;
            // Face "out" is stored as null on the decal.
            Set(nameof(FaceIndex), () => D.Face = f == "out" ? null : f);
        }
    }

    // ── Vị trí dọc tuyến ──────────────────────────────────────────────────
    public double Start
    {
        get => D.Start;
        set
        {
            // Non-finite input and differences below 1e-9 are ignored.
            if (!double.IsFinite(value) || Math.Abs(value - D.Start) < 1e-9) return;
            Set(nameof(Start), () => D.Start = value);
        }
    }

    // ── Dải dọc ───────────────────────────────────────────────────────────
    public double Bottom
    {
        get => D.BandB(R);
        set
        {
            // Compares against the route-derived band edge rather than the stored Bottom, so
            // re-entering the shown value does nothing.
            if (!double.IsFinite(value) || Math.Abs(value - Bottom) < 1e-9) return;
            Set(nameof(Bottom), () => D.Bottom = value);
        }
    }

    public double Top
    {
        get => D.BandT(R);
        set
        {
            if (!double.IsFinite(value) || Math.Abs(value - Top) < 1e-9) return;
            Set(nameof(Top), () => D.Top = value);
        }
    }

    public bool Repeat
    {
        get => D.Repeat;
        set
        {
            if (value == D.Repeat) return;
            Set(nameof(Repeat), () => D.Repeat = value);
        }
    }

    public string LenText => SiteLayoutVM.F(D.ImgW(R));
}
