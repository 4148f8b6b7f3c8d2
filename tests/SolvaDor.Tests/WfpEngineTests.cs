/*
 * Exercises WfpEngine. One test adds a sublayer and a permit filter with app-id and
 * local-interface conditions inside a transaction and finds both. It then deletes both and checks
 * that a repeat delete is tolerated. The other test shows that when a filter fails inside a
 * transaction, the sublayer added earlier in the same transaction does not remain.
 */
using SolvaDor.Core.Windows;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>Runs against the fwpuclnt.dll stand-in (stubs/wfp, found through LD_LIBRARY_PATH).</summary>
public class WfpEngineTests
{
    const uint ActionPermit = 0x1002; // FWP_ACTION_PERMIT
    const uint MatchEqual = 0;        // FWP_MATCH_EQUAL

    [Fact]
    public void InstallsAFilterInItsOwnSublayerAndRemovesBoth()
    {
        var sublayer = Guid.NewGuid();
        var layer = WfpGuids.LayerAleAuthConnectV4;
        using var engine = WfpEngine.Open();
        // The layer must offer the app-id field before a filter can match on it.
        Assert.Contains(WfpGuids.ConditionAleAppId, engine.GetLayerFields(layer));
        // The filter has weight 15 and the permit action, and its conditions match this test
        // process's app id and local interface 42.
        var spec = new WfpFilterSpec("solvaDor test permit", layer, sublayer, 15, ActionPermit,
        [
            new WfpFilterCondition(WfpGuids.ConditionAleAppId, MatchEqual, WfpDataType.ByteBlob) { Blob = WfpEngine.GetAppId(Environment.ProcessPath!) },
            new WfpFilterCondition(WfpGuids.ConditionIpLocalInterface, MatchEqual, WfpDataType.Unsigned64) { UInt64Value = 42 },
        ]);

        // The key is assigned inside the lambda, so it needs a value beforehand.
        var filter = Guid.Empty;
        engine.InTransaction(() =>
        {
            engine.AddSublayer(sublayer, "solvaDor test", 0x100, persistent: false);
            filter = engine.AddFilter(spec);
        });
        Assert.True(engine.SublayerExists(sublayer));
        // The filter is listed with the layer and sublayer it was added under.
        Assert.Contains(new WfpFilterInfo(filter, layer, sublayer), engine.EnumerateFilters());

        engine.InTransaction(() =>
        {
            // Filters are deleted before the sublayer that holds them.
            engine.DeleteFilter(filter);
            engine.DeleteSublayer(sublayer);
        });
        engine.DeleteFilter(filter); // already gone: not an error
        Assert.DoesNotContain(engine.EnumerateFilters(), f => f.FilterKey == filter);
        Assert.False(engine.SublayerExists(sublayer));
    }

    [Fact]
    public void AFailedInstallLeavesNothingBehind()
    {
        var sublayer = Guid.NewGuid();
        using var engine = WfpEngine.Open();

        Assert.Throws<InvalidOperationException>(() => engine.InTransaction(() =>
        {
            engine.AddSublayer(sublayer, "solvaDor test", 0x100, persistent: false);
            // A random GUID names no layer, so AddFilter fails and InTransaction throws
            // InvalidOperationException without keeping the sublayer.
            engine.AddFilter(new WfpFilterSpec("unknown layer", Guid.NewGuid(), sublayer, 0, ActionPermit, []));
        }));
        Assert.False(engine.SublayerExists(sublayer));
    }
}
