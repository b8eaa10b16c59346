/*
 * Supplies the folder paths the application reads and writes. Each property asks the current
 * ProjectContext for a project-specific folder. When there is no current project, or that folder
 * is null, it falls back to a fixed subfolder beside the executable. Properties are recomputed on
 * every access, so switching projects changes the results immediately. EnsureFolder creates a
 * folder on demand.
 */
using System;
using System.IO;
using System.Reflection;

namespace GalvoFen
{
    public static class FilePath
    {
        /// <summary>
        /// Uses the directory of the executing assembly, and the current directory when that
        /// directory name is null.
        /// </summary>
        private static string DefaultRoot =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;

        // Per-project folders come from ProjectContext. Fallback = beside exe.
        private static string ProjectRoot =>
            GalvoFen.Services.ProjectContext.Current?.WorkingFolder ?? DefaultRoot;

        public static string Strim => GalvoFen.Services.ProjectContext.Current?.StrimFolder ?? Path.Combine(DefaultRoot, @"Temp\Strim\");
        public static string Wexbim => GalvoFen.Services.ProjectContext.Current?.WexbimFolder ?? Path.Combine(DefaultRoot, @"Temp\Wexbim\");
        public static string Schedule => GalvoFen.Services.ProjectContext.Current?.Bim3dFolder ?? Path.Combine(DefaultRoot, @"Temp\Schedule\");
        public static string TimeLiner => GalvoFen.Services.ProjectContext.Current?.Bim4dFolder ?? Path.Combine(DefaultRoot, @"Temp\TimeLiner\");
        public static string Sheet => GalvoFen.Services.ProjectContext.Current?.SheetFolder ?? Path.Combine(DefaultRoot, @"Temp\Sheet\");
        public static string View => GalvoFen.Services.ProjectContext.Current?.ViewFolder ?? Path.Combine(DefaultRoot, @"Temp\View");
        public static string Parameter => GalvoFen.Services.ProjectContext.Current?.ParameterFolder ?? Path.Combine(DefaultRoot, @"Temp\Parameter");
        public static string ScheduleSetting => GalvoFen.Services.ProjectContext.Current?.ScheduleSettingFolder ?? Path.Combine(DefaultRoot, @"Setting\Schedule\");
        public static string ColorSetting => GalvoFen.Services.ProjectContext.Current?.ColorSettingFolder ?? Path.Combine(DefaultRoot, @"Setting\Color\");

        /// <summary>
        /// A null or empty path is ignored and creation errors are swallowed, so callers cannot
        /// assume the folder exists afterwards.
        /// </summary>
        public static void EnsureFolder(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
