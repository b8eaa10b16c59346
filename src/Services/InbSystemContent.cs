using System.IO;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalvoFen.Services;

/// <summary>
/// Thư viện + bộ mẫu dùng CHUNG HỆ THỐNG trong ProgramData, đồng bộ từ bundle INB đi kèm app.
/// Tách khỏi lớp thư viện/mẫu của người dùng ở Documents.
/// </summary>
public static class InbSystemContent
{
    public const string LibrariesFolder = "Libraries";   // -> Root\Libraries\...
    public const string TemplatesFolder = "Templates";   // -> Root\Templates\*.int

    const string ManifestName = ".galvofen-system.json"; // file quản trị: danh sách file đã đồng bộ

    /// <summary>
    /// Holds the one shared sync task; it is always read and written under Gate.
    /// </summary>
    static Task? _sync;
    static readonly object Gate = new();

    // Map category -> thư mục con trong thư viện.
    static readonly Dictionary<string, string> CategoryFolders = new(StringComparer.Ordinal)
    {
        ["column"] = "Cot", ["beam"] = "Dam", ["footing"] = "Mong", ["floor"] = "San",
        ["wall"] = "Tuong", ["door"] = "CuaDi", ["window"] = "CuaSo", ["opening"] = "LoMo",
        ["ceiling"] = "Tran", ["roof"] = "Mai"
    };

    /// <summary>Gốc override cho test (tách khỏi ProgramData thật khi chạy tests).</summary>
    public static string? RootOverride { get; set; }
    public static string? BundleOverride { get; set; }

    /// <summary>Gốc override cho lớp user khi chạy test — không bao giờ trùng Documents\GalvoFen thật.</summary>
    public static string? UserRootOverride { get; set; }

    /// <summary>Gốc hệ thống: ProgramData\TalmeTia\INB.</summary>
    public static string Root => RootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalmeTia", "INB");

    public static string BundleRoot => BundleOverride ?? Path.Combine(AppContext.BaseDirectory, "INB");
    public static string LibraryRoot => Path.Combine(Root, LibrariesFolder);
    public static string TemplateRoot => Path.Combine(Root, TemplatesFolder);

    // ---- Lớp người dùng: thư viện/mẫu tự thêm ở Documents\GalvoFen.

    /// <summary>Lớp thư viện/mẫu của người dùng ở Documents\GalvoFen (song song với root hệ thống ProgramData).</summary>
    public static string UserRoot => UserRootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvoFen");

    public static string UserLibraryRoot => Path.Combine(UserRoot, LibrariesFolder);
    public static string UserTemplateRoot => Path.Combine(UserRoot, TemplatesFolder);

    /// <summary>Thư mục category của 1 template (null = không thuộc nhóm nào) — dùng chung cho
    /// <see cref="LibraryFolderFor"/> và <see cref="UserLibraryFolderFor"/>.</summary>
    public static string? CategoryFolderOf(string? templateId)
        => templateId != null && CategoryFolders.TryGetValue(templateId, out var folder) ? folder : null;

    /// <summary>Thư mục thư viện hệ thống cho 1 nhóm: thư mục category nếu có, không thì gốc Libraries;
    /// null khi chưa có thư viện hệ thống.</summary>
    public static string? LibraryFolderFor(string? templateId)
    {
        EnsureSynced();
        var folder = CategoryFolderOf(templateId);
        if (folder != null && Directory.Exists(Path.Combine(LibraryRoot, folder)))
            return Path.Combine(LibraryRoot, folder);
        return Directory.Exists(LibraryRoot) ? LibraryRoot : null;
    }

    /// <summary>Thư mục thư viện người dùng cho 1 nhóm, tự tạo nếu thiếu.
    /// null khi không tạo được thư mục (mất quyền ghi).
    /// </summary>
    public static string? UserLibraryFolderFor(string? templateId)
    {
        var folder = CategoryFolderOf(templateId);
        var dst = folder == null ? UserLibraryRoot : Path.Combine(UserLibraryRoot, folder);
        try { Directory.CreateDirectory(dst); return dst; }
        catch (Exception) { return null; }
    }

    /// <summary>Path nằm trong Root hệ thống.</summary>
    public static bool IsSystemPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Trailing separators are trimmed on both sides, so the root itself, with or without a
            // trailing slash, counts as a system path.
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var root = Path.GetFullPath(Root).TrimEnd('\\', '/');
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tìm file trong thư viện hệ thống theo TÊN FILE (bỏ path cũ của máy khác), quét toàn cây Libraries.
    /// null nếu không thấy. Không fallback lớp user.
    /// </summary>
    public static string? FindSystemLibrary(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        EnsureSynced();
        try
        {
            if (!Directory.Exists(LibraryRoot)) return null;
            // Only the file name is kept, so a path saved on another machine still finds the file;
            // with duplicate names, the first file found is returned.
            return Directory.EnumerateFiles(LibraryRoot, Path.GetFileName(fileName),
                SearchOption.AllDirectories).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Kết quả 1 lần đồng bộ bundle -> Root.</summary>
    public sealed class SyncReport
    {
        public int Files { get; set; }
        public int Copied { get; set; }
        public int Removed { get; set; }
        public int Failed { get; set; }
        public string? Error { get; set; }

        public override string ToString() => $"tep={Files} chep={Copied} xoa={Removed} loi={Failed}"
            + (Error != null ? " " + Error : "");
    }

    /// <summary>Đồng bộ ngầm khi khởi động — chạy 1 lần, các lời gọi sau trả task đã xong.</summary>
    public static void SyncInBackground()
    {
        lock (Gate)
        {
            // The sync task is created once; later calls reuse it, including a task that already
            // failed.
            _sync ??= Task.Run(() => SafeSync());
        }
    }

    /// <summary>Chờ đồng bộ xong (cho code ngoài vòng đời app: test, công cụ) — tối đa 8s.</summary>
    public static void EnsureSynced()
    {
        Task sync;
        lock (Gate) { sync = _sync ??= Task.Run(() => SafeSync()); }
        // After the 8s timeout, callers go on with whatever content is already present; sync keeps
        // running in the background.
        try { sync.Wait(TimeSpan.FromSeconds(8)); } catch { /* lỗi thì mỗi đường gọi tự xử lý */ }
    }

    /// <summary>Đồng bộ ngay (test + công cụ cài) — lỗi từng file đếm ở SyncReport.Failed.</summary>
    public static SyncReport SyncNow()
    {
        var report = Sync();
        // A completed task marks sync as done, so SyncInBackground and EnsureSynced will not start
        // it again.
        lock (Gate) { _sync = Task.FromResult(0); } // đã đồng bộ tay -> lần khởi động khỏi đồng bộ lại
        return report;
    }

    static SyncReport SafeSync()
    {
        try { return Sync(); }
        catch (Exception ex)
        {
            try { App.WriteErrorLog("InbSystemContent.Sync", ex); } catch { /* luôn khả dụng */ }
            return new SyncReport { Error = ex.Message };
        }
    }

    // Đồng bộ bundle -> Root: chép file khác bản (so kích thước + SHA-256), giữ cờ Read-Only,
    // xoá file có trong manifest cũ mà bundle đã bỏ. Manifest ghi lại danh sách file hiện tại.
    static SyncReport Sync()
    {
        var report = new SyncReport();
        var src = BundleRoot;
        if (!Directory.Exists(src)) return report;

        var dst = Root;
        // The Users access rule is added only when this call creates the folder; an existing
        // folder keeps its permissions.
        bool fresh = !Directory.Exists(dst);
        Directory.CreateDirectory(dst);
        // Thư mục mới tạo: cấp quyền cho nhóm Users.
        if (fresh) GrantUsers(dst);

        var prevManifest = ReadManifest(dst);                // danh sách cũ — xoá file bundle đã bỏ
        var now = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, file).Replace('\\', '/');
            // Names starting with "." are skipped, which also keeps the bundle from copying its
            // own .galvofen-system.json.
            if (Path.GetFileName(rel).StartsWith(".", StringComparison.Ordinal)) continue; // file ẩn (vd ._ của macOS)
            report.Files++;
            try
            {
                var sha = Sha(file);
                // The entry is recorded before copying, so a file that failed to copy is still in
                // the manifest and not treated as removed.
                now[rel] = sha;                              // mọi rel hiện diện ở bundle -> vào manifest cuối
                var target = Path.Combine(dst, rel.Replace('/', Path.DirectorySeparatorChar));
                // Size is compared first, so a mismatch skips hashing the target.
                if (!(File.Exists(target) && new FileInfo(target).Length == new FileInfo(file).Length
                      && Sha(target) == sha))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (File.Exists(target))
                        File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                    File.Copy(file, target, overwrite: true);
                    report.Copied++;
                }
                // Luôn đặt lại cờ Read-Only cho file đã đồng bộ.
                var fa = File.GetAttributes(target);
                if ((fa & FileAttributes.ReadOnly) == 0) File.SetAttributes(target, fa | FileAttributes.ReadOnly);
            }
            catch (Exception)
            {
                report.Failed++;
            }
        }

        // Only files listed in an earlier manifest are deleted; files users added under Root are
        // never touched.
        foreach (var rel in prevManifest.Where(r => !now.ContainsKey(r)))
        {
            try
            {
                var target = Path.Combine(dst, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!IsSystemPath(target) || !File.Exists(target)) continue;
                File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                File.Delete(target);
                report.Removed++;
            }
            catch (Exception)
            {
                report.Failed++;
            }
        }

        // Có lỗi thì giữ cả danh sách cũ trong manifest để lần sau còn dọn tiếp.
        WriteManifest(dst, now.Keys.Union(report.Failed > 0 ? prevManifest : Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase));
        return report;
    }

    static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
    }

    static List<string> ReadManifest(string dst)
    {
        try
        {
            var path = Path.Combine(dst, ManifestName);
            if (!File.Exists(path)) return [];
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array)
                return [.. arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)];
        }
        catch (System.Exception) { /* manifest hỏng -> coi như rỗng */ }
        return [];
    }

    static void WriteManifest(string dst, IEnumerable<string> files)
    {
        try
        {
            var path = Path.Combine(dst, ManifestName);
            // Clearing Hidden first is needed, because File.WriteAllText refuses to write to a
            // hidden file on Windows.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal); // bỏ Hidden trước khi ghi
            var json = JsonSerializer.Serialize(new { files = files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList() },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            File.SetAttributes(path, FileAttributes.Hidden); // ẩn file quản trị
        }
        catch (System.Exception) { /* bỏ qua */ }
    }

    static void GrantUsers(string dir)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new DirectoryInfo(dir);
            var acl = info.GetAccessControl();
            // The rule applies to subfolders and files, so non-admin users can later change synced
            // content.
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception) { /* bỏ qua */ }
    }
}

/// <summary>Một template hiển thị trong danh sách chọn mẫu: None + mẫu hệ thống + mẫu của người dùng.</summary>
public sealed class InbTemplateItem
{
    public string Name { get; init; } = "";
    public string? Path { get; init; }   // null = None
    public string Source { get; init; } = "";
    public bool IsSystem { get; init; }
    public string Info { get; init; } = "";
    public bool IsNone => Path == null;
    public override string ToString() => Name;
}
