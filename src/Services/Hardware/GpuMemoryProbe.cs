using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Services.Hardware;

/// <summary>
/// Do VRAM thuc te dang dung qua bo dem hieu nang GPU cua Windows:
/// <list type="bullet">
/// <item>"\GPU Adapter Memory(*)\Dedicated Usage" - VRAM ca card (moi adapter);</item>
/// <item>"\GPU Process Memory(*)\Dedicated Usage" - VRAM theo tung tien trinh, dung de
///   tinh phan cua tien trinh GPU cua WebView2 (trinh xem).</item>
/// </list>
/// Ket qua dung de quyet dinh co nen mo them khung xem 3D hay khong.
/// </summary>
public static class GpuMemoryProbe
{
    /// <summary>
    /// Phep do mot thoi diem.
    /// </summary>
    /// <param name="AdapterUsedMB">VRAM toan card dang dung (MB).</param>
    /// <param name="ViewerUsedMB">Phan VRAM cua trinh xem (MB).</param>
    /// <param name="CardMB">Dung luong VRAM cua card (MB).</param>
    /// <param name="Views">So khung xem dang mo.</param>
    public sealed record Usage(double AdapterUsedMB, double ViewerUsedMB, double CardMB, int Views);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(nint query, string fullCounterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    private const uint PDH_FMT_LARGE = 0x400;
    private const uint PDH_FMT_NOCAP100 = 0x8000;
    private const uint PDH_MORE_DATA = 0x800007D2;

    /// <summary>
    /// Doc mot bo dem dang mang (ten instance -> gia tri byte); cac instance trung ten duoc cong don.
    /// Moi phan tu PDH_FMT_COUNTERVALUE_ITEM_W: con tro ten, roi DWORD trang thai, roi gia tri int64.
    /// </summary>
    private static Dictionary<string, long>? ReadArray(string path)
    {
        nint query = nint.Zero;
        try
        {
            if (PdhOpenQuery(null, 0, out query) != 0) return null;
            if (PdhAddEnglishCounter(query, path, 0, out nint counter) != 0) return null;
            // Dedicated Usage is a plain byte count. One collection is enough here, unlike rate
            // counters, which need two samples.
            if (PdhCollectQueryData(query) != 0) return null;

            uint size = 0;
            uint n;
            uint rc = PdhGetFormattedCounterArray(counter, PDH_FMT_LARGE | PDH_FMT_NOCAP100, ref size, out n, 0);
            // The first call only asks for the buffer size. PDH_MORE_DATA with a nonzero size
            // means items exist. A result of 0 means no instances, which gives an empty map. Any
            // other code means the read failed, which gives null.
            if (rc != PDH_MORE_DATA || size == 0) return rc == 0 ? new Dictionary<string, long>() : null;

            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(counter, PDH_FMT_LARGE | PDH_FMT_NOCAP100, ref size, out n, buf) != 0) return null;

                // Each item is a name pointer, a 4-byte status, 4 bytes of padding and an 8-byte
                // value. With 8-byte pointers that is 8 + 4 + 4 + 8 = 24 bytes, and the value sits
                // at offset 16.
                int stride = IntPtr.Size + 16; // pointer name + DWORD status + pad + int64
                var dict = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < (int)n; i++)
                {
                    int o = i * stride;
                    string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, o)) ?? "";
                    int status = Marshal.ReadInt32(buf, o + IntPtr.Size);
                    long val = Marshal.ReadInt64(buf, o + IntPtr.Size + 8);
                    // Items with any other status are dropped. This keeps stale or invalid
                    // readings out of the sums.
                    if (status == 0 || status == 1) // PDH_CSTATUS_VALID_DATA/NEW_DATA
                        dict[name] = dict.TryGetValue(name, out var prev) ? prev + val : val;
                }
                return dict;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return null; }
        finally { if (query != 0) { try { PdhCloseQuery(query); } catch { } } }
    }

    /// <summary>
    /// Process ID cua tien trinh GPU cua WebView2; 0 neu chua co moi truong hoac co loi.
    /// </summary>
    public static int GpuProcessId(CoreWebView2? core)
    {
        try
        {
            var env = core?.Environment;
            if (env is null) return 0;
            // Only the Gpu-kind process counts. Renderer and browser processes are ignored.
            foreach (var p in env.GetProcessInfos())
                if (p.Kind == CoreWebView2ProcessKind.Gpu) return p.ProcessId;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Do muc dung hien tai. <paramref name="gpuPid"/> = <see cref="GpuProcessId"/> (0 =
    /// chi do VRAM toan card). Tra null neu khong co card roi du lon hoac khong do duoc.
    /// </summary>
    public static Usage? Read(int gpuPid, int views)
    {
        try
        {
            var gpu = HardwareCheckService.Instance.Current.BestGpu;
            // Chi do tren card roi co it nhat 1 GB VRAM.
            if (gpu is null || gpu.IsIntegrated || gpu.DedicatedMB < 1024) return null;

            var adapters = ReadArray(@"\GPU Adapter Memory(*)\Dedicated Usage");
            if (adapters is null || adapters.Count == 0) return null;
            // The largest adapter value is used. For example, 3221225472 bytes / 1048576 = 3072
            // MB.
            double adapterMB = adapters.Values.Max() / 1048576.0; // adapter dung nhieu VRAM nhat

            double viewerMB = 0;
            if (gpuPid > 0)
            {
                var procs = ReadArray(@"\GPU Process Memory(*)\Dedicated Usage");
                if (procs is not null)
                {
                    // Process instance names begin with "pid_<n>_". The invariant culture keeps
                    // the digits plain. The trailing underscore stops pid 12 from matching
                    // pid_123.
                    string head = "pid_" + gpuPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_";
                    viewerMB = procs.Where(kv => kv.Key.StartsWith(head, StringComparison.OrdinalIgnoreCase))
                                    .Sum(kv => (double)kv.Value) / 1048576.0;
                }
            }

            // Views is raised to at least 1, so the per-view average in CanAddView never divides
            // by zero.
            return new Usage(adapterMB, viewerMB, gpu.DedicatedMB, Math.Max(1, views));
        }
        catch { return null; }
    }

    /// <summary>
    /// Danh gia co the mo them mot khung xem hay khong.
    /// <c>ok</c> = co the mo them; <c>reason</c> = ly do tu choi cho nguoi dung;
    /// <c>detail</c> = mo ta so lieu do duoc.
    /// </summary>
    public static (bool ok, string? reason, string? detail) CanAddView(Usage? u)
    {
        // When nothing could be measured, opening the view is allowed rather than blocked.
        if (u is null) return (true, null, null);
        var cfg = ViewerCapacity.Config;

        // Moi khung uoc tinh it nhat bang muc toi thieu cau hinh, hoac trung binh thuc te neu lon hon.
        double perView = Math.Max(cfg.VramMbMinPerView, u.ViewerUsedMB / u.Views);
        // For example, an 8192 MB card at 80% gives a budget of 6553.6 MB.
        double budget = u.CardMB * cfg.VramUsePct / 100.0;

        string detail = $"bộ nhớ card {N(u.AdapterUsedMB / 1024)}/{N(u.CardMB / 1024)} GB, "
                      + $"trình xem {N(u.ViewerUsedMB / 1024)} GB cho {u.Views} khung, mỗi khung khoảng {Math.Round(perView)} MB";

        // A new view is refused when current usage plus one more view's estimate would exceed the
        // budget.
        if (u.AdapterUsedMB + perView > budget)
            return (false,
                $"Bộ nhớ card đồ họa đã dùng {N(u.AdapterUsedMB / 1024)} trên {N(u.CardMB / 1024)} GB, "
              + $"mở thêm khung riêng dễ làm card quá tải.",
                detail);

        return (true, null, detail);
    }

    /// <summary>
    /// Ban bat dong bo: do bang <see cref="Read"/> tren thread nen roi danh gia bang
    /// <see cref="CanAddView"/>. Tat kiem tra VRAM trong cau hinh thi luon cho phep.
    /// </summary>
    public static async Task<(bool ok, string? reason, string? detail)> CanAddViewAsync(CoreWebView2? core, int views)
    {
        if (!ViewerCapacity.Config.VramCheck) return (true, null, null);
        int pid = GpuProcessId(core);
        // The PDH reads block, so they run off the calling thread. The process id is read before
        // that, on the caller's thread.
        return CanAddView(await Task.Run(() => Read(pid, views)));
    }

    private static string N(double v) => v.ToString("0.0", ViewerCapacity.Vn);
}
