using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GalvoFen.Services.Hardware;

/// <summary>
/// The machine check: reads CPU, RAM, graphics cards and screens, and on request measures CPU and
/// drawing speed (HardwareBenchmark). The last measured profile is kept in LocalAppData and reused
/// while the parts stay the same. Log writes the viewer diagnostics log beside it.
/// </summary>
public sealed class HardwareCheckService
{
    public static HardwareCheckService Instance { get; } = new();

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen");
    private static readonly string ProfilePath = Path.Combine(Dir, "hardware.json");
    private static readonly string LogPath = Path.Combine(Dir, "viewer.log");
    private static readonly object LogLock = new();

    private HardwareProfile? _current;
    private int _running;

    public event Action<HardwareProfile>? Updated;
    public event Action<string>? Progress;

    public bool IsRunning => _running != 0;

    /// <summary>The profile now: freshly read parts, with the saved scores when they were measured on the same parts.</summary>
    public HardwareProfile Current => _current ??= LoadOrRead();

    private static HardwareProfile LoadOrRead()
    {
        var now = ReadParts();
        try
        {
            if (File.Exists(ProfilePath) && JsonSerializer.Deserialize<HardwareProfile>(File.ReadAllText(ProfilePath)) is { } saved
                && saved.Benchmarked && saved.PartsKey == now.PartsKey)
            {
                saved.RamFreeGB = now.RamFreeGB;
                return saved;
            }
        }
        catch (Exception) { }
        return now;
    }

    /// <summary>Measures CPU then drawing speed, saves and publishes the profile. A second call while one runs does nothing.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            Progress?.Invoke("Đang đọc thông số máy...");
            var p = ReadParts();
            Progress?.Invoke("Đang chấm điểm CPU...");
            var (one, multi) = await Task.Run(() => HardwareBenchmark.RunCpu(ct), ct);
            p.CpuSingleScore = one; p.CpuMultiScore = multi;
            ct.ThrowIfCancellationRequested();
            Progress?.Invoke("Đang chấm điểm card đồ họa...");
            var g = await HardwareBenchmark.RunGpuAsync(ct);
            p.WebGlRenderer = g.Renderer;
            if (g.Ok) p.GpuMTrisPerSec = Math.Round(g.MTrisPerSec);
            else p.GpuBenchNote = g.Note;
            p.Benchmarked = true;
            p.CheckedAt = DateTime.Now;
            _current = p;
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(ProfilePath, JsonSerializer.Serialize(p));
            }
            catch (IOException) { }
            Progress?.Invoke("Đã kiểm tra xong.");
            Updated?.Invoke(p);
        }
        catch (OperationCanceledException) { Progress?.Invoke("Đã dừng kiểm tra."); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>Appends one time-stamped line to the viewer log (kept under 2 MB by starting over).</summary>
    public static void Log(string line)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Dir);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2_000_000) File.Delete(LogPath);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }
        catch (Exception) { }
    }

    // ---------------- reading the parts ----------------

    private static HardwareProfile ReadParts()
    {
        var p = new HardwareProfile { LogicalCores = Environment.ProcessorCount };
        if (!OperatingSystem.IsWindows()) return p;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            p.CpuName = (k?.GetValue("ProcessorNameString") as string ?? "").Trim();
            p.CpuMHz = k?.GetValue("~MHz") is int mhz ? mhz : 0;
        }
        catch (Exception) { }
        p.PhysicalCores = PhysicalCoreCount() is > 0 and var pc ? pc : p.LogicalCores;
        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref mem))
        {
            p.RamGB = Math.Round(mem.TotalPhys / 1073741824.0, 1);
            p.RamFreeGB = mem.AvailPhys / 1073741824.0;
        }
        p.Gpus = ReadGpus((long)(mem.TotalPhys / 2 / 1048576));
        p.ScreenWidth = GetSystemMetrics(0);
        p.ScreenHeight = GetSystemMetrics(1);
        p.ScreenCount = Math.Max(1, GetSystemMetrics(80));
        return p;
    }

    /// <summary>Display adapters from the driver registry; integrated cards get half the RAM as shared memory.</summary>
    private static List<GpuAdapterInfo> ReadGpus(long sharedMb)
    {
        var list = new List<GpuAdapterInfo>();
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? Enumerable.Empty<string>())
            {
                using var k = cls!.OpenSubKey(sub);
                var name = (k?.GetValue("DriverDesc") as string ?? "").Trim();
                if (name.Length == 0 || list.Any(g => g.Name == name)) continue;
                long bytes = k!.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l => l,
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                    int i => (uint)i,
                    _ => k.GetValue("HardwareInformation.MemorySize") is byte[] m && m.Length >= 4 ? BitConverter.ToUInt32(m, 0) : 0,
                };
                bool software = name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase)
                             || name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase);
                long mb = bytes / 1048576;
                bool integrated = !software && (mb < 1024
                    || (name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !name.Contains("Arc", StringComparison.OrdinalIgnoreCase))
                    || name.EndsWith("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase));
                list.Add(new GpuAdapterInfo
                {
                    Name = name, DedicatedMB = integrated ? 0 : mb, SharedMB = integrated ? sharedMb : 0,
                    IsIntegrated = integrated, IsSoftware = software,
                });
            }
        }
        catch (Exception) { }
        return list;
    }

    private static int PhysicalCoreCount()
    {
        try
        {
            uint len = 0;
            GetLogicalProcessorInformation(IntPtr.Zero, ref len);
            if (len == 0) return 0;
            var buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!GetLogicalProcessorInformation(buf, ref len)) return 0;
                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION: ULONG_PTR mask, int relationship, 16-byte union.
                int size = IntPtr.Size == 8 ? 32 : 24, cores = 0;
                for (int off = 0; off + size <= len; off += size)
                    if (Marshal.ReadInt32(buf, off + IntPtr.Size) == 0) cores++;   // RelationProcessorCore
                return cores;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception) { return 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx m);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint length);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
}
