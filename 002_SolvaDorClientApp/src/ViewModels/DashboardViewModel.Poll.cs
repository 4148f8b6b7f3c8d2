using SolvaDor.Client.Core;

namespace SolvaDor.Client.App.ViewModels;

public sealed partial class DashboardViewModel
{
    /// <summary>The last snapshot of every home; empty before the first one and while the service is down.</summary>
    public IReadOnlyList<ConnectionStatus> Connections => lastStatus;

    /// <summary>
    /// Takes the poll's snapshot of every home, or null when the service did not answer. A snapshot paints the homes,
    /// then the apps summary and, for a home that has just come up, the automatic verification.
    /// </summary>
    public void Reload(IReadOnlyList<ConnectionStatus>? homes)
    {
        if (homes is null)
        {
            // Emptied so the next poll reloads at once when the service is back.
            lastStatus = [];
            ApplyServiceDown();
            return;
        }
        Apply(homes);
        _ = ReloadAppsAndVerifyAsync();
    }

    private async Task ReloadAppsAndVerifyAsync()
    {
        try
        {
            ApplyApps(await client.AppsAsync());
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // The summary keeps its last state; the Applications page says why.
        }
        await AutoVerifyAsync();
    }
}
