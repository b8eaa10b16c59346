using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Services.Hardware;

/// <summary>Machine class the viewer capacity is chosen by; the value is the column index (0..2).</summary>
public enum HardwareTier { Weak, Medium, Strong }

public sealed class GpuAdapterInfo
{
    public string Name { get; set; } = "";
    public long DedicatedMB { get; set; }
    public long SharedMB { get; set; }
    public bool IsIntegrated { get; set; }
    public bool IsSoftware { get; set; }
}

/// <summary>
/// What the machine check read and measured, with the points it gives (CPU 35, RAM 15, GPU 35,
/// graphics memory 15; 100 in all) and the tier those points reach.
/// </summary>
public sealed class HardwareProfile
{
    public string CpuName { get; set; } = "";
    public int PhysicalCores { get; set; }
    public int LogicalCores { get; set; }
    public int CpuMHz { get; set; }
    public double? CpuSingleScore { get; set; }
    public double? CpuMultiScore { get; set; }
    public double RamGB { get; set; }
    public double RamFreeGB { get; set; }
    public List<GpuAdapterInfo> Gpus { get; set; } = new();
    public double? GpuMTrisPerSec { get; set; }
    public string? GpuBenchNote { get; set; }
    public string? WebGlRenderer { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int ScreenCount { get; set; }
    public bool Benchmarked { get; set; }
    public DateTime CheckedAt { get; set; }

    /// <summary>The card the viewer should run on: a discrete card with the most memory, else the first real one.</summary>
    public GpuAdapterInfo? BestGpu => Gpus.Where(g => !g.IsSoftware)
        .OrderBy(g => g.IsIntegrated).ThenByDescending(g => g.DedicatedMB).FirstOrDefault();

    /// <summary>Both an integrated and a discrete card: the viewer must be told to use the discrete one.</summary>
    public bool IsHybrid => Gpus.Any(g => g.IsIntegrated && !g.IsSoftware) && Gpus.Any(g => !g.IsIntegrated && !g.IsSoftware);

    /// <summary>Measured multi-thread score (2000 = full marks); unmeasured, an estimate from the thread count.</summary>
    public int CpuPoints => (int)Math.Round(CpuMultiScore is { } m
        ? Math.Clamp(m / 2000.0, 0, 1) * 35
        : Math.Clamp(LogicalCores / 16.0, 0, 1) * 28);
    public int RamPoints => (int)Math.Round(Math.Clamp(RamGB / 32.0, 0, 1) * 15);
    /// <summary>Measured triangles per second (2000 M = full marks); unmeasured, a guess from the card kind.</summary>
    public int GpuPoints => GpuMTrisPerSec is { } t
        ? (int)Math.Round(Math.Clamp(t / 2000.0, 0, 1) * 35)
        : BestGpu is not { } g ? 0 : g.IsIntegrated ? 8 : 20;
    public int VramPoints => BestGpu is not { } g ? 0
        : g.IsIntegrated ? (int)Math.Round(Math.Clamp(g.SharedMB / 16384.0, 0, 1) * 5)
        : (int)Math.Round(Math.Clamp(g.DedicatedMB / 8192.0, 0, 1) * 15);
    public int TotalPoints => Math.Clamp(CpuPoints + RamPoints + GpuPoints + VramPoints, 0, 100);

    public HardwareTier Tier
    {
        get
        {
            var c = ViewerCapacity.Config;
            return TotalPoints >= c.StrongFrom ? HardwareTier.Strong
                 : TotalPoints >= c.MediumFrom ? HardwareTier.Medium : HardwareTier.Weak;
        }
    }

    /// <summary>Why the tier is lower than the points alone suggest, or what limits the machine most.</summary>
    public string? TierNote =>
        BestGpu == null ? "Không đọc được card đồ họa: trình xem 3D có thể chạy bằng phần mềm, rất chậm."
        : RamGB > 0 && RamGB < 8 ? "RAM dưới 8 GB: nên mở ít khung xem cùng lúc."
        : BestGpu.IsIntegrated ? "Card đồ họa tích hợp dùng chung RAM: mô hình lớn nên mở ít khung."
        : null;

    public static string TierName(HardwareTier t) => t switch
    {
        HardwareTier.Strong => "Mạnh",
        HardwareTier.Medium => "Trung bình",
        _ => "Yếu",
    };

    /// <summary>Identity of the parts that were measured; a different one means the scores no longer apply.</summary>
    internal string PartsKey => string.Join("|", CpuName, LogicalCores, Math.Round(RamGB), string.Join(",", Gpus.Select(g => g.Name)));
}
