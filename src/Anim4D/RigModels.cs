using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Anim4D;

// ---------------------------------------------------------------------------
// Thư viện animation
// ---------------------------------------------------------------------------

/// <summary>
/// Một mục trong Thư viện animation. Đủ thông tin để liệt kê, tìm kiếm, xoá và
/// (sau khi tải chi tiết) nạp lại vào trình diễn.
/// </summary>
public sealed class AnimLibraryItem
{
    public string Id { get; init; } = "";
    /// <summary>Thư mục của mẫu trên đĩa.</summary>
    public string Dir { get; init; } = "";
    public RigDocument Rig { get; init; } = new();
    public DateTime Modified { get; init; }

    private System.Windows.Media.ImageSource? _thumb;
    private bool _thumbLoaded;

    /// <summary>
    /// Falls back to Id when the rig has no usable name.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Rig.Name) ? Id : Rig.Name;
    /// <summary>
    /// A "cluster" kind takes precedence over the plant flag.
    /// </summary>
    public string KindText => Rig.Kind == "cluster" ? "Cụm chi tiết" : Rig.IsPlant ? "Cây xanh" : "Thiết bị";

    /// <summary>"Cụm chi tiết · 12 bộ phận" — hiện trong danh sách.</summary>
    public string Summary => Rig.IsPlant && Rig.PlantHeight is { } h
        ? $"{KindText} · cao {h.ToString("0.#", CultureInfo.GetCultureInfo("vi-VN"))} m"
        : $"{KindText} · {Rig.Parts.Count} bộ phận";

    public int Errors => Rig.ErrorCount;
    public bool HasErrors => Errors > 0;

    /// <summary>
    /// A null IsSystem counts as a user item.
    /// </summary>
    public bool IsSystem => Rig.IsSystem == true;
    public bool HasUserEdits { get; init; }
    public string Category => AnimLibraryService.CategoryOf(Rig);
    public string Group => AnimLibraryService.SplitCategory(Category).Group;
    public string SubGroup => AnimLibraryService.SplitCategory(Category).Sub;
    public int GroupOrder => AnimLibraryService.GroupOrder(Group);
    public int SubGroupOrder => AnimLibraryService.SubGroupOrder(Group, SubGroup);

    public string? BadgeText => IsSystem
        ? (HasUserEdits ? "Hệ thống, đã chỉnh" : "Hệ thống")
        : null;
    /// <summary>
    /// The badge follows IsSystem alone; BadgeText supplies the wording.
    /// </summary>
    public bool HasBadge => IsSystem;

    public string BadgeToolTip => IsSystem
        ? "Thư viện hệ thống: chỉnh được thông số, không xoá được." +
          (HasUserEdits ? " Bạn đã chỉnh thông số mục này (bấm Mặc định trong cửa sổ Anim để bỏ)." : "")
        : "";

    /// <summary>Đường dẫn ảnh xem trước. Không có → null.</summary>
    public string? ThumbPath
    {
        get
        {
            var p = Path.Combine(Dir, "thumb.png");
            // Checks the disk on each read, so a thumbnail saved later is picked up by ThumbPath,
            // though not by Thumb once that has loaded.
            return File.Exists(p) ? p : null;
        }
    }

    /// <summary>Ảnh xem trước, nạp bằng <see cref="BitmapCacheOption.OnLoad"/> để không khoá file và
    /// không cache kết quả sai khi lưu đè.</summary>
    /// <remarks>
    /// Nạp một lần cho mỗi item; các lần bind lại sau đó (cuộn ListView, gõ tìm kiếm, đổi sắp xếp)
    /// KHÔNG tính lại.
    /// </remarks>
    public ImageSource? Thumb
    {
        get
        {
            if (_thumbLoaded) return _thumb;
            // The flag is set before loading so a missing or broken file is not retried on every
            // binding.
            _thumbLoaded = true;
            var p = ThumbPath;
            if (p == null) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Skipping the image cache means an overwritten thumb.png is read fresh instead of
                // giving the old pixels for the same URI.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 72 px wide keeps memory low for list icons; the height follows the
                // aspect ratio.
                bmp.DecodePixelWidth = 72;
                bmp.UriSource = new Uri(p);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from other threads.
                bmp.Freeze();
                _thumb = bmp;
            }
            catch { _thumb = null; }
            return _thumb;
        }
    }
}

// ---------------------------------------------------------------------------
// Nhập mẫu mới
// ---------------------------------------------------------------------------

public sealed class AnimImportResult
{
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public int ExitCode { get; set; }
    public string? ErrorDetail { get; set; }
    public string? ErrorSummary { get; set; }
    /// <summary>Thư mục app đã tạo (hoặc cố tạo).</summary>
    public string OutDir { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Tệp ghi đè phía người dùng (Thư viện hệ thống)
// ---------------------------------------------------------------------------

/// <summary>
/// Bản ghi đè phía người dùng cho mẫu hệ thống.
/// </summary>
public sealed class RigUserEdits
{
    /// <summary>
    /// Defaults to the current schema name so newly created edit files are stamped with it.
    /// </summary>
    public string Schema { get; set; } = SchemaName;
    public const string SchemaName = "innorig-user/1";
    public string Id { get; set; } = "";
    public string? Updated { get; set; }

    public string? Name { get; set; }
    /// <summary>Joint location + design-value override per part.</summary>
    public Dictionary<string, JsonObject>? Parts { get; set; }
    public string? Category { get; set; }

    /// <summary>
    /// Giữ nguyên trường lạ khi lưu để một bản ghi cũ hơn không đè mất trường mới.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
