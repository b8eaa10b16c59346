using System;
using System.IO;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services
{
    /// <summary>
    /// Service định nghĩa operation File → New/Open/Save/Save As/Save a Copy.
    ///
    /// Thiết kế:
    /// - Singleton: ProjectFileService.Instance
    /// </summary>
    public class ProjectFileService
    {
        /// <summary>
        /// Lazy gives a thread-safe, single instance created on first access.
        /// </summary>
        private static readonly Lazy<ProjectFileService> _instance = new Lazy<ProjectFileService>(() => new ProjectFileService());
        public static ProjectFileService Instance => _instance.Value;
        private ProjectFileService() { }

        public event EventHandler<ProjectOpenedEventArgs> ProjectOpened;
        public event EventHandler<ProjectSavedEventArgs> ProjectSaved;
        public event EventHandler ProjectSaving;

        /// <summary>
        /// Set by the UI; when null, no thumbnail is written during save.
        /// </summary>
        public Func<System.Windows.Media.Imaging.BitmapSource> ThumbnailCapture { get; set; }
        public Func<System.Threading.Tasks.Task> ThumbnailPrepare { get; set; }

        /// <summary>
        /// Gọi ThumbnailPrepare (nếu có) để chuẩn bị scene cho thumbnail, chờ tối đa timeoutMs (mặc định 2.5s).
        /// Timeout hoặc lỗi = bỏ qua: thumbnail vẫn capture được từ scene đang có.
        /// </summary>
        public async System.Threading.Tasks.Task PrepareThumbnailAsync(int timeoutMs = 2500)
        {
            // The delegate is copied into a local, so a concurrent reassignment cannot change it
            // between the null check and the call.
            var prep = ThumbnailPrepare;
            if (prep == null) return;
            try
            {
                var task = prep();
                // On timeout the preparation task keeps running unobserved; only a task that
                // finishes in time is awaited, so its exception surfaces here.
                if (await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(timeoutMs)) == task)
                    await task;
            }
            catch (Exception) { /* progressive — capture một phần còn hơn không */ }
        }

        /// <summary>
        /// File mẫu (.inb) mà project hiện tại được tạo NGUYÊN TRẠNG từ đó (New from template).
        /// Null nghĩa là project bắt đầu từ mẫu trống chuẩn.
        /// </summary>
        public string CurrentTemplatePath { get; private set; }

        /// <summary>
        /// true = project mở như "mẫu chưa lưu": tên ô lưu hiển thị trống, Save sẽ bắt Save As.
        /// Bị xoá ngay khi user Save As → project trở thành bình thường.
        /// </summary>
        public bool IsUnsavedTemplate { get; private set; }

        /// <summary>Tạo project mới trống (mẫu dữ liệu trống chuẩn).</summary>
        public void NewProject()
        {
            NewProject(asTemplate: false);
        }

        /// <summary>
        /// Tạo project mới trống với lựa chọn "mẫu chưa lưu":
        /// asTemplate = true thì project mở ra ở trạng thái chưa đặt tên (tên ô lưu trống).
        /// </summary>
        public void NewProject(bool asTemplate)
        {
            // The new context is built before the current project is closed, so a failure to
            // create it leaves the open project untouched.
            var newCtx = InbProjectFile.CreateNew();
            // Closing before reinitialising releases the old data.db and disposes its transient
            // folder.
            CloseCurrentProject();
            // Reinit EstimateContext để nó trỏ working folder mới
            ReinitializeEstimateContext(newCtx);
            CurrentTemplatePath = null;
            IsUnsavedTemplate = asTemplate;
            ProjectContext.SetCurrent(newCtx);
            ProjectOpened?.Invoke(this, new ProjectOpenedEventArgs(newCtx, isNew: true));
        }

        /// <summary>
        /// Tạo project mới NGUYÊN TRẠNG từ .inb làm mẫu (hình học IFC, timeline, thumbnail…).
        /// asTemplate = true thì project mở ở trạng thái "mẫu chưa lưu".
        /// </summary>
        public void NewProjectFromTemplate(string templatePath, bool asTemplate = false)
        {
            if (string.IsNullOrEmpty(templatePath))
                throw new ArgumentException("Đường dẫn mẫu không hợp lệ", nameof(templatePath));

            // The template is opened before the current project is closed, so a bad template path
            // leaves the current project open.
            var newCtx = InbProjectFile.OpenAsNew(templatePath);
            CloseCurrentProject();
            ReinitializeEstimateContext(newCtx);
            CurrentTemplatePath = Path.GetFullPath(templatePath);
            IsUnsavedTemplate = asTemplate;
            ProjectContext.SetCurrent(newCtx);
            ProjectOpened?.Invoke(this, new ProjectOpenedEventArgs(newCtx, isNew: true));
        }

        /// <summary>
        /// Mở project từ .inb bundle. Extract → set context active → notify.
        /// </summary>
        public void OpenProject(string inbPath)
        {
            if (string.IsNullOrEmpty(inbPath))
                throw new ArgumentException("Đường dẫn không hợp lệ", nameof(inbPath));

            var newCtx = InbProjectFile.Open(inbPath);
            CloseCurrentProject();
            ReinitializeEstimateContext(newCtx);
            CurrentTemplatePath = null;
            IsUnsavedTemplate = false;
            ProjectContext.SetCurrent(newCtx);
            // Added to recent files only after the open succeeded.
            RecentFilesService.Instance.Add(inbPath);
            ProjectOpened?.Invoke(this, new ProjectOpenedEventArgs(newCtx, isNew: false));
        }

        /// <summary>
        /// Re-init EstimateContext để trỏ DB của project đã cho.
        /// Dùng khi OpenProject / NewProject và sau khi Save.
        /// </summary>
        private void ReinitializeEstimateContext(ProjectContext projectCtx)
        {
            try
            {
                // Errors are logged, not thrown, so a database that fails to initialise does not
                // undo the project switch.
                EstimateContext.Instance.Initialize(projectCtx);
                // Legacy JSON data moves into data.db once the project's own database is open.
                ProjectMigrations.Run(projectCtx);
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("ProjectFileService.ReinitializeEstimateContext", ex);
            }
        }

        /// <summary>
        /// Save IN-PLACE: repack project current tại SourceInbPath.
        /// Trả false nếu SourceInbPath null (cần SaveProjectAs trước).
        /// </summary>
        public bool SaveProject()
        {
            var ctx = ProjectContext.Current;
            if (ctx == null) return false;
            // Returns false instead of throwing, so the caller can fall back to Save As.
            if (string.IsNullOrEmpty(ctx.SourceInbPath)) return false;
            SaveCore(ctx, ctx.SourceInbPath);
            // The template flag is cleared only after SaveCore returns; on failure it keeps its
            // value.
            IsUnsavedTemplate = false;
            return true;
        }

        /// <summary>
        /// Save As: repack project current tại targetPath.
        /// User từ giờ work trên file mới; file .inb cũ giữ nguyên.
        /// </summary>
        public void SaveProjectAs(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentException("Đường dẫn không hợp lệ", nameof(targetPath));
            var ctx = ProjectContext.Current;
            if (ctx == null) throw new InvalidOperationException("Không có project active");

            // Reset trước, khôi phục nếu save thất bại — tránh mất cờ mẫu khi lỗi I/O
            bool prevTemplate = IsUnsavedTemplate;
            // Cleared before the save and restored in the catch if SaveCore throws.
            IsUnsavedTemplate = false;
            try
            {
                SaveCore(ctx, targetPath);
            }
            catch
            {
                IsUnsavedTemplate = prevTemplate;
                throw;
            }
            RecentFilesService.Instance.Add(targetPath);
        }

        /// <summary>
        /// Save a Copy: repack vào targetPath NHƯNG không đổi SourceInbPath.
        /// Dùng để back-up nhanh trong khi vẫn work trên file gốc.
        /// Sau save, nếu trước đó đang dirty thì project vẫn được đánh dấu dirty.
        /// </summary>
        public void SaveACopy(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentException("Đường dẫn không hợp lệ", nameof(targetPath));
            var ctx = ProjectContext.Current;
            if (ctx == null) throw new InvalidOperationException("Không có project active");

            // Lưu SourceInbPath cũ + dirty state, save vào target, sau đó restore để
            // user vẫn work trên file gốc và giữ dirty flag.
            string originalSource = ctx.SourceInbPath;
            bool wasDirty = ctx.IsDirty;
            try
            {
                SaveCore(ctx, targetPath);
                // Puts SourceInbPath back to the original path after saving to the copy target, so
                // later Saves still write to the original file.
                ctx.SourceInbPath = originalSource;
                // Restores the dirty state, so the original file still shows unsaved changes after
                // a copy.
                if (wasDirty) ctx.MarkDirty();
            }
            catch
            {
                ctx.SourceInbPath = originalSource;
                throw;
            }
        }

        private void SaveCore(ProjectContext ctx, string targetPath)
        {
            // ProjectSaving fires before flushing, so subscribers can push pending state into the
            // project first.
            ProjectSaving?.Invoke(this, EventArgs.Empty);

            FlushServices();

            // Đóng Db (checkpoint WAL + dispose) TRƯỚC khi đóng gói để data.db
            // không bị giữ mở trong lúc pack vào .inb. Sau Save, tạo lại Db.
            DisposeEstimateContextSafe();

            // The thumbnail is written into the working folder before packing, so it goes into the
            // bundle.
            CaptureThumbnailSafe(ctx);
            try
            {
                InbProjectFile.Save(ctx, targetPath);
            }
            finally
            {
                // Recreate Db bất kể Save thành công/thất bại. Nếu Save throw,
                // user vẫn work được bình thường với project mở.
                ReinitializeEstimateContext(ctx);
            }

            // Fires only after a successful pack; a failed save throws before reaching this line.
            ProjectSaved?.Invoke(this, new ProjectSavedEventArgs(ctx, targetPath));
        }

        /// <summary>
        /// Đóng project current (không save).
        /// - Flush manifest
        /// - EstimateContext.Dispose → data.db connection release
        /// - SetCurrent(null) → notify subscribers + xoá working folder transient
        /// </summary>
        public void CloseCurrentProject()
        {
            // Calling it with no open project does nothing.
            if (ProjectContext.Current == null) return;

            try { FlushServices(); } catch (Exception ex) { App.WriteErrorLog("ProjectFileService.CloseCurrentProject/Flush", ex); }

            // The database is released before SetCurrent, because disposing a transient context
            // deletes its folder, which fails while data.db is still open.
            DisposeEstimateContextSafe();
            ProjectContext.SetCurrent(null); // notify subscribers + dispose transient folder
        }

        /// <summary>
        /// Flush dữ liệu đang chờ ghi của project hiện tại (manifest).
        /// </summary>
        private void FlushServices()
        {
            var ctx = ProjectContext.Current;
            ctx?.SaveManifest();
        }

        private void DisposeEstimateContextSafe()
        {
            try
            {
                // The WAL is checkpointed before disposing, so data.db holds all committed changes
                // when it is packed.
                ForceCheckpoint();
                EstimateContext.Instance.Dispose();
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("ProjectFileService.DisposeEstimateContext", ex);
            }
        }

        /// <summary>
        /// Checkpoint WAL vào file DB chính trước khi đóng gói để repack thấy trạng thái nhất quán.
        /// </summary>
        private static void ForceCheckpoint()
        {
            try
            {
                var db = EstimateContext.Instance.Db;
                if (db == null) return;
                db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch (Exception)
            {
                // wal_checkpoint can fail under EXCLUSIVE — not blocking for repack
            }
        }

        /// <summary>
        /// Capture thumbnail từ viewer nếu delegate đã set, lưu PNG full-size vào ThumbnailPath.
        /// ThumbnailCapture được gọi trên UI thread.
        /// </summary>
        private void CaptureThumbnailSafe(ProjectContext ctx)
        {
            try
            {
                if (ThumbnailCapture == null) return;

                System.Windows.Media.Imaging.BitmapSource? bmp = null;
                // Marshals the capture onto the UI thread when called from another thread, because
                // WPF visuals can only be read on their dispatcher thread.
                if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
                    System.Windows.Application.Current.Dispatcher.Invoke(() => bmp = ThumbnailCapture?.Invoke());
                else
                    bmp = ThumbnailCapture();

                if (bmp == null) return;

                // FileMode.Create overwrites any previous thumbnail.
                using var fs = new FileStream(ctx.ThumbnailPath, FileMode.Create);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                encoder.Save(fs);
            }
            catch (Exception) { /* non-critical */ }
        }
    }

    // ==================== EVENT ARGS ====================
    public class ProjectOpenedEventArgs : EventArgs
    {
        public ProjectContext Context { get; }
        public bool IsNew { get; }
        public ProjectOpenedEventArgs(ProjectContext ctx, bool isNew)
        {
            Context = ctx;
            IsNew = isNew;
        }
    }

    public class ProjectSavedEventArgs : EventArgs
    {
        public ProjectContext Context { get; }
        public string TargetPath { get; }
        public ProjectSavedEventArgs(ProjectContext ctx, string targetPath)
        {
            Context = ctx;
            TargetPath = targetPath;
        }
    }
}
