/*
 * Checks the hardware scoring that sets a machine's tier, and the limits on live viewer frames by
 * model size and tier. The class joins the UserProfileEnv collection so it never runs alongside
 * the tests that move the profile folders.
 */
using GalvoFen.Services.Hardware;
using Xunit;

namespace GalvoFen.Tests.Shell;

/// <summary>How many live viewer frames a machine gets (the rule LiveViewService opens frames by), with the default settings.</summary>
[Collection("UserProfileEnv")]
public class ViewerCapacityTests
{
    private static HardwareProfile Machine(double multi, double ramGb, double mtris, long vramMb) => new()
    {
        CpuMultiScore = multi, RamGB = ramGb, GpuMTrisPerSec = mtris,
        Gpus = { new GpuAdapterInfo { Name = "Card", DedicatedMB = vramMb } },
    };

    [Fact]
    public void Points_give_the_tier_at_the_cut_points()
    {
        // The two machines differ only in GPU throughput, which moves the total by one point
        // across the 70-point line between Medium and Strong.
        var at70 = Machine(2000, 16, 1058, 4096);
        var at69 = Machine(2000, 16, 1000, 4096);
        Assert.Equal((70, HardwareTier.Strong), (at70.TotalPoints, at70.Tier));
        Assert.Equal((69, HardwareTier.Medium), (at69.TotalPoints, at69.Tier));
        Assert.Equal(HardwareTier.Weak, Machine(300, 8, 200, 1024).Tier);
    }

    [Fact]
    public void A_live_frame_fits_only_below_the_limit_of_the_model_size_and_tier()
    {
        // Element counts below 20000 are small, 20000 starts medium, and 150000 is already large.
        Assert.Equal(ModelSizeClass.Small, ViewerCapacity.SizeOf(19999));
        Assert.Equal(ModelSizeClass.Medium, ViewerCapacity.SizeOf(20000));
        Assert.Equal(ModelSizeClass.Large, ViewerCapacity.SizeOf(150000));

        // The arguments are the element count, the live frames already open and the tier. A small
        // model on a strong machine takes five live frames, so a fifth fits and a sixth does not.
        Assert.True(ViewerCapacity.CanAddLive(5000, 4, HardwareTier.Strong).Ok);    // 6 frames: main + 5
        Assert.False(ViewerCapacity.CanAddLive(5000, 5, HardwareTier.Strong).Ok);
        Assert.False(ViewerCapacity.CanAddLive(50000, 0, HardwareTier.Weak).Ok);    // medium model, weak machine: one frame
        // A large model is refused even on a strong machine, and the reason names its size.
        var (ok, why) = ViewerCapacity.CanAddLive(200000, 0, HardwareTier.Strong);
        Assert.False(ok);
        Assert.Contains("lớn", why);
    }
}
