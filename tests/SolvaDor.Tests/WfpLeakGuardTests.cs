using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Wfp;
using SolvaDor.Core.Windows;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>Runs against the fwpuclnt.dll stand-in (stubs/wfp, found through LD_LIBRARY_PATH).</summary>
public class WfpLeakGuardTests
{
    [Fact]
    public void ALockReplacesStaleFiltersAndOffRemovesEverything()
    {
        var guard = new WfpLeakGuard();
        using var engine = WfpEngine.Open();
        // A filter left in the sublayer by an earlier run.
        Guid stale = Guid.Empty;
        engine.InTransaction(() =>
        {
            engine.AddSublayer(WfpGuids.PilotSublayer, "solvaDor earlier run", 0x100, persistent: false);
            stale = engine.AddFilter(new WfpFilterSpec("earlier", WfpGuids.LayerAleAuthConnectV4, WfpGuids.PilotSublayer, 0, 0x1001, []));
        });

        guard.Apply(new LeakGuardPlan([Environment.ProcessPath!], [42]));
        var installed = Ours(engine);
        // Per layer: permit loopback, permit the app on the tunnel, block the app.
        Assert.Equal(4 * 3, installed.Count);
        Assert.DoesNotContain(stale, installed);

        // No tunnel: the app is blocked everywhere but loopback.
        guard.Apply(new LeakGuardPlan([Environment.ProcessPath!], []));
        Assert.Equal(4 * 2, Ours(engine).Count);

        guard.Apply(LeakGuardPlan.Off);
        Assert.Empty(Ours(engine));
        Assert.False(engine.SublayerExists(WfpGuids.PilotSublayer));
    }

    [Fact]
    public void APlanThatCannotBeAppliedLeavesTheLockInPlace()
    {
        var guard = new WfpLeakGuard();
        using var engine = WfpEngine.Open();
        guard.Apply(new LeakGuardPlan([Environment.ProcessPath!], [7]));
        var before = Ours(engine);

        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        Assert.Throws<InvalidOperationException>(() => guard.Apply(new LeakGuardPlan([Environment.ProcessPath!, missing], [7])));
        Assert.Equal(before, Ours(engine));
        guard.Apply(LeakGuardPlan.Off);
    }

    private static List<Guid> Ours(WfpEngine engine) =>
        engine.EnumerateFilters().Where(f => f.SublayerKey == WfpGuids.PilotSublayer).Select(f => f.FilterKey).ToList();
}
