namespace SolvaDor.Client.Core;

/// <summary>
/// An application the user chose for per-app routing and the connection lock. Connection pins it
/// to one home by id; null means the first connected home.
/// </summary>
public sealed class AppRule
{
    public required string Id { get; init; }
    public required string DisplayName { get; set; }
    public required string ExecutablePath { get; init; }
    public bool Enabled { get; set; } = true;
    public bool IncludeChildProcesses { get; set; } = true;
    public string? Connection { get; set; }
    public DateTimeOffset AddedUtc { get; init; }

    /// <summary>The icon chosen for the app, a PNG data URL (AppIcons); null for none.</summary>
    public string? Icon { get; set; }
}
