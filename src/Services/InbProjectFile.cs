using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GalvoFen.Services;

/// <summary>
/// Đường mở/lưu file dự án .inb (ZIP gồm manifest.json, data.db và assets).
/// Khi lưu: đóng gói ra file .tmp và kiểm tra ZIP / SQLite trước, rồi mới thay file .inb thật bằng
/// <see cref="File.Replace(string, string, string)"/>. Lỗi giữa chừng không làm hỏng file .inb cũ.
/// </summary>
public static class InbProjectFile
{
    /// <summary>Đuôi dự án chuẩn. <see cref="ProjectContext.SourceInbPath"/> luôn giữ đuôi này.</summary>
    public const string FileExtension = ".inb";

    /// <summary>Đuôi template — cùng cấu trúc ZIP.</summary>
    public const string TemplateExtension = ".int";

    /// <summary>Format version mới nhất mà app này hiểu. Manifest có version > số này -> từ chối mở.</summary>
    public const int CurrentFormatVersion = Bim4dJsonMigrator.TargetFormatVersion;

    /// <summary>Số bản backup data*.db giữ lại.</summary>
    public const int MaxBackupFiles = 5;

    /// <summary>
    /// Mở file .inb: giải nén ra thư mục làm việc tạm, kiểm tra manifest và format version.
    /// File lưu bằng bản app mới hơn thì từ chối mở.
    /// </summary>
    public static ProjectContext Open(string inbPath)
    {
        if (string.IsNullOrEmpty(inbPath))
            throw new ArgumentException("Đường dẫn file không hợp lệ", nameof(inbPath));
        if (!File.Exists(inbPath))
            throw new FileNotFoundException("Không tìm thấy file: " + inbPath, inbPath);

        // A wrong file type fails here with a clear format error, before a temp folder exists that
        // would have to be removed.
        ValidateZipMagic(inbPath);

        // Giải nén ra working folder tạm — xoá khi đóng dự án.
        var workingFolder = Path.Combine(Path.GetTempPath(), "GalvoFen", "open_" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(workingFolder);

        ProjectContext ctx;
        try
        {
            // Each open extracts into its own new folder, so overwriting only matters for
            // duplicate entry names inside the archive.
            ZipFile.ExtractToDirectory(inbPath, workingFolder, overwriteFiles: true);
        }
        catch (InvalidDataException ex)
        {
            // Every early exit removes the temp folder itself, because no context owns it yet.
            CleanupSafe(workingFolder);
            throw new InvalidInbFormatException("File không phải ZIP hợp lệ: " + inbPath, ex);
        }

        // Manifest bắt buộc
        var manifestPath = Path.Combine(workingFolder, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            CleanupSafe(workingFolder);
            throw new InvalidInbFormatException("File .inb thiếu manifest.json: " + inbPath);
        }

        try
        {
            // From here the context owns the folder; later rejections dispose it and also call
            // CleanupSafe in case disposing did not delete it.
            ctx = ProjectContext.OpenFolder(workingFolder, isTransient: true);
        }
        catch (Exception ex)
        {
            CleanupSafe(workingFolder);
            throw new InvalidInbFormatException("Không đọc được manifest: " + ex.Message, ex);
        }

        // Equal versions are accepted; only a manifest version strictly greater than
        // CurrentFormatVersion is refused.
        if (ctx.Manifest.FormatVersion > CurrentFormatVersion)
        {
            // Dispose ngay (xoá working folder tạm) trước khi ném.
            try { ctx.Dispose(); } catch { /* cleanup phụ */ }
            CleanupSafe(workingFolder);
            throw new UnsupportedFormatVersionException(
                $"File .inb dùng format version {ctx.Manifest.FormatVersion}, " +
                $"nhưng app hiện chỉ hỗ trợ tối đa version {CurrentFormatVersion}. " +
                "Vui lòng update app lên phiên bản mới hơn.");
        }

        // Manifest có dữ liệu từ bản app mới hơn: từ chối mở.
        if (ProjectMigrations.NewerThanApp(ctx.Manifest) != null)
        {
            // This check is separate from the number check, so a file at version 2 or lower can
            // still be refused when its manifest carries newer data.
            try { ctx.Dispose(); } catch { /* cleanup phụ */ }
            CleanupSafe(workingFolder);
            throw new UnsupportedFormatVersionException(
                "Tệp dự án này được lưu bằng GalvoFen bản mới hơn bản đang dùng. "
                + "Vui lòng cập nhật GalvoFen lên phiên bản mới hơn rồi mở lại.");
        }

        // The source path is set only after both checks pass, so a rejected file never becomes the
        // save target.
        ctx.SourceInbPath = inbPath;
        // Migrations change the working copy, so MarkClean must follow them; otherwise the project
        // would look edited right after opening.
        ProjectMigrations.Run(ctx);
        ctx.MarkClean();
        return ctx;
    }

    /// <summary>
    /// Mở .inb theo kiểu "Mẫu dự án": giống <see cref="Open"/> nhưng trả ctx như dự án MỚI — không nhớ đường
    /// dẫn file (Ctrl+S hỏi chỗ lưu, không ghi đè file mẫu), ngày tạo/lưu đặt lại về hiện tại.
    /// </summary>
    public static ProjectContext OpenAsNew(string templatePath)
    {
        var ctx = Open(templatePath);
        // With no source path, a plain Save throws until a target is given, so the template file
        // is never overwritten.
        ctx.SourceInbPath = null;
        var now = DateTime.Now;
        ctx.Manifest.CreatedAt = now;
        ctx.Manifest.SavedAt = now;
        // The reset dates are written to manifest.json at once, so the next Save packs them even
        // if UpdateManifestBeforeSave fails.
        ctx.SaveManifest();
        ctx.MarkClean();
        return ctx;
    }

    /// <summary>
    /// Tạo dự án mới tạm thời (WorkingFolder riêng trong TEMP), chưa gắn file .inb.
    /// </summary>
    public static ProjectContext CreateNew()
    {
        var ctx = ProjectContext.CreateTransient();
        // Stamp version vào manifest trước khi lưu.
        ProjectMigrations.Stamp(ctx.Manifest);
        ctx.SaveManifest();
        return ctx;
    }

    /// <summary>
    /// Lưu project. Nếu target == ctx.SourceInbPath thì ghi đè; nếu khác (ví dụ "Save As") thì tạo file mới.
    /// Quy trình an toàn: (1) backup data.db vào Backups/, (2) đóng gói ra .inb.tmp và kiểm tra,
    /// (3) File.Replace — nếu thất bại giữa chừng thì file .inb cũ KHÔNG mất.
    /// Cập nhật manifest.json: SavedAt, Author, MachineName, AssetChecksums.
    /// </summary>
    public static void Save(ProjectContext ctx, string? targetPath = null)
    {
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));
        // A null target means overwrite the opened file; a new project with no source path then
        // throws.
        targetPath ??= ctx.SourceInbPath;
        if (string.IsNullOrEmpty(targetPath))
            throw new InvalidOperationException("Không có target path. Project mới phải gọi SaveAs trước.");
        if (!targetPath.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)
            && !targetPath.EndsWith(TemplateExtension, StringComparison.OrdinalIgnoreCase))
        {
            // Paths ending in .inb or .int keep their suffix, in any case; any other path gets
            // ".inb" appended, so "Plan" becomes "Plan.inb".
            targetPath += FileExtension;
        }

        // Đảm bảo thư mục target tồn tại
        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            Directory.CreateDirectory(targetDir);

        // Backup data.db cũ — luôn chạy trước khi lưu. Không throw nếu fail.
        BackupDataDb(ctx);

        // Thiếu fragment của mô hình thì dừng lưu (file .inb cũ giữ nguyên) thay vì ghi file mất mô hình.
        EnsureModelAssetsPresent(ctx);

        // Cập nhật manifest metadata trước khi đóng gói.
        UpdateManifestBeforeSave(ctx);

        // Ghi ra file tạm — KHÔNG đụng file .inb thật trong lúc đóng gói.
        var tempPath = targetPath + ".tmp";
        try
        {
            // A leftover .tmp from an earlier failed save must be removed, because
            // ZipWorkingFolder opens with FileMode.CreateNew and would fail if it exists.
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            ZipWorkingFolder(ctx.WorkingFolder, tempPath);

            // Kiểm tra zip + SQLite hợp lệ TRƯỚC khi động đến file cũ: mọi throw ở đây
            // rơi vào catch bên dưới -> xoá .tmp rồi báo lỗi; file .inb thật KHÔNG thay đổi.
            VerifyZipBeforeReplace(ctx, tempPath);
        }
        catch (Exception ex)
        {
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { /* bỏ qua */ }
            }
            // Every failure up to this point has left the target untouched, which is why the
            // message can say the old file is kept.
            throw new IOException(
                "Không lưu được file .inb - file cũ (nếu có) vẫn GIỮ NGUYÊN, chưa bị ghi đè.\n\n" +
                "Chi tiết: " + ex.Message, ex);
        }

        // Thay file thật - atomic với Windows NTFS
        try
        {
            if (File.Exists(targetPath))
            {
                // Có file target -> Replace (giữ ACL + file attributes)
                File.Replace(tempPath, targetPath, destinationBackupFileName: null);
            }
            else
            {
                // File.Replace needs an existing destination, so a first save or Save As to a new
                // path moves the temp file instead.
                File.Move(tempPath, targetPath);
            }
        }
        catch (Exception ex)
        {
            // The .tmp is not deleted here: it is a complete, checked copy and may be the only
            // good one left.
            throw new IOException(
                $"Không thay được file .inb cũ bằng bản vừa lưu: {ex.Message}\n\n" +
                $"Bản vừa lưu vẫn còn nguyên ở:\n{tempPath}\n" +
                "(có thể đổi tên, bỏ đuôi \".tmp\" và đặt tên khác để mở lại).", ex);
        }

        // The source path changes only after a successful replace, so Save As to a new file also
        // moves later saves there.
        ctx.SourceInbPath = targetPath;
        ctx.MarkClean();
    }

    /// <summary>
    /// Đóng project — xoá working folder tạm. Không throw nếu folder xoá fail (file lock).
    /// </summary>
    public static void Close(ProjectContext ctx)
    {
        if (ctx == null) return;
        try { ctx.Dispose(); }
        catch (Exception)
        {
            // bỏ qua
        }
    }

    // =========================================================================
    // Helpers
    // =========================================================================

    /// <summary>
    /// SQLite header magic — 16 byte đầu của file SQLite hợp lệ.
    /// </summary>
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// ZIP file magic = 'PK\x03\x04' (4 bytes đầu).
    /// </summary>
    private static readonly byte[] ZipMagic = { 0x50, 0x4B, 0x03, 0x04 };

    private static void ValidateZipMagic(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[4];
            // Files shorter than four bytes fail here, like files with a wrong signature.
            if (fs.Read(buf, 0, 4) < 4 || !buf.AsSpan().SequenceEqual(ZipMagic))
                throw new InvalidInbFormatException("File không phải ZIP container: " + path);
        }
        catch (InvalidInbFormatException) { throw; }
        catch (Exception ex) { throw new InvalidInbFormatException("Không đọc được file: " + ex.Message, ex); }
    }

    private static void BackupDataDb(ProjectContext ctx)
    {
        try
        {
            if (!File.Exists(ctx.DataDbPath)) return;
            Directory.CreateDirectory(ctx.BackupsFolder);
            // Names have one-second resolution; two saves in the same second overwrite the same
            // backup.
            var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backupName = $"data-{ts}.db";
            var backupPath = Path.Combine(ctx.BackupsFolder, backupName);

            // Copy nhị phân data.db sang Backups.
            File.Copy(ctx.DataDbPath, backupPath, overwrite: true);

            // Retain tối đa 5 bản — xoá những bản cũ ngoài 5 gần nhất.
            var backups = Directory.GetFiles(ctx.BackupsFolder, "data-*.db")
                .OrderByDescending(f => f)
                .ToList();
            // A descending sort on the yyyyMMdd-HHmmss names puts the newest first, so Skip(5)
            // leaves only older backups for deletion.
            foreach (var oldBackup in backups.Skip(MaxBackupFiles))
            {
                try { File.Delete(oldBackup); } catch { /* ignore */ }
            }
        }
        catch (Exception)
        {
            // Không throw — nếu backup fail thì vẫn lưu được data.db ra .inb.
        }
    }

    /// <summary>
    /// Dự án có mô hình mà thiếu file <c>.frag</c> trên đĩa (và không phục hồi được từ viewer cache) thì
    /// không được lưu: file thiếu model asset có thể ghi đè file .inb đang lành.
    /// </summary>
    private static void EnsureModelAssetsPresent(ProjectContext ctx)
    {
        var ids = ctx.Manifest.IfcModelIds;
        // A project with no linked models skips this check entirely.
        if (ids == null || ids.Count == 0) return;

        // Thử phục hồi fragment từ viewer cache trước khi từ chối.
        var missing = new List<string>();
        foreach (var id in ids)
        {
            // Recovery is tried only when the canonical fragment is missing; an existing file is
            // not checked against its checksum.
            if (!File.Exists(IfcStorageService.GetCanonicalFragPath(ctx, id))
                && !TryRecoverModelFromViewerCache(ctx, id))
            {
                // Báo tên người dùng thấy được (IfcModelDisplayNames), không có thì báo id.
                var names = ctx.Manifest.IfcModelDisplayNames;
                missing.Add(names != null && names.TryGetValue(id, out var name) && !string.IsNullOrEmpty(name)
                    ? name : id);
            }
        }
        if (missing.Count == 0) return;

        throw new IOException(
            "Thiếu dữ liệu hình học (.frag) của mô hình: " + string.Join(", ", missing) + ".\n\n" +
            "Thư mục làm việc tạm của dự án có thể đã bị xoá (ví dụ khi mở thêm 1 cửa sổ GalvoFen bản cũ). " +
            "Để không ghi đè file .inb đang có bằng 1 file mất mô hình, lần lưu này đã dừng.\n\n" +
            @"Cách xử lý: trong Browser, nhánh Link, chuột phải mô hình, chọn ""Reload mô hình"" (hoặc ""Remove mô hình khỏi dự án"") rồi lưu lại.");
    }

    /// <summary>
    /// Phục hồi <c>Wexbim/&lt;id&gt;.frag</c> của dự án từ viewer cache
    /// (<see cref="IfcStorageService.GetViewerCacheFragPath"/>), xác nhận bằng checksum
    /// trong <c>manifest.AssetChecksums</c> — tránh nạp nhầm bản stale.
    /// True khi đã phục hồi được.
    /// </summary>
    private static bool TryRecoverModelFromViewerCache(ProjectContext ctx, string modelId)
    {
        try
        {
            var checksums = ctx.Manifest.AssetChecksums;
            if (checksums == null || checksums.Count == 0) return false;
            var fragRel = "assets/Wexbim/" + modelId + ".frag";
            // With no recorded checksum there is no way to prove a cache copy is current, so it is
            // not used.
            if (!checksums.TryGetValue(fragRel, out var expect) || string.IsNullOrEmpty(expect)) return false;

            var cacheFrag = IfcStorageService.GetViewerCacheFragPath(modelId);
            if (!File.Exists(cacheFrag)) return false;
            if (!string.Equals(ProjectContext.ComputeSha256(cacheFrag), expect, StringComparison.OrdinalIgnoreCase))
                return false;

            Directory.CreateDirectory(ctx.WexbimFolder);
            // overwrite:false makes a file that appeared in the meantime throw; the catch then
            // reports that recovery failed.
            File.Copy(cacheFrag, IfcStorageService.GetCanonicalFragPath(ctx, modelId), overwrite: false);

            // Phục hồi thêm .psets.json nếu khớp checksum — thiếu cũng không sao.
            var psetRel = "assets/Wexbim/" + modelId + ".psets.json";
            var canonicalPsets = IfcStorageService.GetCanonicalPsetsPath(ctx, modelId);
            var cachePsets = IfcStorageService.GetViewerCachePsetsPath(modelId);
            // A missing or mismatched psets file does not fail recovery; only the fragment decides
            // the result.
            if (!File.Exists(canonicalPsets)
                && File.Exists(cachePsets)
                && checksums.TryGetValue(psetRel, out var psetExpect)
                && string.Equals(ProjectContext.ComputeSha256(cachePsets), psetExpect, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(cachePsets, canonicalPsets, overwrite: false);
            }
            return true;
        }
        catch (Exception ex)
        {
            // A failed recovery is logged and returns false, so the caller reports the model as
            // missing instead of crashing.
            App.WriteErrorLog("InbProjectFile.TryRecoverModelFromViewerCache", ex);
            return false;
        }
    }

    private static void UpdateManifestBeforeSave(ProjectContext ctx)
    {
        try
        {
            ctx.Manifest.SavedAt = DateTime.Now;
            ctx.Manifest.Author = Environment.UserName;
            ctx.Manifest.MachineName = Environment.MachineName;
            // Stamp version của bản app đang chạy.
            ProjectMigrations.Stamp(ctx.Manifest);

            var features = new List<string>();
            if (File.Exists(ctx.DataDbPath))             features.Add("bim5d");
            if (File.Exists(ctx.SchedulesJsonPath) || File.Exists(ctx.PsetsJsonPath))
                                                         features.Add("bim3d");
            if (File.Exists(ctx.TimeLinerJsonPath))      features.Add("bim4d");
            ctx.Manifest.Features = features;

            // Checksum data.db + toàn bộ assets (để phát hiện hỏng khi mở lại)
            if (File.Exists(ctx.DataDbPath))
                ctx.Manifest.DataDbChecksum = ProjectContext.ComputeSha256(ctx.DataDbPath);

            // The dictionary is rebuilt every time, so entries for deleted assets do not survive.
            ctx.Manifest.AssetChecksums = new Dictionary<string, string>();
            if (Directory.Exists(ctx.AssetsFolder))
            {
                foreach (var f in Directory.GetFiles(ctx.AssetsFolder, "*", SearchOption.AllDirectories))
                {
                    // Checksum key dùng '/' (không phải '\\') để không lệch giữa Windows/Linux.
                    var key = GetRelativePath(ctx.WorkingFolder, f).Replace('\\', '/');
                    ctx.Manifest.AssetChecksums[key] = ProjectContext.ComputeSha256(f);
                }
            }

            ctx.SaveManifest();
        }
        catch (Exception)
        {
            // Không throw — manifest update fail không nên chặn lưu.
        }
    }

    /// <summary>
    /// Các file không đóng gói vào .inb: thư mục Backups/, marker <c>.legacy-migrated</c>,
    /// file WAL/SHM của SQLite và file <c>.tmp</c>.
    /// </summary>
    private static bool ShouldSkipFromZip(string relativePath)
    {
        var lower = relativePath.ToLowerInvariant();
        // Keys are lowercased first, so "Backups/" matches in any case.
        if (lower.StartsWith("backups/")) return true;     // nhúng backup vào zip = phình vô ích
        if (lower.EndsWith(".legacy-migrated")) return true;
        // WAL and SHM files belong to a live SQLite connection; packing them would store a
        // transient state.
        if (lower.EndsWith(".db-wal") || lower.EndsWith(".db-shm")) return true;
        if (lower.EndsWith(".tmp")) return true;
        return false;
    }

    /// <summary>Thumbnail tùy chọn — đọc/nén lỗi thì bỏ qua, không chặn lưu.</summary>
    private static bool IsOptionalForSave(string relativePath)
        => string.Equals(relativePath, "thumbnail.png", StringComparison.OrdinalIgnoreCase);

    private static void ZipWorkingFolder(string workingFolder, string targetZipPath)
    {
        // CreateNew fails if the temp file already exists, so leftovers must be removed before
        // this call.
        using var stream = new FileStream(targetZipPath, FileMode.CreateNew);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

        int entryCount = 0, skipCount = 0;
        long totalBytes = 0;
        foreach (var file in Directory.GetFiles(workingFolder, "*", SearchOption.AllDirectories))
        {
            var relPath = GetRelativePath(workingFolder, file).Replace('\\', '/');

            if (ShouldSkipFromZip(relPath)) { skipCount++; continue; }

            // Assets are stored uncompressed, while data.db and the manifest are compressed.
            var compression = relPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
                ? CompressionLevel.NoCompression  // assets: không nén
                : CompressionLevel.Optimal;       // data.db + manifest: nén

            // Không nuốt lỗi đọc/nén file — throw để luồng lưu dừng (file .inb cũ giữ nguyên).
            // Riêng thumbnail.png là không bắt buộc — fail ở đó không chặn lưu.
            try
            {
                archive.CreateEntryFromFile(file, relPath, compression);
                totalBytes += new FileInfo(file).Length;
                entryCount++;
            }
            catch (Exception ex)
            {
                // A thumbnail that cannot be read is left out of the archive; any other unreadable
                // file stops the save.
                if (IsOptionalForSave(relPath)) continue;
                throw new IOException(
                    $"Không đọc được file \"{relPath}\" để đóng gói: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Kiểm tra file .inb.tmp TRƯỚC khi File.Replace: zip mở được và có manifest.json, data.db có header
    /// SQLite đúng và kích thước khớp data.db gốc.
    /// </summary>
    private static void VerifyZipBeforeReplace(ProjectContext ctx, string tempZipPath)
    {
        using var zip = ZipFile.OpenRead(tempZipPath);

        if (zip.GetEntry("manifest.json") == null)
            throw new IOException("File lưu tạm thiếu manifest.json.");

        // A project with no data.db on disk passes with only the manifest check.
        if (!File.Exists(ctx.DataDbPath)) return; // dự án chưa có data.db — không kiểm tra thêm

        var dataEntry = zip.GetEntry("data.db")
            ?? throw new IOException("File lưu tạm thiếu data.db (dữ liệu dự án).");

        var dataLength = new FileInfo(ctx.DataDbPath).Length;

        // An entry's Length is its uncompressed size, so it is compared directly with the size of
        // data.db on disk.
        if (dataEntry.Length != dataLength)
            throw new IOException(
                $"data.db trong file lưu tạm không khớp kích thước bản gốc " +
                $"({dataEntry.Length:N0} ≠ {dataLength:N0} bytes).");

        // File SQLite rỗng/quá ngắn: không so sánh header.
        if (dataLength < SqliteHeader.Length) return;

        var header = new byte[SqliteHeader.Length];
        int read = 0, n;
        using (var s = dataEntry.Open())
        {
            // A deflate stream can return fewer bytes than asked, so reading loops until the
            // 16-byte header is filled or the stream ends.
            while (read < header.Length && (n = s.Read(header, read, header.Length - read)) > 0)
                read += n;
        }
        if (read < header.Length || !header.AsSpan().SequenceEqual(SqliteHeader))
            throw new IOException("data.db trong file lưu tạm không phải file SQLite hợp lệ.");
    }

    private static string GetRelativePath(string basePath, string fullPath)
    {
        var baseUri = new Uri(AppendDirectorySeparator(basePath));
        var fullUri = new Uri(fullPath);
        // MakeRelativeUri escapes characters such as spaces, so the result is unescaped back to a
        // file path.
        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString());
    }

    private static string AppendDirectorySeparator(string path)
    {
        // Without a trailing separator the Uri base would point to the parent folder, and the
        // relative path would include the folder name.
        if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            return path + Path.DirectorySeparatorChar;
        return path;
    }

    private static void CleanupSafe(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch { /* cleanup phụ — không chặn flow chính */ }
    }
}

/// <summary>
/// File .inb bị hỏng cấu trúc — mở được zip nhưng thiếu manifest, hoặc ZIP magic sai.
/// </summary>
public class InvalidInbFormatException : Exception
{
    public InvalidInbFormatException(string message) : base(message) { }
    public InvalidInbFormatException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// File .inb format version cao hơn khả năng của app — yêu cầu user update app.
/// </summary>
public class UnsupportedFormatVersionException : Exception
{
    public UnsupportedFormatVersionException(string message) : base(message) { }
}
