namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// The launch helper: a program installed beside solvaDor that starts an app with its sockets
/// bound to a tunnel address, for per-app routing without the split-tunnel driver.
/// </summary>
public static class RouteHelper
{
    public const string FileName = "solvador-route-helper.exe";

    /// <summary>Where the helper is installed: beside the running program.</summary>
    public static string Location => Path.Combine(AppContext.BaseDirectory, FileName);

    public static bool IsInstalled => File.Exists(Location);
}
