using System;
using System.IO;
using System.Reflection;

namespace GalvoFen.Services
{
    /// <summary>
    /// Tự động migrate file con sót lại trong project mới khi:
    ///   - Đã chọn project (Workspace.Current đã set) → ProjectContext đã resolve path trỏ về
    ///     project folder.
    ///   - Nhưng project chưa có file (file vẫn nằm ở root cũ từ phiên bản trước, trước khi
    ///     refactor chuyển sang project folder).
    /// 
    /// Strategy: COPY (không move) — giữ lại root cũ làm backup. User có thể xóa thủ công
    /// sau khi verify project mới ổn.
    /// 
    /// Marker file <c>.legacy-migrated</c> trong working folder ngăn migrate lặp lại.
    /// </summary>
    public static class LegacyFolderMigrator
    {
        private const string MarkerFileName = ".legacy-migrated";

        /// <summary>
        /// Gọi 1 lần khi project được switch sang (Workspace.Current vừa set xong).
        /// No-op nếu marker file đã có hoặc nguồn cũ không tồn tại.
        /// </summary>
        public static void MigrateIfNeeded(ProjectContext ctx)
        {
            if (ctx == null) return;
            var marker = Path.Combine(ctx.WorkingFolder, MarkerFileName);
            if (File.Exists(marker)) return;

            // The old data lived beside the executable, so the assembly folder is the legacy
            // source.
            var legacyRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                             ?? Environment.CurrentDirectory;

            // Source root cũ — nếu working folder CHÍNH LÀ root cũ (project portable hoặc legacy
            // mode), bỏ qua migrate.
            if (string.Equals(ctx.WorkingFolder, legacyRoot, StringComparison.OrdinalIgnoreCase))
            {
                // The marker is written here too, so the check is not repeated on every project
                // switch.
                MarkMigrated(marker, "noop: working folder same as app root");
                return;
            }

            int totalCopied = 0;

            // BIM 3D — Temp\Schedule
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "Schedule"),
                                              ctx.Bim3dFolder);
            // schedules.json + psets.json (root cũ)
            totalCopied += CopyFile(Path.Combine(legacyRoot, "schedules.json"),
                                     ctx.SchedulesJsonPath);
            // CopyFile and CopyFolderContent swallow their own errors, so one failing source does
            // not stop the rest.
            totalCopied += CopyFile(Path.Combine(legacyRoot, "psets.json"),
                                     ctx.PsetsJsonPath);

            // BIM 4D TimeLiner — Temp\TimeLiner
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "TimeLiner"),
                                              ctx.Bim4dFolder);

            // Strim — Temp\Strim
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "Strim"),
                                              ctx.StrimFolder);

            // W3DViewer — Temp\Wexbim
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "Wexbim"),
                                              ctx.WexbimFolder);

            // ViewSheet — Temp\Sheet
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "Sheet"),
                                              ctx.SheetFolder);
            // View — Temp\View
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "View"),
                                              ctx.ViewFolder);

            // Parameter — Temp\Parameter
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Temp", "Parameter"),
                                              ctx.ParameterFolder);

            // Settings — Setting\Schedule, Setting\Color
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Setting", "Schedule"),
                                              ctx.ScheduleSettingFolder);
            totalCopied += CopyFolderContent(Path.Combine(legacyRoot, "Setting", "Color"),
                                              ctx.ColorSettingFolder);

            // The marker is written even if some copies failed, so failed files are not retried
            // automatically.
            MarkMigrated(marker, $"copied {totalCopied} files");
        }

        /// <summary>
        /// Copy mọi file trong <paramref name="srcFolder"/> sang <paramref name="dstFolder"/>.
        /// Skip nếu file đích đã tồn tại (không ghi đè — bảo vệ user data trong project mới).
        /// Giữ nguyên cây thư mục con nếu có.
        /// </summary>
        private static int CopyFolderContent(string srcFolder, string dstFolder)
        {
            if (!Directory.Exists(srcFolder)) return 0;
            int copied = 0;
            try
            {
                Directory.CreateDirectory(dstFolder);
                foreach (var srcFile in Directory.GetFiles(srcFolder))
                {
                    string name = Path.GetFileName(srcFile);
                    string dstFile = Path.Combine(dstFolder, name);
                    // Checked before copying so an existing file is skipped silently instead of
                    // throwing.
                    if (File.Exists(dstFile)) continue;   // không ghi đè
                    try
                    {
                        File.Copy(srcFile, dstFile, overwrite: false);
                        copied++;
                    }
                    catch (Exception)
                    {
                        // Lỗi I/O trên 1 file — bỏ qua file đó, tiếp tục các file còn lại.
                    }
                }
                foreach (var srcSub in Directory.GetDirectories(srcFolder))
                {
                    string name = Path.GetFileName(srcSub);
                    string dstSub = Path.Combine(dstFolder, name);
                    copied += CopyFolderContent(srcSub, dstSub);
                }
            }
            catch (Exception)
            {
                // Lỗi I/O — silently skip; vẫn giữ data cũ trong root.
            }
            return copied;
        }

        /// <summary>Copy 1 file nếu tồn tại nguồn và đích chưa có.</summary>
        private static int CopyFile(string srcPath, string dstPath)
        {
            try
            {
                if (!File.Exists(srcPath)) return 0;
                if (File.Exists(dstPath)) return 0;
                Directory.CreateDirectory(Path.GetDirectoryName(dstPath));
                File.Copy(srcPath, dstPath, overwrite: false);
                return 1;
            }
            catch (Exception) { return 0; }
        }

        private static void MarkMigrated(string markerPath, string note)
        {
            try
            {
                // The marker holds only a timestamp and note for people to read; only its
                // existence is checked.
                File.WriteAllText(markerPath, $"Migrated at {DateTime.Now:O}\nNote: {note}\n");
            }
            catch { /* silently fail */ }
        }
    }
}
