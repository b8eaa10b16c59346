/*
 * Represents one entry in a recent-projects list whose details arrive in stages. The constructor
 * derives the name, folder and initials from the path alone and shows a placeholder meta line.
 * LoadDetailsAsync then runs ReadDetails on a thread-pool thread to stat the file and read
 * manifest.json and thumbnail.png from it as a zip archive, and afterwards updates the bound
 * properties on the awaiting context. The badge, visibility and opacity properties are computed
 * from _missing and _modelCount, so they change only through the explicit notifications at the end
 * of LoadDetailsAsync.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen
{
    /// <summary>
    /// Một dòng trong danh sách "Mở gần đây". Đọc thông tin file nặng theo kiểu nhỏ giọt
    /// (đường dẫn → tóm tắt → ảnh thu nhỏ) ngay khi đường dẫn lộ ra, ngoài UI thread.
    /// </summary>
    public sealed class RecentProjectItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Dates and numbers are formatted with this culture, so decimals use a comma, e.g. 2,4 MB.
        /// </summary>
        private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

        public RecentProjectItem(string fullPath)
        {
            FullPath = fullPath;
            // If the path helper throws, the raw path becomes the display name.
            Name = SafeGet(() => Path.GetFileNameWithoutExtension(fullPath), fallback: fullPath);
            // GetDirectoryName returns null for a root path; both null and an exception become an
            // empty folder.
            Folder = SafeGet(() => Path.GetDirectoryName(fullPath) ?? "", fallback: "");
            Initials = BuildInitials(Name);
            // This placeholder stays until LoadDetailsAsync replaces it.
            _metaLine = "Đang đọc thông tin…";
        }

        public string FullPath { get; }
        public string Name { get; }
        public string Folder { get; }
        public string Initials { get; }

        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            // PlaceholderVisibility is computed from _thumbnail, so it is notified alongside
            // Thumbnail.
            private set { _thumbnail = value; OnPropertyChanged(nameof(Thumbnail)); OnPropertyChanged(nameof(PlaceholderVisibility)); }
        }

        public Visibility PlaceholderVisibility => _thumbnail == null ? Visibility.Visible : Visibility.Collapsed;

        public string MetaLine
        {
            get => _metaLine;
            private set { _metaLine = value; OnPropertyChanged(nameof(MetaLine)); }
        }

        public string ModelsBadge => _modelCount == 1 ? "1 mô hình" : $"{_modelCount} mô hình";
        /// <summary>
        /// A count of 0 hides the badge entirely.
        /// </summary>
        public Visibility ModelsBadgeVisibility => _modelCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility MissingVisibility => _missing ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Missing files stay listed but dimmed to 0.55 opacity.
        /// </summary>
        public double CardOpacity => _missing ? 0.55 : 1.0;

        /// <summary>
        /// Mở file ngoài UI thread (cho phép process khác đang giữ file),
        /// lấy manifest số mô hình + thumbnail, rồi nạp lại trên thread gọi.
        /// </summary>
        public async Task LoadDetailsAsync()
        {
            RecentDetails details;
            try
            {
                // Only the path string is captured by the worker lambda, not the item.
                string path = FullPath;
                // ReadDetails runs on the thread pool; the code after the await resumes on the
                // caller's context, so the setters below raise their notifications there.
                details = await Task.Run(() => ReadDetails(path));
            }
            catch (Exception)
            {
                // ReadDetails handles zip errors itself, but stat calls can still throw; existence
                // is rechecked here and ReadError set, so the card still shows something.
                details = new RecentDetails { Exists = File.Exists(FullPath), ReadError = true };
            }

            _missing = !details.Exists;
            _modelCount = details.ModelCount;
            if (!details.Exists)
            {
                MetaLine = "Không tìm thấy file";
            }
            else
            {
                // Example: modified 5 minutes ago, 2,500,000 bytes gives "Sửa 5 phút trước · 2,4
                // MB".
                string line = "Sửa " + FormatTimeAgo(details.Modified) + " · " + FormatSize(details.Size);
                if (details.ReadError) line += " · không đọc được chi tiết";
                MetaLine = line;
            }
            // Null bytes leave the current thumbnail in place; a failed decode sets it to null,
            // which shows the placeholder.
            if (details.ThumbnailBytes != null)
                Thumbnail = DecodeThumbnail(details.ThumbnailBytes);

            // These four properties have no setters, so they must be notified by hand after the
            // fields change.
            OnPropertyChanged(nameof(ModelsBadge));
            OnPropertyChanged(nameof(ModelsBadgeVisibility));
            OnPropertyChanged(nameof(MissingVisibility));
            OnPropertyChanged(nameof(CardOpacity));
        }

        private static RecentDetails ReadDetails(string path)
        {
            var d = new RecentDetails();
            var fi = new FileInfo(path);
            // A missing file returns with ModelCount 0 and no thumbnail bytes.
            if (!fi.Exists) return d;                 // missing → trả rỗng (Exists = false)
            d.Exists = true;
            d.Size = fi.Length;
            // LastWriteTime is local time, which matches DateTime.Now in FormatTimeAgo.
            d.Modified = fi.LastWriteTime;

            try
            {
                // The share flags let the file be opened even while another process has it open
                // for writing or deletion.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A file that is not a zip archive throws here and is caught below as ReadError.
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

                var manifestEntry = zip.GetEntry("manifest.json");
                // Length is the uncompressed size; manifests of 4 MiB or more are not parsed.
                if (manifestEntry != null && manifestEntry.Length < 4 * 1024 * 1024)
                {
                    using Stream s = manifestEntry.Open();
                    using var doc = JsonDocument.Parse(s);
                    // Precedence: the length of an ifcModelIds array, even if it is 0, else 1 for
                    // a non-empty ifcFileName string, else 0. E.g. {"ifcModelIds":["a","b"]} gives
                    // 2, and {"ifcFileName":"x.ifc"} gives 1.
                    if (TryGetPropertyIgnoreCase(doc.RootElement, "ifcModelIds", out var ids)
                        && ids.ValueKind == JsonValueKind.Array)
                    {
                        d.ModelCount = ids.GetArrayLength();
                    }
                    else if (TryGetPropertyIgnoreCase(doc.RootElement, "ifcFileName", out var fn)
                        && fn.ValueKind == JsonValueKind.String
                        && !string.IsNullOrEmpty(fn.GetString()))
                    {
                        d.ModelCount = 1;
                    }
                }

                var thumbEntry = zip.GetEntry("thumbnail.png");
                // Empty entries and entries of 8 MiB or more are skipped.
                if (thumbEntry != null && thumbEntry.Length > 0 && thumbEntry.Length < 8 * 1024 * 1024)
                {
                    using Stream s = thumbEntry.Open();
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    d.ThumbnailBytes = ms.ToArray();
                }
            }
            catch (Exception)
            {
                // Exists, Size and Modified were set before the zip was opened, so they survive
                // this error.
                d.ReadError = true;   // zip hỏng/khoá — vẫn hiện tên & thời gian
            }
            return d;
        }

        /// <summary>
        /// Returns the first property whose name matches ignoring case; a non-object element yields
        /// false.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
        {
            value = default;
            if (obj.ValueKind != JsonValueKind.Object) return false;
            foreach (var p in obj.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
            return false;
        }

        private static ImageSource? DecodeThumbnail(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes fully during EndInit, so disposing the MemoryStream afterwards is
                // fine.
                bmp.CacheOption = BitmapCacheOption.OnLoad;   // không lock file
                // Only the width is fixed, so the height scales with the aspect ratio.
                bmp.DecodePixelWidth = 440;                   // nhỏ gọn
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();                                 // an toàn cross-thread
                return bmp;
            }
            catch
            {
                return null;                                  // thumbnail lỗi → giữ placeholder
            }
        }

        /// <summary>
        /// Example tiers: 30 s gives "vừa xong", 45 min gives "45 phút trước", a time earlier today
        /// gives whole hours, yesterday gives "hôm qua 14:05", under 7 days gives rounded-up days,
        /// and older gives a date. A future time shows the full date and time.
        /// </summary>
        private static string FormatTimeAgo(DateTime t)
        {
            DateTime now = DateTime.Now;
            TimeSpan span = now - t;
            if (span.TotalSeconds < 0) return t.ToString("dd/MM/yyyy HH:mm", Vi);
            if (span.TotalMinutes < 1) return "vừa xong";
            if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} phút trước";
            if (t.Date == now.Date) return $"{(int)span.TotalHours} giờ trước";
            if (t.Date == now.Date.AddDays(-1)) return $"hôm qua {t:HH:mm}";
            // Ceiling rounds up, so 2.3 days shows as 3 days.
            if (span.TotalDays < 7) return $"{(int)Math.Ceiling(span.TotalDays)} ngày trước";
            return t.ToString("dd/MM/yyyy", Vi);
        }

        /// <summary>
        /// Example: 512 gives "512 B", 1600 gives "2 KB", 2,500,000 gives "2,4 MB", and 1 GiB gives
        /// "1 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0", Vi) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#", Vi) + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", Vi) + " GB";
        }

        /// <summary>Chữ cái đầu của tối đa hai từ đầu, viết hoa — cho placeholder.</summary>
        private static string BuildInitials(string name)
        {
            // Example: "site_plan-v2" splits into site, plan and v2, and the first two words give
            // "SP". Words that do not start with a letter or digit are skipped.
            try
            {
                char[] chars = name.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length > 0 && char.IsLetterOrDigit(w[0]))
                    .Take(2)
                    .Select(w => char.ToUpper(w[0], Vi))
                    .ToArray();
                // With no usable word, a fixed two-letter fallback is used.
                return chars.Length == 0 ? "IB" : new string(chars);
            }
            catch { return "IB"; }
        }

        private static string SafeGet(Func<string> f, string fallback)
        {
            try { return f(); } catch { return fallback; }
        }

        /// <summary>
        /// Holds the values filled on the worker thread and read after the await; the defaults
        /// (Exists false, ModelCount 0, no bytes) mean nothing was found.
        /// </summary>
        private sealed class RecentDetails
        {
            public bool Exists, ReadError;
            public long Size;
            public DateTime Modified;
            public int ModelCount;
            public byte[]? ThumbnailBytes;
        }

        // --- INotifyPropertyChanged ---
        private ImageSource? _thumbnail;
        private string _metaLine;
        private int _modelCount;
        private bool _missing;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Handlers run on whichever thread calls the setter; in LoadDetailsAsync that is the
        /// awaiting context.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
