/*
 * Holds the phase-filter rules: built-in and project-stored filters, status names and colours, and
 * the sorting of elements and keyed items into hidden, shown and tinted sets. Filters are read
 * from a PhaseStore through All or Get, falling back to BuiltIn when the store has none. Colours
 * come from Palette, which overlays the store's graphics entries on a PhasePalette. Classify then
 * takes a status map, a filter and that palette and fills a PhaseClassified. UnlinkedStatus,
 * DaySpan and SoilDemo derive statuses and day ranges from phase windows.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing;

/// <summary>
/// 5 bộ lọc có sẵn + từ điển màu + phân loại phần tử theo bộ lọc giai đoạn.
/// Đã bỏ (Gone) = ẩn trong MỌI bộ lọc giai đoạn.
/// </summary>
public static class PhaseFilters
{
    public const string DefaultId = "bptc";
    /// <summary>
    /// Sentinel for the Status field of a graphics entry; Palette routes such an entry to the
    /// halftone colour instead of a per-status colour.
    /// </summary>
    public const int HalftoneKey = -1;

    /// <summary>
    /// One-letter aliases that keep the BuiltIn table readable, one letter per display mode.
    /// </summary>
    private const PhaseShow A = PhaseShow.AsIs, O = PhaseShow.Override, H = PhaseShow.Halftone, X = PhaseShow.Hide;

    /// <summary>Màu nền đất khi bộ lọc để Phá dỡ hiện nguyên trạng (xem SoilDemo).</summary>
    public const string SoilAsIsHex = "#8D6E63";

    public static string StatusName(PhaseStatus s) => s switch
    {
        PhaseStatus.ExistingBase => "Hiện trạng",
        PhaseStatus.Existing => "Hiện hữu",
        PhaseStatus.New => "Mới",
        PhaseStatus.InProgress => "Đang thi công",
        PhaseStatus.Temporary => "Tạm",
        PhaseStatus.Demolished => "Phá dỡ",
        PhaseStatus.Future => "Chưa thi công",
        PhaseStatus.Gone => "Đã bỏ",
        _ => "Chưa gắn",
    };

    /// <summary>
    /// Statuses without an arm, such as Gone and the unlinked default, get the same grey as
    /// ExistingBase.
    /// </summary>
    public static PhaseColor DefaultColor(PhaseStatus s) => s switch
    {
        PhaseStatus.ExistingBase => PhaseColor.Hex("#9E9E9E", 1.0),
        PhaseStatus.Existing => PhaseColor.Hex("#BDBDBD", 1.0),
        PhaseStatus.New => PhaseColor.Hex("#43A047", 1.0),
        PhaseStatus.InProgress => PhaseColor.Hex("#4FC3F7", 1.0),
        PhaseStatus.Temporary => PhaseColor.Hex("#FFB300", 1.0),
        PhaseStatus.Demolished => PhaseColor.Hex("#E53935", 0.6),
        PhaseStatus.Future => PhaseColor.Hex("#90A4AE", 0.3),
        _ => PhaseColor.Hex("#9E9E9E", 1.0),
    };

    public static PhaseColor ColorOf(PhaseStatus s) => DefaultColor(s);

    /// <summary>
    /// Builds a definition from seven per-status modes and forces Gone to Hide. The default
    /// (unlinked) status is not in the dictionary, so ShowOf decides how it displays.
    /// </summary>
    private static PhaseFilterDef Make(string id, string name, PhaseShow baseShow,
        PhaseShow existing, PhaseShow nw, PhaseShow inProgress, PhaseShow temporary,
        PhaseShow demolished, PhaseShow future) => new()
    {
        Id = id, Name = name,
        Show = new Dictionary<PhaseStatus, PhaseShow>
        {
            [PhaseStatus.ExistingBase] = baseShow, [PhaseStatus.Existing] = existing,
            [PhaseStatus.New] = nw, [PhaseStatus.InProgress] = inProgress,
            [PhaseStatus.Temporary] = temporary, [PhaseStatus.Demolished] = demolished,
            [PhaseStatus.Future] = future, [PhaseStatus.Gone] = PhaseShow.Hide,
        },
    };

    /// <summary>
    /// Serialises as nine integers, one per status cast from indices 0 through 8, so the list order
    /// follows the enum's numeric order.
    /// </summary>
    public static PhaseFilterData ToData(PhaseFilterDef f) => new()
    {
        Id = f.Id, Name = f.Name,
        Show = Enumerable.Range(0, 9).Select(i => (int)f.ShowOf((PhaseStatus)i)).ToList(),
    };

    public static PhaseFilterDef FromData(PhaseFilterData d)
    {
        var show = new Dictionary<PhaseStatus, PhaseShow>();
        for (var i = 0; i < 9; i++)
        {
            // A missing or short Show list reads as 0 for the absent positions.
            var v = d.Show != null && i < d.Show.Count ? d.Show[i] : 0;
            // Values outside 0 to 3 fall back to the PhaseShow default rather than throwing.
            show[(PhaseStatus)i] = v is >= 0 and <= 3 ? (PhaseShow)v : default;
        }
        // Whatever was stored, Gone is hidden again here, matching Make.
        show[PhaseStatus.Gone] = PhaseShow.Hide;
        return new PhaseFilterDef { Id = d.Id ?? "", Name = d.Name ?? "", Show = show };
    }

    /// <summary>Bộ lọc của dự án; không có thì dùng bộ lọc có sẵn.</summary>
    public static IReadOnlyList<PhaseFilterDef> All(PhaseStore? store)
    {
        // Stored filters with an empty Id are dropped before conversion. If nothing remains, the
        // built-in set is used.
        var list = store?.Filters?.Where(f => !string.IsNullOrEmpty(f.Id)).Select(FromData).ToList();
        if (list == null || list.Count <= 0)
            return BuiltIn;
        return list;
    }

    /// <summary>
    /// Lookup order is the exact id, then DefaultId, then the first filter in the list.
    /// </summary>
    public static PhaseFilterDef Get(PhaseStore? store, string id)
    {
        var all = All(store);
        foreach (var f in all)
            if (f.Id == id) return f;
        foreach (var f in all)
            if (f.Id == DefaultId) return f;
        return all[0];
    }

    public static PhaseFilterDef Get(string id) => Get(null, id);

    /// <summary>
    /// Later graphics entries for the same status overwrite earlier ones. Statuses outside -1 and 0
    /// through 8 are ignored.
    /// </summary>
    public static PhasePalette Palette(PhaseStore? store)
    {
        var palette = new PhasePalette();
        if (store?.Graphics != null)
        {
            foreach (var g in store.Graphics)
            {
                var color = PhaseColor.Hex(g.Color, g.Opacity);
                if (g.Status == HalftoneKey)
                    palette.Halftone = color;
                else if (g.Status >= 0 && g.Status <= 8)
                    palette.Colors[(PhaseStatus)g.Status] = color;
            }
        }
        return palette;
    }

    /// <summary>
    /// Only keys with these prefixes are added to the shown set in Classify when their mode
    /// displays as-is.
    /// </summary>
    public static bool IsShoreKey(string k) =>
        k.StartsWith("sheet:", StringComparison.Ordinal)
        || k.StartsWith("kp:", StringComparison.Ordinal)
        || k.StartsWith("shore:", StringComparison.Ordinal);

    /// <summary>
    /// A non-default status is kept. The unlinked default becomes ExistingBase or Gone depending on
    /// the flag.
    /// </summary>
    public static PhaseStatus Effective(PhaseStatus s, bool unlinkedAsExisting)
    {
        if (s != default) return s;
        return unlinkedAsExisting ? PhaseStatus.ExistingBase : PhaseStatus.Gone;
    }

    public static PhaseStatus Effective(PhaseStatus s, PhaseStatus unlinkedAs) => s != default ? s : unlinkedAs;

    /// <summary>Giai đoạn lá (không phải hiện trạng, không phải cha) kết thúc muộn nhất.</summary>
    public static PhaseWindow? LastLeaf(IEnumerable<PhaseWindow> windows)
    {
        PhaseWindow? last = null;
        foreach (var w in windows)
        {
            // Existing and parent windows are skipped, as are windows that end at or before they
            // start. On equal ends the later one in the sequence wins.
            if (w.IsExisting || w.IsParent || w.End <= w.Start) continue;
            if (last == null || w.End >= last.End)
                last = w;
        }
        return last;
    }

    /// <summary>
    /// Places an unlinked item relative to the latest-ending leaf phase, measured at the view time
    /// or, without one, at the end of window w.
    /// </summary>
    public static PhaseStatus UnlinkedStatus(UnlinkedRule rule, List<PhaseWindow> windows, PhaseWindow w, DateTime? view = null)
    {
        if (rule == UnlinkedRule.Hidden) return PhaseStatus.Gone;
        if (rule == default) return PhaseStatus.ExistingBase;

        var leaf = LastLeaf(windows);
        if (leaf == null) return PhaseStatus.ExistingBase;

        var at = view ?? w.End;
        // Each leaf edge is pulled in by one minute so that a view exactly on a boundary is not
        // counted as inside the leaf. For example, with a leaf from day 5 to day 10 viewed at day
        // 7, leafStart is before the view and leafEnd after it, so the result is InProgress.
        var leafStart = leaf.Start.AddMinutes(1);
        var leafEnd = leaf.End.AddMinutes(-1);
        if (leafStart >= at) return PhaseStatus.Future;
        if (leafEnd > at) return PhaseStatus.InProgress;
        // Once the leaf has finished, it counts as New if it ended after w started, otherwise as
        // Existing.
        return leafEnd > w.Start ? PhaseStatus.New : PhaseStatus.Existing;
    }

    /// <summary>Khoảng ngày (OADate) của giai đoạn; hiện trạng là một ngày trước khi kết thúc.</summary>
    public static (double, double)? DaySpan(PhaseWindow? w)
    {
        if (w == null) return null;
        if (w.IsExisting)
        {
            // An existing window whose end is near DateTime.MinValue is treated as having no date.
            if (w.End <= DateTime.MinValue.AddDays(5)) return null;
            // The existing state is pinned to a single day, two days before the end date.
            var day = w.End.Date.AddDays(-2).ToOADate();
            return (day, day);
        }
        if (w.End <= w.Start || w.Start <= DateTime.MinValue.AddDays(1)) return null;
        var start = w.Start.Date.ToOADate();
        // The end is exclusive: one day is taken off and the result is clamped to the start. For
        // example, a start on day 3 at 10:00 and an end on day 6 at 00:00 give the range day 3 to
        // day 5.
        return (start, Math.Max(start, w.End.AddDays(-1).Date.ToOADate()));
    }

    /// <summary>
    /// Returns the start day, the demolition display mode and its colour for the soil layer. It
    /// returns null for existing windows, undated windows or filters that hide Demolished.
    /// </summary>
    public static (double, PhaseShow, PhaseColor)? SoilDemo(PhaseWindow? w, PhaseFilterDef? filter, PhasePalette? palette)
    {
        if (w == null || w.IsExisting || filter == null) return null;
        var show = filter.ShowOf(PhaseStatus.Demolished);
        if (show == PhaseShow.Hide) return null;
        if (DaySpan(w) is not { } span) return null;

        palette ??= new PhasePalette();
        // As-is mode uses the fixed soil colour rather than a palette colour.
        var color = show switch
        {
            PhaseShow.Override => palette.ColorOf(PhaseStatus.Demolished),
            PhaseShow.Halftone => palette.Halftone,
            _ => PhaseColor.Hex(SoilAsIsHex, 1.0),
        };
        return (span.Item1, show, color);
    }

    /// <summary>
    /// The flag maps to ExistingBase or Gone, the same two values the key-based branch of the other
    /// overload uses.
    /// </summary>
    public static PhaseClassified Classify(IReadOnlyDictionary<string, PhaseStatus> statuses, PhaseFilterDef filter,
        bool unlinkedAsExisting, PhasePalette? palette = null) =>
        Classify(statuses, filter, unlinkedAsExisting ? PhaseStatus.ExistingBase : PhaseStatus.Gone, palette);

    public static PhaseClassified Classify(IReadOnlyDictionary<string, PhaseStatus> statuses, PhaseFilterDef filter,
        PhaseStatus unlinkedAs, PhasePalette? palette = null)
    {
        // Keyed items collapse the unlinked fallback to Gone or ExistingBase, while numeric
        // element ids use unlinkedAs as given.
        var keyUnlinked = unlinkedAs == PhaseStatus.Gone ? PhaseStatus.Gone : PhaseStatus.ExistingBase;
        palette ??= new PhasePalette();
        var result = new PhaseClassified();

        foreach (var (key, value) in statuses)
        {
            // Keys that parse as non-negative integers are element ids and land in exactly one of
            // Hidden, Tinted or Shown.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id >= 0)
            {
                var st = Effective(value, unlinkedAs);
                switch (filter.ShowOf(st))
                {
                    case PhaseShow.Hide:
                        result.Hidden.Add(id);
                        break;
                    case PhaseShow.Override:
                        result.Tinted.Add((id, palette.ColorOf(st)));
                        break;
                    case PhaseShow.Halftone:
                        result.Tinted.Add((id, palette.Halftone));
                        break;
                    default:
                        result.Shown.Add(id);
                        break;
                }
                continue;
            }

            // Other keys need a colon after at least one character; anything else is skipped
            // silently.
            if (key.IndexOf(':') <= 0) continue;

            var status = Effective(value, keyUnlinked);
            // Pit keys are only ever hidden or left out, never tinted. Future status hides them
            // even when the filter would show Future.
            if (key.StartsWith("pit:", StringComparison.Ordinal))
            {
                if (status == PhaseStatus.Future || filter.ShowOf(status) == PhaseShow.Hide)
                    result.BeltarixHidden.Add(key);
                continue;
            }

            switch (filter.ShowOf(status))
            {
                case PhaseShow.Hide:
                    result.BeltarixHidden.Add(key);
                    break;
                case PhaseShow.Override:
                    result.BeltarixTinted[key] = palette.ColorOf(status);
                    break;
                case PhaseShow.Halftone:
                    result.BeltarixTinted[key] = palette.Halftone;
                    break;
                default:
                    // In as-is mode only shore-style keys are recorded as shown; other keyed items
                    // are left unlisted.
                    if (IsShoreKey(key))
                        result.BeltarixShown.Add(key);
                    break;
            }
        }

        // The flags for unattached items come from the filter's mode for unlinkedAs, independent
        // of any entries in the map.
        var unattached = filter.ShowOf(unlinkedAs);
        result.HideUnattached = unattached == PhaseShow.Hide;
        result.TintUnattached = unattached switch
        {
            PhaseShow.Override => palette.ColorOf(unlinkedAs),
            PhaseShow.Halftone => palette.Halftone,
            _ => (PhaseColor?)null,
        };
        return result;
    }

    /// <summary>Các trạng thái chọn được ở dropdown. Gone không thêm vào đây.</summary>
    public static readonly PhaseStatus[] Editable =
    {
        PhaseStatus.ExistingBase, PhaseStatus.Existing, PhaseStatus.New,
        PhaseStatus.InProgress, PhaseStatus.Temporary, PhaseStatus.Demolished,
        PhaseStatus.Future,
    };

    /// <summary>Màu nửa-mờ mặc định #9E9E9E @30%. Tuỳ biến qua PhaseStore.Graphics
    /// (entry Status = HalftoneKey).</summary>
    public static readonly PhaseColor DefaultHalftone = PhaseColor.Hex("#9E9E9E", 0.30);

    /// <summary>
    /// Holds the same value as DefaultHalftone and is not affected by palette customisation.
    /// </summary>
    public static readonly PhaseColor Halftone = DefaultHalftone; // back-compat

    /// <summary>5 bộ lọc có sẵn: bptc, bptc-next (Chưa thi công nửa-mờ), complete, new, demo.
    /// Gone luôn ẩn.</summary>
    public static IReadOnlyList<PhaseFilterDef> BuiltIn { get; } = new[]
    {
        Make("bptc", "Biện pháp thi công", A, A, O, O, O, O, X), // Phá dỡ = Override
        Make("bptc-next", "Biện pháp + việc sắp làm", A, A, O, O, O, O, H), // Phá dỡ = Override
        Make("complete", "Hoàn thành tới giai đoạn", A, A, A, A, A, X, X),
        Make("new", "Chỉ việc trong giai đoạn", X, X, A, O, A, X, X),
        Make("demo", "Phá dỡ", A, A, X, X, X, O, X),
    };
}
