using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.License;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services
{
    /// <summary>
    /// Dịch vụ cập nhật gói giá thi công theo kỳ:
    ///   1. Tải catalog.json từ máy chủ.
    ///   2. So với kho gói giá đã cài trên máy để tìm gói mới / gói đã đổi nội dung.
    ///   3. Tải file gói về thư mục cục bộ và kiểm tra mã SHA-256.
    /// </summary>
    public static class PriceUpdateService
    {
        public const string CatalogFileName = "catalog.json";

        private static string BuildBaseUrl()
        {
            var env = (Environment.GetEnvironmentVariable("GALVOFEN_PRICE_URL") ?? "").Trim();
            var e = env.Length > 0 ? env : "https://prices.example/prices/";
            return e.EndsWith("/") ? e : e + "/";
        }

        /// <summary>
        /// This is evaluated once, when the type initialises. Changing the environment variable
        /// later has no effect until the process restarts.
        /// </summary>
        public static readonly string BaseUrl = BuildBaseUrl();

        /// <summary>
        /// One client is shared by the catalog fetch and every package download. Each request gets
        /// a 30-second timeout.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Case-insensitive matching lets camelCase keys such as "packageId" bind to the PascalCase
        /// properties below.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// This is replaced only by a successful fetch. A failed fetch keeps the previous catalog.
        /// </summary>
        public static PriceCatalog? LastCatalog { get; private set; }

        /// <summary>Danh sách gói đang có bản mới trên máy chủ.</summary>
        public static IReadOnlyList<PendingPackage> PendingUpdates { get; private set; }
            = Array.Empty<PendingPackage>();

        /// <summary>Lỗi gần nhất khi lấy catalog (để hiện trạng thái / ghi chẩn đoán).</summary>
        public static string LastError { get; private set; } = "";

        /// <summary>
        /// Máy có đủ điều kiện dùng cập nhật gói giá không? (bản nội bộ, hoặc license có tính năng local_price_update).
        /// </summary>
        public static bool CanUsePriceUpdates
        {
            get
            {
                // Any exception while reading the license counts as not eligible, so callers never
                // see a license error from this property.
                try
                {
                    var lic = LicenseService.Current;
                    return lic.IsInternal || lic.HasFeature("local_price_update");
                }
                catch { return false; }
            }
        }

        // ---------------- Máy chủ ----------------

        /// <summary>
        /// Tải catalog từ máy chủ. Nếu JSON để mảng <c>packages</c> là <c>null</c>,
        /// <c>System.Text.Json</c> gán thẳng <c>null</c>; gán danh sách rỗng ngay tại chỗ
        /// để mọi phần xử lý được catalog “gói trống” mà không văng NullReferenceException.
        /// </summary>
        public static async Task<PriceCatalog?> FetchCatalogAsync(CancellationToken ct = default)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + CatalogFileName);
                // no-cache asks intermediaries not to serve a stale catalog.
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A JSON body of literally "null" deserialises to null and becomes an empty
                // catalog.
                var cat = JsonSerializer.Deserialize<PriceCatalog>(json, JsonOpts) ?? new PriceCatalog();
                cat.Packages ??= new List<PriceCatalogPackage>();
                LastCatalog = cat;
                LastError = "";
                return cat;
            }
            catch (Exception ex)
            {
                // The message is recorded and the exception is rethrown, so callers still see the
                // failure. A later success clears LastError again.
                LastError = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Quét ngầm catalog sau khi khởi động và tính lại danh sách gói chờ cập nhật.
        /// </summary>
        public static async Task CheckInBackgroundAsync()
        {
            try
            {
                if (!CanUsePriceUpdates) return;
                // Đợi UI load trước rồi mới quét, không làm chậm khởi động
                await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(true);
                // ConfigureAwait(true) resumes on the captured context, so RecomputePending and
                // its notification run on the caller's context (the UI thread when started from
                // there).
                await FetchCatalogAsync().ConfigureAwait(true);
                RecomputePending();
            }
            catch
            {
                // Âm thầm: cập nhật gói giá KHÔNG phải chặn luồng chính
            }
        }

        // ---------------- Kho KINH_NGHIEM của máy ----------------

        public static List<ProvincePricePackage> GetInstalledPackages()
        {
            var db = App.SharedMasterDb;
            // With no database, the installed list is empty. ComputePending then reports nothing,
            // because no province has a known latest period.
            if (db == null) return new List<ProvincePricePackage>();
            try
            {
                return db.ProvincePricePackages.AsNoTracking().ToList();
            }
            catch
            {
                return new List<ProvincePricePackage>();
            }
        }

        /// <summary>
        /// Tính lại danh sách gói có bản mới trên máy chủ so với kho máy
        /// và đẩy kết quả vào trung tâm thông báo.
        /// </summary>
        public static void RecomputePending()
        {
            var cat = LastCatalog;
            if (cat == null || !CanUsePriceUpdates)
            {
                // Losing eligibility, or having no catalog, clears the list. The notification
                // below still runs, so it resets to zero and "".
                PendingUpdates = Array.Empty<PendingPackage>();
            }
            else
            {
                PendingUpdates = ComputePending(cat, GetInstalledPackages());
            }

            // DescribePending reads PendingUpdates, so it must run after the assignment above.
            NotificationCenterService.SetPriceUpdates(PendingUpdates.Count, DescribePending());
        }

        /// <summary>
        /// Ai là «gói có bản mới»:
        ///  - <b>Bản chỉnh sửa</b>: cùng định danh gói trên máy nhưng khác
        ///    <see cref="ProvincePricePackage.PackageHash"/> → đơn giá MỚI.
        ///  - <b>Gói mới</b>: tỉnh đã có gói trên máy, kỳ mới hơn kỳ mới nhất máy đang dùng.
        /// </summary>
        public static List<PendingPackage> ComputePending(
            PriceCatalog cat,
            IReadOnlyList<ProvincePricePackage> installed)
        {
            // Installed rows with a duplicate Id keep only the first. Matching on Id and province
            // code ignores case.
            var list = new List<PendingPackage>();

            // Nhóm kho theo PackageId — từng gói một bản
            var byId = installed
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Kỳ mới nhất ghi nhận trên máy theo từng tỉnh
            var maxPeriodByProvince = installed
                .GroupBy(p => p.ProvinceCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Max(p => p.EffectiveFrom), StringComparer.OrdinalIgnoreCase);

            foreach (var pkg in cat.Packages)
            {
                // Entries without an id cannot be matched, so they are neither revisions nor new
                // packages.
                if (string.IsNullOrWhiteSpace(pkg.PackageId)) continue;

                // An id already on this machine is judged only by hash. It is never also offered
                // as a newer period.
                if (byId.TryGetValue(pkg.PackageId, out var existing))
                {
                    // Cùng gói đã có trên máy: thu về nếu NỘI DUNG máy chủ khác
                    bool changed =
                        (!string.IsNullOrEmpty(pkg.ContentHash) &&
                         !string.Equals(pkg.ContentHash, existing.PackageHash,
                             StringComparison.OrdinalIgnoreCase));
                    // An empty ContentHash on the server never counts as a change.
                    if (!changed) continue;

                    list.Add(new PendingPackage { Package = pkg, IsRevision = true });
                    continue;
                }

                // Provinces with nothing installed are skipped, so only provinces already in use
                // get offers. A Period that is not "yyyy-MM", or that equals the installed
                // maximum, is not treated as newer.
                if (!maxPeriodByProvince.TryGetValue(pkg.ProvinceCode, out var installedMax))
                    continue;

                // Gói mới: kỳ mới hơn kỳ mới nhất máy đang dùng
                if (pkg.PeriodStart is { } p && p > installedMax)
                {
                    list.Add(new PendingPackage { Package = pkg, IsRevision = false });
                }
            }

            // Theo tỉnh, rồi theo kỳ
            return list
                .OrderBy(p => p.Package.ProvinceName)
                .ThenBy(p => p.Package.Period)
                .ToList();
        }

        public static string DescribePending()
        {
            // Empty text when nothing is pending.
            if (PendingUpdates.Count == 0) return "";
            // At most 6 names are listed. With 9 pending, the text is 6 names followed by " và 3
            // gói khác".
            var sample = PendingUpdates.Take(6)
                .Select(p => $"{p.Package.ProvinceName} {p.Package.ShortLabel}");
            var extra = PendingUpdates.Count > 6
                ? $" và {PendingUpdates.Count - 6} gói khác"
                : "";
            return string.Join(", ", sample) + extra;
        }

        /// <summary>Gói máy chủ có của 1 tỉnh, xếp theo kỳ.</summary>
        public static List<PriceCatalogPackage> PackagesFor(string provinceCode)
        {
            var cat = LastCatalog;
            if (cat == null || string.IsNullOrWhiteSpace(provinceCode))
                return new List<PriceCatalogPackage>();
            // Sorting the Period string works chronologically for zero-padded "yyyy-MM" values.
            return cat.Packages
                .Where(p => string.Equals(p.ProvinceCode, provinceCode, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Period)
                .ToList();
        }

        /// <summary>Các gói CHƯA CÓ trên máy (so theo PackageId) hoặc khác hash (cần cập nhật) của 1 tỉnh.</summary>
        public static List<PriceCatalogPackage> MissingOrOutdatedFor(
            string provinceCode, IReadOnlyList<ProvincePricePackage> installed)
        {
            var byId = installed
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return PackagesFor(provinceCode).Where(p =>
            {
                // Unlike ComputePending, this applies no period check. Every package of the
                // province that is not installed counts.
                if (!byId.TryGetValue(p.PackageId, out var have))
                    return true;
                return !string.IsNullOrEmpty(p.ContentHash) &&
                       !string.Equals(p.ContentHash, have.PackageHash,
                           StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        /// <summary>Dải kỳ của một tỉnh từ danh sách gói: «01/2026 - 09/2026 (9 kỳ)».</summary>
        public static string DescribeRange(IReadOnlyList<PriceCatalogPackage> pkgs)
        {
            // Only distinct parsable months are kept, so several revisions of one month count
            // once. Packages from Jan to Sep 2026 give "01/2026 - 09/2026 (9 kỳ)". The count is
            // months present, not the span between the first and last.
            var dates = pkgs
                .Select(p => p.PeriodStart)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            if (dates.Count == 0) return "";
            if (dates.Count == 1) return $"{dates[0]:MM/yyyy}";
            return $"{dates.First():MM/yyyy} - {dates.Last():MM/yyyy} ({dates.Count} kỳ)";
        }

        // ---------------- Tải về ----------------

        /// <summary>Thư mục tải về mặc định: %LocalAppData%\GalvoFen\PricePackages.</summary>
        public static string DownloadFolder
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "GalvoFen", "PricePackages");
            }
        }

        /// <summary>
        /// Tải 1 file gói từ máy chủ về thư mục cục bộ. Trả về đường dẫn đã lưu.
        /// </summary>
        /// <param name="pkg">Gói cần tải (lấy <see cref="PriceCatalogPackage.File"/> làm đường dẫn tương đối).</param>
        /// <param name="ct">Huỷ khi đóng cửa sổ.</param>
        public static async Task<string> DownloadAsync(
            PriceCatalogPackage pkg, CancellationToken ct = default)
        {
            if (pkg == null || string.IsNullOrWhiteSpace(pkg.File))
                throw new InvalidOperationException("Gói trên máy chủ thiếu đường dẫn file.");

            // Encode từng segment, giữ nguyên dấu '/'
            var rel = string.Join("/",
                pkg.File.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.EscapeDataString));
            var url = BaseUrl + rel;

            Directory.CreateDirectory(DownloadFolder);
            // Only the file name is kept, so every package is saved directly in DownloadFolder.
            string fileName = Path.GetFileName(pkg.File.Replace('/', Path.DirectorySeparatorChar));
            string dest = Path.Combine(DownloadFolder, fileName);
            // The download goes to a temporary file that is moved into place only after
            // verification, so dest never holds a partial or mismatched file.
            string tmp = dest + ".tai";

            // ResponseHeadersRead streams the body straight to disk without buffering it whole.
            // The block closes the file before it is reopened for hashing and moved.
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(fs, ct).ConfigureAwait(false);
            }

            // Xác minh toàn vẹn theo catalog (gói cũ có thể thiếu sha256 → bỏ qua)
            if (!string.IsNullOrWhiteSpace(pkg.Sha256))
            {
                string actual;
                using (var fsRead = File.OpenRead(tmp))
                using (var sha = SHA256.Create())
                {
                    byte[] h = await sha.ComputeHashAsync(fsRead, ct).ConfigureAwait(false);
                    // ToHexString yields uppercase, so the comparison below ignores case.
                    actual = Convert.ToHexString(h);
                }
                if (!string.Equals(actual, pkg.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is ignored, so the integrity error is what reaches the
                    // caller.
                    try { File.Delete(tmp); } catch { }
                    throw new InvalidOperationException(
                        $"Gói {fileName} tải về không trọn vẹn (sai mã kiểm tra). Hãy thử tải lại.");
                }
            }

            // This replaces any earlier download of the same file name.
            File.Move(tmp, dest, overwrite: true);
            return dest;
        }

        // ======================================================================
        // Mô hình dữ liệu catalog
        // ======================================================================

        public sealed class PriceCatalog
        {
            public int Schema { get; set; } = 1;
            public DateTime GeneratedUtc { get; set; }
            /// <summary>
            /// This default is overwritten by an explicit "packages": null in the JSON, which
            /// FetchCatalogAsync handles.
            /// </summary>
            public List<PriceCatalogPackage> Packages { get; set; } = new();
        }

        public sealed class PriceCatalogPackage
        {
            // Danh tính & nội dung
            public string PackageId { get; set; } = "";
            public string ProvinceCode { get; set; } = "";
            public string ProvinceName { get; set; } = "";

            /// <summary>Kỳ giá dạng «yyyy-MM» (vd "2026-09").</summary>
            public string Period { get; set; } = "";

            /// <summary>Kỳ giá dạng chữ, dùng làm nhãn khi <see cref="Period"/> không đúng «yyyy-MM».</summary>
            public string PriceKy { get; set; } = "";

            /// <summary>Số thứ tự bản trong cùng tỉnh × kỳ; &gt;1 là bản chỉnh sửa.</summary>
            public int Revision { get; set; } = 1;

            /// <summary>Hash nội dung gói — so với PackageHash trên máy để phát hiện đơn giá đổi.</summary>
            public string ContentHash { get; set; } = "";

            /// <summary>Tên tệp chứng từ gốc (chẩn đoán).</summary>
            public string SourceDocument { get; set; } = "";

            // Tệp & toàn vẹn
            /// <summary>Đường dẫn tương đối (dùng dấu <c>/</c>) so với <see cref="PriceUpdateService.BaseUrl"/>, vd <c>packages/HaNoi/HaNoi__2026-09.innogp</c>.</summary>
            public string File { get; set; } = "";
            public long Size { get; set; }
            public string Sha256 { get; set; } = "";
            public int EntryCount { get; set; }
            public DateTime PublishedUtc { get; set; }

            /// <summary>Kỳ dạng DateTime (ngày 1 của tháng) hoặc <c>null</c> nếu <see cref="Period"/> không đúng «yyyy-MM».</summary>
            public DateTime? PeriodStart =>
                DateTime.TryParseExact(Period, "yyyy-MM",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var d) ? d : null;

            /// <summary>Nhãn hiển thị rút gọn («tháng 09/2026» hoặc «tháng 09/2026 (bản 2)» cho bản chỉnh sửa).</summary>
            public string ShortLabel
            {
                get
                {
                    // Falls back to PriceKy when Period does not parse.
                    string period = PeriodStart is { } d
                        ? $"tháng {d:MM/yyyy}"
                        : PriceKy;
                    return Revision > 1 ? $"{period} (bản {Revision})" : period;
                }
            }
        }

        /// <summary>
        /// Một gói đang chờ cập nhật từ máy chủ về máy người dùng.
        /// <see cref="IsRevision"/> = <c>true</c> → nội dung khác gói cũ cùng PackageId; <c>false</c> → kỳ
        /// giá mới hơn kỳ mới nhất máy đang dùng.
        /// </summary>
        public sealed class PendingPackage
        {
            public PriceCatalogPackage Package { get; init; } = new();
            public bool IsRevision { get; init; }
        }
    }
}
