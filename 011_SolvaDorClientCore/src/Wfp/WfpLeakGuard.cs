using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Windows;

namespace SolvaDor.Core.Wfp;

/// <summary>
/// The connection lock in WFP filters, all in the solvaDor sublayer: the plan's executables are
/// blocked on every interface but the plan's tunnels, loopback stays open. Each Apply replaces
/// every filter of the sublayer (stale ones from an earlier run included) in one transaction, so
/// a plan is either fully in place or not at all.
/// </summary>
public sealed class WfpLeakGuard : ILeakGuard
{
    private const uint ActionBlock = 0x1001;          // FWP_ACTION_BLOCK
    private const uint ActionPermit = 0x1002;         // FWP_ACTION_PERMIT
    private const uint MatchEqual = 0;                // FWP_MATCH_EQUAL
    private const uint MatchFlagsAllSet = 6;          // FWP_MATCH_FLAGS_ALL_SET
    private const uint FlagIsLoopback = 0x00000001;   // FWP_CONDITION_FLAG_IS_LOOPBACK

    public void Apply(LeakGuardPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // App ids are read before the transaction, so a missing executable fails the whole plan
        // without touching the filters in place.
        var apps = plan.ExecutablePaths.Select(path => (Path: path, Id: WfpEngine.GetAppId(path))).ToList();
        using var engine = WfpEngine.Open();
        engine.InTransaction(() =>
        {
            foreach (var filter in engine.EnumerateFilters().Where(f => f.SublayerKey == WfpGuids.PilotSublayer))
            {
                engine.DeleteFilter(filter.FilterKey);
            }
            if (plan.IsOff)
            {
                engine.DeleteSublayer(WfpGuids.PilotSublayer);
                return;
            }
            engine.AddSublayer(WfpGuids.PilotSublayer, "solvaDor connection lock", 0x100, persistent: false);
            foreach (var layer in WfpGuids.AllLayers)
            {
                // Within the sublayer the highest weight decides: loopback, then the tunnels,
                // then the block.
                engine.AddFilter(new WfpFilterSpec("solvaDor: permit loopback", layer, WfpGuids.PilotSublayer, 15, ActionPermit,
                    [new WfpFilterCondition(WfpGuids.ConditionFlags, MatchFlagsAllSet, WfpDataType.Unsigned32) { UInt64Value = FlagIsLoopback }]));
                foreach (var app in apps)
                {
                    foreach (var luid in plan.TunnelLuids)
                    {
                        engine.AddFilter(new WfpFilterSpec($"solvaDor: permit {app.Path} on tunnel {luid}", layer, WfpGuids.PilotSublayer, 10, ActionPermit,
                        [
                            new WfpFilterCondition(WfpGuids.ConditionAleAppId, MatchEqual, WfpDataType.ByteBlob) { Blob = app.Id },
                            new WfpFilterCondition(WfpGuids.ConditionIpLocalInterface, MatchEqual, WfpDataType.Unsigned64) { UInt64Value = luid },
                        ]));
                    }
                    engine.AddFilter(new WfpFilterSpec($"solvaDor: block {app.Path}", layer, WfpGuids.PilotSublayer, 0, ActionBlock,
                        [new WfpFilterCondition(WfpGuids.ConditionAleAppId, MatchEqual, WfpDataType.ByteBlob) { Blob = app.Id }]));
                }
            }
        });
    }
}
