namespace SolvaDor.Client.App.ViewModels;

public sealed partial class AppsViewModel
{
    private bool serviceReady = true;

    /// <summary>
    /// Whether the client service runs, and is this PC's own (apps are routed by the service of the PC they run on).
    /// Without it the page says so once and keeps its last snapshot instead of asking every poll.
    /// </summary>
    public void UpdateService(bool running, bool onThisPc)
    {
        serviceReady = running && onThisPc;
        if (!running)
        {
            DriverText = "The solvaDor client service is not running – apps are not routed";
            DriverKind = "warn";
        }
        else if (!onThisPc)
        {
            DriverText = "This is another PC's solvaDor service – it routes only the apps on that PC";
            DriverKind = "warn";
        }
    }

    /// <summary>After the main window's poll, while this page is open: the homes for the per-app menus, then the apps.</summary>
    public async Task AfterPollAsync()
    {
        if (!serviceReady)
        {
            return;
        }
        try
        {
            ApplyHomes(await proxy.StatusAsync());
            Apply(await proxy.AppsAsync());
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            Error = ex.Message;
        }
    }
}
