using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen;

/// <summary>1 nút truy cập nhanh.</summary>
public sealed class QuickAccessItem
{
    /// <summary>Panel sở hữu (vd "plan" | "sheet" | "3d").</summary>
    public string Owner { get; set; } = "";
    /// <summary>Khóa nút trong panel sở hữu.</summary>
    public string Button { get; set; } = "";
    /// <summary>Nhãn hiển thị ngắn.</summary>
    public string Label { get; set; } = "";
    /// <summary>Lệnh mà nút phát.</summary>
    public string Cmd { get; set; }
    /// <summary>Tooltip.</summary>
    public string? Tip { get; set; }
    /// <summary>Path geometry (Path.Data) để vẽ icon.</summary>
    public string? Geo { get; set; }
    /// <summary>Khóa tra hình icon khi không có <see cref="Geo"/>.</summary>
    public string? GeoKey { get; set; }
    /// <summary>
    /// Excluded from JSON because it is derived; e.g. "3d", "btSite", null Cmd gives "3d|btSite|".
    /// </summary>
    [JsonIgnore]
    public string Id => Owner + "|" + Button + "|" + Cmd;
}

internal static class QuickAccessStore
{
    /// <summary>Path geometry icon DIM (viewbox 24×24).</summary>
    internal const string DimGeo = "F1 M10.03,4.5 9.85,4.8 10.15,4.73 10.48,6.17 10.18,6.24 19.31,11.94 20.05,10.76 21.16,11.46 20.98,11.75 21.27,11.68 21.61,13.12 21.23,13.21 20.56,14.27 19.73,13.75 16.38,19.11 15.27,18.41 18.06,13.94 17.76,14.01 17.43,12.57 17.73,12.5 8.6,6.8 5.25,12.15 4.14,11.46 6.94,6.99 6.64,7.06 6.31,5.62 6.69,5.53 7.35,4.47 8.18,4.99 8.92,3.81ZM14.91,21.77 2.4,13.94 3.44,12.27 15.96,20.1Z";

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen");
    private static string FilePath => Path.Combine(Dir, "quick-access.json");

    /// <summary>Mặc định khi chưa có tệp <c>quick-access.json</c> (hoặc tệp lỗi): một nút "Site".</summary>
    internal static System.Collections.Generic.List<QuickAccessItem> Defaults()
    {
        // A fresh list each call, so callers may mutate the result freely.
        var items = new System.Collections.Generic.List<QuickAccessItem>
        {
            new() { Owner = "3d", Button = "btSite", Label = "Site", GeoKey = "GeoArea", Tip = "Bố trí mặt bằng thi công: đặt cẩu tháp, máy đào, xe, lán trại... vào mô hình." },
        };
        return items;
    }

    /// <summary>True = mục trỏ tới nút/lệnh đã bỏ, phải lọc ra.</summary>
    private static bool Retired(QuickAccessItem x)
    {
        // A plan or sheet BtDim item is retired only with Cmd "dim:ali"; BtDim with other commands
        // stays.
        if ((x.Owner == "plan" || x.Owner == "sheet") &&
            (RetiredPlanButtons.Contains(x.Button) || (x.Button == "BtDim" && x.Cmd == "dim:ali")))
            return true;
        // 3d buttons keyed "c:Edit/..." are dropped whatever their command.
        if ((x.Owner == "3d" && x.Button.StartsWith("c:Edit/", StringComparison.Ordinal)) ||
            (x.Owner == "3d" && RetiredViewerButtons.Contains(x.Button)))
            return true;
        return false;
    }

    internal static List<QuickAccessItem> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return Defaults();
            var doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(FilePath), Opts);
            if (doc?.Items == null) return Defaults();
            // Items lacking Owner or Button are dropped; duplicates by Id keep the first
            // occurrence in file order.
            var list = doc.Items.Where(x => x != null && !string.IsNullOrEmpty(x.Owner) && !string.IsNullOrEmpty(x.Button))
                                .GroupBy(x => x.Id).Select(g => g.First()).ToList();  // phòng tệp hỏng lặp mục
            var n = list.Count;
            // Retired items are removed after de-duplication, so the count compares against the
            // de-duplicated list.
            list.RemoveAll(Retired);
            // Đã lọc bỏ mục lỗi thời → lưu lại ngay.
            if (list.Count != n) Save(list);
            return list;
        }
        catch (Exception) { return Defaults(); }
    }

    internal static void Save(List<QuickAccessItem> items)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Failures to create the folder or write are swallowed, so a save may silently not
            // persist.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Doc { Items = items }, Opts));
        }
        catch (Exception) { /* ignore */ }
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// V is written with the document but Load never checks it.
    /// </summary>
    private sealed class Doc { public int V { get; set; } = 1; public List<QuickAccessItem> Items { get; set; } = new(); }

    private static readonly HashSet<string> RetiredPlanButtons = new(StringComparer.Ordinal)
    {
        "BtRefresh", "BtUndo", "BtRedo", "BtTile", "BtVG", "BtDisplay",
        "BtView3D", "BtSheetPile", "BtPileWall", "BtGrid", "BtLevel"
    };
    private static readonly HashSet<string> RetiredViewerButtons = new(StringComparer.Ordinal)
    {
        "btTimeline", "btEstimate"
    };
}
