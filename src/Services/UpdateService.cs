using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace GalvoFen.Services;

/// <summary>Tu dong cap nhat GalvoFen qua Velopack: moi phien chay tim ban moi trong nen;
/// co ban moi se tai xuong roi bao qua su kien <see cref="UpdateReady"/> (hien toast) de
/// nguoi dung tu khoi dong lại khi san sang.
///
/// Nguon cap nhat co the doi bang bien moi truong GALVOFEN_UPDATE_FEED_URL.
/// Khong phai ban cai bang trinh cai (vd chay tu Visual Studio): bo qua im lang.</summary>
public static class UpdateService
{
    /// <summary>Nguon cap nhat GalvoFen: lay tu bien moi truong GALVOFEN_UPDATE_FEED_URL neu co,
    /// khong thi dung nguon mac dinh.</summary>
    public static readonly string FeedUrl =
        (Environment.GetEnvironmentVariable("GALVOFEN_UPDATE_FEED_URL") ?? "")
        .Trim().TrimEnd('/') is { Length: > 0 } env ? env
        : "https://updates.example/app/win";

    public static event Action<UpdateManager, UpdateInfo>? UpdateReady;

    private static bool _checkedThisSession;

    public static async Task CheckForUpdatesInBackgroundAsync()
    {
        // The background check runs at most once per session. The flag is set before the first
        // await, so a second call made during the check also returns early.
        if (_checkedThisSession) return;
        _checkedThisSession = true;
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            // Builds not installed through Velopack cannot update, so they stop here without
            // error.
            if (!mgr.IsInstalled) return; // chay tu VS/khong qua installer - bo qua

            var newVersion = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (newVersion is null) return;

            // An empty progress callback is passed because nothing shows background progress.
            await mgr.DownloadUpdatesAsync(newVersion, progress => { }).ConfigureAwait(false);

            var app = Application.Current;
            // Handlers run on the UI thread because they show UI. Without an Application, for
            // example during shutdown, nothing is raised.
            app?.Dispatcher.Invoke(() => UpdateReady?.Invoke(mgr, newVersion));
        }
        catch
        {
            // Khong co mang hoac loi may chu - bo qua, lan sau thu tiep.
        }
    }

    public static void RestartToApplyUpdate(UpdateManager mgr, UpdateInfo info)
    {
        // Failures are swallowed, so the app simply keeps running the current version.
        try { mgr.ApplyUpdatesAndRestart(info.TargetFullRelease); } catch { }
    }

    /// <summary>Cho "Kiem tra cap nhat" thu cong: tra ve thong diep cho nguoi dung.</summary>
    public static async Task<string> CheckForUpdatesManuallyAsync()
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            if (!mgr.IsInstalled)
                return "Bản đang chạy không phải bản cài qua trình cài GalvoFen (có thể đang chạy từ Visual Studio) - không thể kiểm tra cập nhật.";

            var newVersion = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (newVersion is null)
                return $"Bạn đang dùng bản mới nhất (v{mgr.CurrentVersion}).";

            await mgr.DownloadUpdatesAsync(newVersion).ConfigureAwait(false);
            // The same event as the background path is raised here, so a manual check also shows
            // the restart toast.
            Application.Current?.Dispatcher.Invoke(() => UpdateReady?.Invoke(mgr, newVersion));
            return $"Đã tải xong bản {newVersion.TargetFullRelease.Version} - "
                 + $"khởi động lại GalvoFen để dùng bản mới (hoặc dùng toast vừa hiện góc màn hình).";
        }
        catch (Exception ex)
        {
            // Every failure is turned into a message for the user instead of being thrown.
            return "Không thể kiểm tra cập nhật: " + ex.Message;
        }
    }
}
