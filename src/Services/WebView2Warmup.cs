using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Threading.Tasks;
using GalvoFen.Services.Hardware;

namespace GalvoFen.Services;

/// <summary>
/// Chu dong khoi tao moi truong WebView2 (<see cref="CoreWebView2Environment"/>) ngay khi
/// ung dung bat dau, doc lap voi viec control WebView2 co xuat hien trong visual tree hay khong.
///
/// Moi truong gan voi user data folder: cung mot folder thi dung chung browser process.
/// Toan bo WebView2 cua GalvoFen dung chung <see cref="UserDataFolder"/> nay, nen khi nguoi
/// dung mo trinh xem thi moi truong da san sang, khong phai cho khoi tao luc bam.
/// </summary>
public static class WebView2Warmup
{
    private static Task<CoreWebView2Environment>? _envTask;

    /// <summary>Thu muc user data dung chung toan bo ung dung.</summary>
    public static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalvoFen", "WebView2");

    /// <summary>
    /// Bat dau tao moi truong ngay (khong cho ket qua; neu loi thi
    /// <see cref="GetEnvironmentAsync"/> se tao lai khi can).
    /// Chi co tac dung o lan goi dau tien.
    /// </summary>
    public static void Start()
    {
        if (_envTask is not null) return;
        try
        {
            Directory.CreateDirectory(UserDataFolder);
            // The task is stored before it finishes, so later calls share the single creation
            // instead of starting another browser process.
            _envTask = CreateEnvAsync();
            // This continuation runs only when creation faults. It observes the exception so an
            // unawaited failure is not reported as unobserved.
            _ = _envTask.ContinueWith(static ft =>
            {
                // Doc exception de tranh "unobserved exception" khi khong ai cho ket qua.
                _ = ft.Exception;
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
            // If the folder cannot be created, the task stays null, and GetEnvironmentAsync will
            // retry on demand.
            _envTask = null;
        }
    }

    /// <summary>
    /// Tra ve moi truong da tao truoc, hoac tu tao neu chua goi <see cref="Start"/>
    /// hay lan tao truoc bi loi.
    /// </summary>
    public static async Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        var task = _envTask;
        if (task is not null)
        {
            // A task that has already completed is awaited directly. A faulted task falls through
            // to exactly one fresh attempt.
            try { return await task; }
            catch
            {
                // Khoi tao dau tien loi - thu lai 1 lan; neu van loi thi exception noi len nguoi goi.
            }
        }

        Directory.CreateDirectory(UserDataFolder);
        var env = await CreateEnvAsync();
        // The success is cached as a completed task, so later callers get the same environment.
        _envTask = Task.FromResult(env);
        return env;
    }

    /// <summary>
    /// Tham so them cho browser: tren may hybrid (GPU tich hop + GPU roi) va cau hinh uu tien
    /// GPU roi thi ep WebView2 dung GPU hieu nang cao. Khong can hoac co loi thi tra null.
    /// </summary>
    public static string? ExtraBrowserArguments()
    {
        try
        {
            // This returns null unless the configuration prefers the discrete GPU and the machine
            // is hybrid. A hardware probe failure also yields null.
            if (!ViewerCapacity.Config.PreferDiscreteGpu) return null;
            return HardwareCheckService.Instance.Current.IsHybrid ? "--force_high_performance_gpu" : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Tham so browser thuc su dung khi tao moi truong (null neu khong co).</summary>
    public static string? ArgumentsInUse { get; private set; }

    private static async Task<CoreWebView2Environment> CreateEnvAsync()
    {
        // Co tham so them thi tao voi tham so do; neu bi loi thi tao lai voi cau hinh mac dinh.
        var extra = ExtraBrowserArguments();
        if (!string.IsNullOrEmpty(extra))
        {
            try
            {
                var opts = new CoreWebView2EnvironmentOptions(null, null, null)
                {
                    AdditionalBrowserArguments = extra,
                };
                // This uses the same shared folder as the default path. Only the browser arguments
                // differ.
                var env = await CoreWebView2Environment.CreateAsync(null, UserDataFolder, opts);
                ArgumentsInUse = extra;
                return env;
            }
            catch
            {
                // Tham so bi tu choi - tao lai khong tham so.
            }
        }

        // This is reset so ArgumentsInUse reports null whenever the fallback environment is the
        // one created.
        ArgumentsInUse = null;
        return await CoreWebView2Environment.CreateAsync(null, UserDataFolder, null);
    }
}
