using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalvoFen.Services
{
    /// <summary>
    /// Project "active" hiện tại — Singleton global.
    ///
    /// SINGLE SOURCE OF TRUTH:
    /// - EstimateContext.Instance.DbPath phải = ProjectContext.Current.DataDbPath
    /// - Viewer3DServices phải đọc từ ProjectContext.Current.Bim3dFolder
    /// - Tất cả subsystem (RuleLibrary, SummaryService, Sheet, Schedule…) phải lookup qua đây
    ///
    /// LIFECYCLE:
    /// 1. App startup → ProjectContext.CreateDefault() (working folder = DefaultProject cạnh exe)
    ///    - data.db open từ working folder
    ///    - Manifest đọc từ manifest.json nếu có, không thì tạo mới
    /// 2. File → New Project → CreateTransient() (temp folder)
    /// 3. File → Open .inb → InbProjectFile.Open(path)
    /// 4. File → Save → ProjectFileService.SaveProject() — repack toàn bộ vào .inb tại SourceInbPath
    /// 5. File → Save As / Save a Copy → ProjectFileService.SaveProjectAs / SaveACopy
    ///
    /// THREAD SAFETY: Singleton accessed từ UI thread + EstimateContext background ops.
    /// </summary>
    public class ProjectContext : IDisposable
    {
        /// <summary>
        /// Backing field so the setter can raise SourceInbPathChanged only when the path really
        /// changes.
        /// </summary>
        private string _sourceInbPath;

        // ==================== STATIC ====================
        /// <summary>Project context hiện tại (global). Set bởi App.OnStartup.</summary>
        public static ProjectContext Current { get; private set; }

        /// <summary>Event bắn khi Current thay đổi (New/ Open/ Save As). Subscribers refresh UI.</summary>
        public static event EventHandler<ProjectContextChangedEventArgs> CurrentChanged;

        // ==================== PATHS ====================
        /// <summary>Working folder = thư mục chứa data.db, bim3d/, assets/. KHÔNG phải file .inb.</summary>
        public string WorkingFolder { get; }

        /// <summary>Đường dẫn file .inb user đã chọn open/lưu, hoặc null nếu chưa bao giờ Save As.</summary>
        public string SourceInbPath
        {
            get { return _sourceInbPath; }
            set
            {
                // Assigning the same path again raises no event, so subscribers never refresh for
                // a no-op assignment.
                if (_sourceInbPath != value)
                {
                    _sourceInbPath = value;
                    SourceInbPathChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Raised on every actual change of SourceInbPath, including the restore that SaveACopy
        /// performs after packing.
        /// </summary>
        public event EventHandler SourceInbPathChanged;

        /// <summary>True nếu có thay đổi chưa save vào .inb (hoặc chưa từng save).</summary>
        public bool IsDirty { get; private set; }

        /// <summary>True nếu working folder là temp — sẽ bị xoá khi exit nếu user không Save.</summary>
        public bool IsTransientWorkingFolder { get; }

        /// <summary>
        /// All project paths derive from WorkingFolder, so moving a project only means constructing
        /// a context with another folder.
        /// </summary>
        public string ManifestPath => Path.Combine(WorkingFolder, "manifest.json");
        public string ThumbnailPath => Path.Combine(WorkingFolder, "thumbnail.png");
        public string DataDbPath => Path.Combine(WorkingFolder, "data.db");
        public string Bim3dFolder => Path.Combine(WorkingFolder, "bim3d");
        public string Bim4dFolder => Path.Combine(WorkingFolder, "bim4d");
        public string AssetsFolder => Path.Combine(WorkingFolder, "assets");
        public string BackupsFolder => Path.Combine(WorkingFolder, "backups");

        // BIM4D Timeline JSON (lưu bim4d/)
        public string TimeLinerJsonPath => Path.Combine(Bim4dFolder, "Timeliner.json");
        public string TimeLinerColumnsJsonPath => Path.Combine(Bim4dFolder, "TimeLiner_Columns.json");

        // BIM3D Schedule & Pset (lưu bim3d/)
        public string SchedulesJsonPath => Path.Combine(Bim3dFolder, "schedules.json");
        public string PsetsJsonPath => Path.Combine(Bim3dFolder, "psets.json");

        // Subfolders cho .ifc conversion assets
        public string StrimFolder => Path.Combine(AssetsFolder, "Strim");
        public string WexbimFolder => Path.Combine(AssetsFolder, "Wexbim");
        public string SheetFolder => Path.Combine(AssetsFolder, "Sheet");
        public string ViewFolder => Path.Combine(AssetsFolder, "View");
        public string ParameterFolder => Path.Combine(AssetsFolder, "Parameter");

        // Settings (theo kiến trúc file hiện tại)
        public string ScheduleSettingFolder => Path.Combine(WorkingFolder, "Setting", "Schedule");
        public string ColorSettingFolder => Path.Combine(WorkingFolder, "Setting", "Color");
        public InbManifest Manifest { get; set; } = new InbManifest();

        /// <summary>
        /// One shared options instance for reading and writing manifest.json; camelCase on write
        /// and case-insensitive on read let older files with other casing still load.
        /// </summary>
        private readonly static JsonSerializerOptions _manifestOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        // ==================== CONSTRUCTOR (private) ====================
        private ProjectContext(string workingFolder, bool isTransient)
        {
            // A null folder is rejected before any directory is created, because every derived
            // path would otherwise throw later.
            WorkingFolder = workingFolder ?? throw new ArgumentNullException(nameof(workingFolder));
            IsTransientWorkingFolder = isTransient;
            // Subfolders are created before the lock is taken, so the working folder exists when
            // its sibling lock file is opened.
            EnsureSubFolders();
            // Only transient folders get a lock file; the default workspace is never deleted and
            // so needs no in-use marker.
            if (isTransient) AcquireInstanceLock();
        }

        // ==================== FACTORIES ====================
        /// <summary>
        /// Default context khi app khởi động mà không có project file.
        /// Working folder = DefaultProject (cùng chỗ với code hiện tại — tương thích ngược).
        /// </summary>
        public static ProjectContext CreateDefault()
        {
            // Falls back to the current directory when the assembly location has no directory
            // part, so the default workspace always resolves to a path.
            string wf = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory,
                "DefaultProject");
            // Not transient, so Dispose never deletes the default workspace and SetCurrent never
            // disposes it.
            var ctx = new ProjectContext(wf, isTransient: false); // workspace = không bị delete
            ctx.LoadOrCreateManifest();
            return ctx;
        }

        /// <summary>
        /// Project MỚI (File → New Project).
        /// Working folder ở TEMP — bị xoá khi exit nếu user không Save.
        /// SourceInbPath = null cho đến khi user Save As.
        /// </summary>
        public static ProjectContext CreateTransient()
        {
            // Twelve hex characters of a GUID give each new project a unique folder name under the
            // shared temp root, e.g. new_3f2a9c01b7d4.
            string uniqueId = Guid.NewGuid().ToString("N").Substring(0, 12);
            string wf = Path.Combine(Path.GetTempPath(), "GalvoFen", "new_" + uniqueId);
            var ctx = new ProjectContext(wf, isTransient: true);

            // Khởi tạo manifest rỗng fresh
            ctx.Manifest = new InbManifest
            {
                CreatedAt = DateTime.Now,
                SavedAt = DateTime.Now,
                AppVersion = GetAppVersion()
            };
            // Writes the manifest at once so that even an empty new project has a manifest.json in
            // its working folder.
            ctx.SaveManifest();

            return ctx;
        }

        /// <summary>
        /// Mở project tại working folder khác (File → Open .inb sau khi extract).
        /// SourceInbPath PHẢI được set riêng từ caller nếu user mở .inb (không phải folder).
        /// </summary>
        public static ProjectContext OpenFolder(string workingFolder, bool isTransient)
        {
            // Opening a missing folder is refused here, because the constructor would otherwise
            // silently create an empty project there.
            if (!Directory.Exists(workingFolder))
                throw new DirectoryNotFoundException("Working folder not found: " + workingFolder);

            var ctx = new ProjectContext(workingFolder, isTransient);
            ctx.LoadOrCreateManifest();
            return ctx;
        }

        // ==================== SET / LIFECYCLE ====================
        /// <summary>
        /// Đặt project context active. CurrentChanged event bắn cho subscribers.
        /// Context cũ có working folder transient → được dispose (xoá working folder).
        /// </summary>
        public static void SetCurrent(ProjectContext newCtx)
        {
            // The previous context is kept so the event can pass it and a transient one can be
            // disposed afterwards.
            var old = Current;

            // Nếu same → no-op
            if (ReferenceEquals(old, newCtx)) return;

            // Current is switched before the event fires, so handlers that read
            // ProjectContext.Current already see the new context.
            Current = newCtx;

            // Event bắn TRƯỚC dispose old (subscribers đọc được old.WorkingFolder nếu cần)
            CurrentChanged?.Invoke(null, new ProjectContextChangedEventArgs(old, newCtx));

            // Cleanup transient cũ sau khi notify
            if (old != null && old.IsTransientWorkingFolder)
            {
                // A failing delete must not abort the switch; the folder is left for
                // CleanupStaleWorkingFolders on a later start.
                try { old.Dispose(); } catch { /* swallow - working folder có thể locked */ }
            }
        }

        /// <summary>Đánh dấu project có thay đổi chưa save. UI bind vào dirty indicator etc.</summary>
        public void MarkDirty()
        {
            // The event fires only on the clean-to-dirty transition, so repeated edits raise
            // DirtyChanged once.
            if (!IsDirty)
            {
                IsDirty = true;
                DirtyChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Reset dirty flag sau khi save thành công.</summary>
        public void MarkClean()
        {
            if (IsDirty)
            {
                IsDirty = false;
                DirtyChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler DirtyChanged;

        // ==================== INTERNAL ====================
        private void EnsureSubFolders()
        {
            Directory.CreateDirectory(WorkingFolder);
            Directory.CreateDirectory(Bim3dFolder);
            Directory.CreateDirectory(Bim4dFolder);
            Directory.CreateDirectory(AssetsFolder);
            Directory.CreateDirectory(StrimFolder);
            Directory.CreateDirectory(WexbimFolder);
            Directory.CreateDirectory(SheetFolder);
            Directory.CreateDirectory(ViewFolder);
            Directory.CreateDirectory(ParameterFolder);
            Directory.CreateDirectory(ScheduleSettingFolder);
            Directory.CreateDirectory(ColorSettingFolder);
        }

        /// <summary>
        /// A missing, unreadable or null-deserialising manifest.json is replaced by a fresh
        /// manifest, which is written back straight away.
        /// </summary>
        private void LoadOrCreateManifest()
        {
            if (File.Exists(ManifestPath))
            {
                try
                {
                    var json = File.ReadAllText(ManifestPath);
                    var loaded = JsonSerializer.Deserialize<InbManifest>(json, _manifestOpts);
                    // A JSON "null" document deserialises to null; that case falls through to
                    // creating a new manifest.
                    if (loaded != null) { Manifest = loaded; return; }
                }
                catch (Exception) { /* fall through tạo mới */ }
            }

            Manifest = new InbManifest
            {
                CreatedAt = DateTime.Now,
                SavedAt = DateTime.Now,
                AppVersion = GetAppVersion()
            };
            SaveManifest();
        }

        /// <summary>Lưu manifest ra file (cập nhật SavedAt trước khi ghi).</summary>
        public void SaveManifest()
        {
            try
            {
                // SavedAt is stamped on every write, so it records the last manifest flush, not
                // only explicit saves.
                Manifest.SavedAt = DateTime.Now;
                // Fills in AppVersion only when empty, so a manifest loaded from an older build
                // keeps the version it was written with.
                if (string.IsNullOrEmpty(Manifest.AppVersion))
                    Manifest.AppVersion = GetAppVersion();

                // Recreates the folder in case it was deleted while the project was open, so the
                // write does not fail on a missing directory.
                Directory.CreateDirectory(WorkingFolder);
                var json = JsonSerializer.Serialize(Manifest, _manifestOpts);
                File.WriteAllText(ManifestPath, json);
            }
            catch (Exception) { /* non-critical */ }
        }

        /// <summary>Đọc assembly version, dùng làm AppVersion trong manifest.</summary>
        internal static string GetAppVersion()
        {
            try
            {
                // Version can be null, in which case the fixed string is returned.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Tính SHA256 hash của file. Dùng cho manifest checksums.
        /// Trả "" nếu file không tồn tại.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            // Missing files and read errors both yield an empty string, so callers cannot tell
            // them apart from the return value.
            if (!File.Exists(filePath)) return "";
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(filePath))
                {
                    var hash = sha.ComputeHash(fs);
                    var sb = new System.Text.StringBuilder(hash.Length * 2);
                    // Lowercase hex, two characters per byte, gives 64 characters for a 32-byte
                    // SHA-256 hash.
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // ==================== cleanup ====================
        private bool _disposed;
        public void Dispose()
        {
            // Dispose is idempotent; SetCurrent and other owners may both call it.
            if (_disposed) return;
            _disposed = true;

            // Xoá working folder NẾU transient. Tránh leak temp folders
            bool folderDeleted = true;
            // Only transient folders are deleted; a non-transient folder is kept together with its
            // data.
            if (IsTransientWorkingFolder && Directory.Exists(WorkingFolder))
            {
                try { Directory.Delete(WorkingFolder, recursive: true); }
                catch (Exception)
                {
                    folderDeleted = false;
                    // Folder có thể locked (data.db đang open etc.) → cleanup giữ .lock;
                    // lần sau CleanupStaleWorkingFolders sẽ xoá sau khi process exit.
                }
            }
            // The lock file is kept when the folder could not be deleted, so startup cleanup still
            // sees the folder as recently used. It is removed when the folder is gone or was never
            // transient.
            ReleaseInstanceLock(deleteLockFile: folderDeleted || !IsTransientWorkingFolder);
        }

        // ==================== TRANSIENT WORKING FOLDER STARTUP CLEANUP ====================

        /// <summary>Thư mục gốc chứa mọi working folder transient (mỗi project mới/đang mở = 1 subfolder với GUID random).</summary>
        public static string TempWorkingRoot => Path.Combine(Path.GetTempPath(), "GalvoFen");

        /// <summary>File marker chống mở đồng thời: {WorkingFolder}.lock, giữ FileShare.Read chặn OpenInb khác.</summary>
        public const string InstanceLockSuffix = ".lock";

        private FileStream _instanceLock;

        /// <summary>Xoá working folder (kèm .lock) của phiên zero-extract đã kết thúc nhưng chưa kịp cleanup. Gọi khi app startup.</summary>
        public static int CleanupStaleWorkingFolders()
        {
            // Counts only folders that were actually deleted; orphan lock files removed later are
            // not counted.
            int removed = 0;
            try
            {
                string root = TempWorkingRoot;
                if (!Directory.Exists(root)) return 0;

                foreach (string dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        // Folders still in use by any instance are skipped, including ones whose
                        // lock was released less than an hour ago.
                        if (IsWorkingFolderInUse(dir)) continue;
                        Directory.Delete(dir, recursive: true);
                        // The lock file is removed only after its folder is gone, so a failed
                        // folder delete leaves the folder marked for the next run.
                        string lockFile = GetInstanceLockPath(dir);
                        if (File.Exists(lockFile)) File.Delete(lockFile);
                        removed++;
                    }
                    catch (Exception) { /* folder locked/đang bị dùng — thử lại lần sau */ }
                }

                // Orphan .lock (folder đã bị xoá ở lần run trước)
                foreach (string lockFile in Directory.GetFiles(root, "*.lock"))
                {
                    try
                    {
                        // The slice strips ".lock" to get the sibling folder path; a lock whose
                        // folder still exists is left to the folder pass above.
                        if (Directory.Exists(lockFile[..^InstanceLockSuffix.Length])) continue;
                        if (IsFileLocked(lockFile)) continue;
                        File.Delete(lockFile);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a startup cleanup failure never blocks
                // the app from starting.
                App.WriteErrorLog("ProjectContext.CleanupStaleWorkingFolders", ex);
            }
            return removed;
        }

        /// <summary>
        /// Còn phiên OpenInb zero-extract đang chạy? Tín hiệu chính: .lock bị giữ (FileShare.Read) nguyên suốt phiên.
        /// Không có .lock (phiên cũ / instance hiện tại không dùng .inb) → fallback data.db bị giữ + tuổi folder &lt; 24h.
        /// </summary>
        private static bool IsWorkingFolderInUse(string dir)
        {
            // Age is measured from the folder's creation time, not from the last write.
            double ageHours = (DateTime.Now - Directory.GetCreationTime(dir)).TotalHours;

            string lockFile = GetInstanceLockPath(dir);
            if (File.Exists(lockFile))
            {
                // A lock held open with FileShare.Read by a live session cannot be opened with
                // FileShare.None, so it reports in use.
                if (IsFileLocked(lockFile)) return true;
                // A released lock younger than 1 h still counts as in use, e.g. a folder created
                // 30 minutes ago is kept.
                return ageHours < StaleLockedFolderMinAgeHours; // giữ thêm 1h dù lock đã nhả
            }

            // Without a lock file the folder is kept for 24 h, then deleted unless data.db is held
            // open.
            if (ageHours < UnlockedFolderMinAgeHours) return true;
            string dbFile = Path.Combine(dir, "data.db");
            return File.Exists(dbFile) && IsFileLocked(dbFile);
        }

        private const double StaleLockedFolderMinAgeHours = 1.0;
        private const double UnlockedFolderMinAgeHours = 24.0;

        /// <summary>True nếu file đang bị chặn chia sẻ (phiên OpenInb còn sống).</summary>
        private static bool IsFileLocked(string path)
        {
            try
            {
                // Trying an exclusive open is the probe: success means no other handle is open,
                // and the stream is closed again at once.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (UnauthorizedAccessException) { return true; } // access/share violation
            catch (IOException) { return true; }
        }

        public static string GetInstanceLockPath(string workingFolder)
            => Path.TrimEndingDirectorySeparator(workingFolder) + InstanceLockSuffix;

        /// <summary>Giữ .lock để các instance khác thấy working folder đang dùng.</summary>
        private void AcquireInstanceLock()
        {
            try
            {
                // FileShare.Read lets other instances open the lock to read it, but not
                // exclusively, and that refused exclusive open is what IsFileLocked detects.
                var fs = new FileStream(GetInstanceLockPath(WorkingFolder), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // Truncates old contents left when an existing lock file is reopened.
                fs.SetLength(0);
                var info = System.Text.Encoding.UTF8.GetBytes(
                    $"pid={Environment.ProcessId}; machine={Environment.MachineName}; " +
                    $"opened={DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                fs.Write(info, 0, info.Length);
                fs.Flush();
                // The handle must stay open for the whole session; closing it would let other
                // instances treat the folder as stale.
                _instanceLock = fs; // giữ handle sống suốt tuổi thọ working folder
            }
            catch (Exception ex)
            {
                // A lock that cannot be taken is only logged; the project still opens, without the
                // in-use marker.
                App.WriteErrorLog("ProjectContext.AcquireInstanceLock", ex);
            }
        }

        private void ReleaseInstanceLock(bool deleteLockFile)
        {
            try { _instanceLock?.Dispose(); }
            catch (Exception ex) { App.WriteErrorLog("ProjectContext.ReleaseInstanceLock", ex); }
            // Cleared after disposing so that a second release does nothing.
            _instanceLock = null;
            // A kept lock file keeps the stale-folder age rules in force for a folder that could
            // not be deleted.
            if (!deleteLockFile) return;
            try
            {
                string lockFile = GetInstanceLockPath(WorkingFolder);
                if (File.Exists(lockFile)) File.Delete(lockFile);
            }
            catch (Exception) { }
        }
    }

    // ==================== MANIFEST MODEL ====================
    /// <summary>
    /// Metadata trong manifest.json của .inb file.
    /// Format Version 1 hiện tại.
    /// </summary>
    public class InbManifest
    {
        /// <summary>Magic string định danh format. Không sửa sau này để giữ legacy detection.</summary>
        public string Format { get; set; } = "GalvoFen Project";

        /// <summary>
        /// Format version. Khi add breaking change (schema migration trong data.db chẳng hạn),
        /// bump lên. Khi load .inb format cũ, có thể gọi migration step trước.
        /// </summary>
        public int FormatVersion { get; set; } = 1;

        /// <summary>
        /// Schema versions của từng database trong bundle. Số SEQUENTIAL — đếm số step cần
        /// apply khi load. 0 = chưa migrate hoặc chưa track.
        /// Format: { "data": 0, "definitions": 0 }
        /// </summary>
        public Dictionary<string, int> Schemas { get; set; } = new();

        /// <summary>
        /// Empty here; SaveManifest fills it in with the assembly version on the next write.
        /// </summary>
        public string AppVersion { get; set; } = "";

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime SavedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// The defaults are taken from the environment at construction, then replaced by stored
        /// values when an existing manifest is deserialised.
        /// </summary>
        public string Author { get; set; } = Environment.UserName;
        public string MachineName { get; set; } = Environment.MachineName;
        public string Description { get; set; } = "";

        /// <summary>
        /// Feature flags — project muốn app bật tính năng nào (bim5d, gantt, cost…).
        /// Hiện tại default chỉ "bim5d" đang dùng.
        /// </summary>
        public List<string> Features { get; set; } = new() { "bim5d" };

        /// <summary>SHA256 của data.db. Dùng verify integrity, repair nếu bundle bị đổi tay.</summary>
        public string DataDbChecksum { get; set; } = "";

        /// <summary>
        /// SHA256 của từng asset file trong .inb (key = relative path trong AssetsFolder).
        /// </summary>
        public Dictionary<string, string> AssetChecksums { get; set; } = new();

        /// <summary>Tham chiếu từng model 3D trong project (parallel list với assets/Strim).</summary>
        public List<string> IfcModelIds { get; set; } = new();

        /// <summary>Tên hiển thị của từng model 3D (parallel với IfcModelIds). Dùng khi đổi tên hiển thị trong Project Properties.</summary>
        public Dictionary<string, string> IfcModelDisplayNames { get; set; } = new();

        /// <summary>
        /// Đường dẫn gốc (absolute) trên máy nguồn của từng model tại thời điểm import/add.
        /// Dùng để gợi ý lại file khi sang máy mới và path cũ không còn hợp lệ.
        /// </summary>
        public Dictionary<string, string> IfcModelSourcePaths { get; set; } = new();

        /// <summary>
        /// Block index tại thời điểm import model (parallel với IfcModelIds).
        /// </summary>
        public Dictionary<string, int> IfcModelBlockIndices { get; set; } = new();

        /// <summary>IFC bundle file name. Thường = project name + .ifc, lưu trong work folder root.</summary>
        public string IfcFileName { get; set; } = "";

        /// <summary>Block index hiện tại để ghi IFC tiếp theo.</summary>
        public int IfcNextBlockIndex { get; set; } = 0;
    }

    // ==================== CHANGED EVENT ARGS ====================
    public class ProjectContextChangedEventArgs : EventArgs
    {
        public ProjectContext OldContext { get; }
        public ProjectContext NewContext { get; }

        public ProjectContextChangedEventArgs(ProjectContext oldCtx, ProjectContext newCtx)
        {
            OldContext = oldCtx;
            NewContext = newCtx;
        }
    }
}
