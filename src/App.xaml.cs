using System.IO;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using GalvoFen.Helps;
using GalvoFen.License;
using GalvoFen.Services;
using GalvoFen.Services.Hardware;
using GalvoFen.Services.Seeds;

namespace GalvoFen
{
    /// <summary>
    /// Điểm khởi động: cổng bản quyền → master DB dùng chung → dọn dẹp / cập nhật nền →
    /// splash → MainWindow.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>master.db dùng chung cho mọi project (định mức, giá, quy định).</summary>
        public static MasterDbContext? SharedMasterDb { get; private set; }

        /// <summary>Documents\GalvoFen\master.db — cùng đường dẫn EstimateContext dùng.</summary>
        public static string MasterDbPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvoFen", "master.db");

        /// <summary>true khi master.db chưa có lúc khởi động (lần chạy đầu, seed lâu hơn).</summary>
        public static bool IsFirstRun { get; private set; }

        static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen");
        static readonly object LogLock = new();

        /// <summary>Ghi lỗi vào %LocalAppData%\GalvoFen\error.log; không bao giờ ném.</summary>
        public static void WriteErrorLog(string where, Exception ex)
        {
            try
            {
                lock (LogLock)
                {
                    Directory.CreateDirectory(LogDir);
                    File.AppendAllText(Path.Combine(LogDir, "error.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where}: {ex}{Environment.NewLine}");
                }
            }
            catch { /* logging must never throw */ }
        }

        /// <summary>
        /// Xoá master.db rồi tạo lại schema rỗng. Trả về tên các bảng đã bị xoá; người gọi seed lại.
        /// </summary>
        public static List<string> ResetMasterDb()
        {
            var wiped = new List<string>();
            if (SharedMasterDb != null)
            {
                var conn = SharedMasterDb.Database.GetDbConnection();
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) wiped.Add(r.GetString(0));
                }
                // Closed, not disposed: the services built on it (an open estimate tab's) reopen the
                // new file on their next query.
                conn.Close();
                SharedMasterDb = null;
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }
            foreach (var f in new[] { MasterDbPath, MasterDbPath + "-wal", MasterDbPath + "-shm" })
                if (File.Exists(f)) File.Delete(f);
            SharedMasterDb = MasterDbContext.OpenOrCreate(MasterDbPath);
            return wiped;
        }

        // Velopack's install/update hooks run first, before any window (UpdateService checks and applies updates).
        public App() => Velopack.VelopackApp.Build().Run();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (_, args) => WriteErrorLog("Dispatcher", args.Exception);
            // Only the main window ends the app; the licence and start dialogs come before it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 1) Licence gate: without a ready licence the program does not continue.
            if (LicenseService.Current.NeedsActivation && new ActivationDialog().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            // 2) master.db dùng chung, seed quy định từ Resources/Seeds khi còn rỗng.
            try
            {
                IsFirstRun = !File.Exists(MasterDbPath);
                SharedMasterDb = MasterDbContext.OpenOrCreate(MasterDbPath);
                if (IsFirstRun)
                    new RegulationSeedImporter(SharedMasterDb).ImportAllFromDirectory();
            }
            catch (Exception ex)
            {
                WriteErrorLog("App.MasterDb", ex);
                BTMessage.ShowError("Không mở được cơ sở dữ liệu dùng chung:\n" + MasterDbPath, ex);
                Shutdown();
                return;
            }

            // Splash after the gate and the master DB (their messages must not sit under it): it stays on top.
            BootSplashService.Show();

            // 3) Start-up work that nothing else starts.
            WebView2Warmup.Start();
            InbSystemContent.SyncInBackground();
            _ = UpdateService.CheckForUpdatesInBackgroundAsync();
            try { ProjectContext.CleanupStaleWorkingFolders(); }
            catch (Exception ex) { WriteErrorLog("App.CleanupStaleWorkingFolders", ex); }
            ProjectContext.CurrentChanged += (_, args) =>
            {
                try { LegacyFolderMigrator.MigrateIfNeeded(args.NewContext); }
                catch (Exception ex) { WriteErrorLog("App.LegacyFolderMigrator", ex); }
            };

            // 4) A .inb given on the command line opens before MainWindow loads.
            string? inb = e.Args.FirstOrDefault(a =>
                a.EndsWith(".inb", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            if (inb != null)
            {
                try { ProjectFileService.Instance.OpenProject(inb); }
                catch (Exception ex)
                {
                    WriteErrorLog("App.OpenCommandLineProject", ex);
                    BTMessage.ShowError("Không mở được dự án:\n" + inb, ex);
                }
            }

            // 5) The main window takes over from the splash when it has loaded.
            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
            // A model file given on the command line (file association) is appended once the start screen closes.
            foreach (var model in e.Args.Where(a => File.Exists(a) &&
                         (a.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".frag", StringComparison.OrdinalIgnoreCase))))
                main.QueueAppendModelFile(model);

            // 6) Machine check in the background; its toast appears when done.
            if (!HardwareCheckService.Instance.Current.Benchmarked)
                _ = RunHardwareCheckAsync();
        }

        /// <summary>Closes the open project, so a temporary working folder is deleted at exit.</summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { ProjectFileService.Instance.CloseCurrentProject(); }
            catch (Exception ex) { WriteErrorLog("App.OnExit", ex); }
            base.OnExit(e);
        }

        static async Task RunHardwareCheckAsync()
        {
            try
            {
                await HardwareCheckService.Instance.RunAsync(CancellationToken.None);
                HardwareToast.ShowFor(HardwareCheckService.Instance.Current);
            }
            catch (Exception ex) { WriteErrorLog("App.HardwareCheck", ex); }
        }
    }
}
