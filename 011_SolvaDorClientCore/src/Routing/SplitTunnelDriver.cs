namespace SolvaDor.Client.Core.Routing;

/// <summary>What the split-tunnel driver status says: the device, its version, its source.</summary>
public sealed record SplitTunnelDriverStatus(bool Available, string? Backend, string? DriverVersion, bool SourceFound, string? SourcePath);

/// <summary>
/// The split-tunnel driver: a device (<see cref="SplitDriverRoutingEngine.DevicePath"/>) that a
/// driver package installs through pnputil.exe. Its source is not part of this code.
/// </summary>
public static class SplitTunnelDriver
{
    /// <summary>The driver package's setup file, by which the driver store knows it.</summary>
    public const string InfName = "solvadorsplit.inf";

    /// <summary>The kernel service the package registers for the driver.</summary>
    public const string ServiceName = "solvadorsplit";

    /// <summary>
    /// Whether the device can be opened now (then its engine and the installed package's version)
    /// and, with <paramref name="prerequisites"/>, whether its source was found.
    /// </summary>
    public static SplitTunnelDriverStatus Status(DriverPrerequisites? prerequisites = null)
    {
        var engine = new SplitDriverRoutingEngine();
        var available = engine.IsAvailable;
        var source = prerequisites?.SourceDirectory;
        return new SplitTunnelDriverStatus(available, available ? engine.Name : null,
            available ? DriverInstaller.InstalledVersion() : null, source is not null, source);
    }
}
