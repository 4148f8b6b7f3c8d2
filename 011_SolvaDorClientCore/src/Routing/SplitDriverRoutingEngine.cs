using System.Net.Sockets;
using System.Text.Json;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Per-application routing through the solvaDor split-tunnel driver, a device that takes the whole
/// plan as one JSON document per write. Off Windows the device is the Unix socket that
/// <see cref="DeviceVariable"/> names. Without the device the engine is unavailable and gives
/// <see cref="UnavailableRoutingEngine"/>'s reason.
/// </summary>
public sealed class SplitDriverRoutingEngine : IAppRoutingEngine
{
    /// <summary>The device the driver creates when it is loaded.</summary>
    public const string DevicePath = @"\\.\SolvaDorSplit";

    /// <summary>Off Windows, the setting that names the device's stand-in (a Unix socket); unset, there is none.</summary>
    public const string DeviceVariable = "SOLVADOR_SPLIT_DEVICE";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Name => "split-tunnel driver";

    /// <summary>True when the driver's device can be opened now.</summary>
    public bool IsAvailable
    {
        get
        {
            try
            {
                using var device = Open();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    public string? UnavailableReason => IsAvailable ? null : new UnavailableRoutingEngine().UnavailableReason;

    /// <summary>Replaces the driver's routes with <paramref name="plan"/>.</summary>
    public void Apply(AppRoutingPlan plan) => Send(new
    {
        Apps = plan.Apps.Select(a => new { a.ExecutablePath, a.IncludeChildren, Tunnel = a.Tunnel.ToString() }),
        Processes = plan.Processes.Select(p => new { p.Pid, p.IncludeChildren, Tunnel = p.Tunnel?.ToString() }),
    });

    /// <summary>Removes every route; with no driver there is nothing to remove.</summary>
    public void Clear()
    {
        if (IsAvailable)
        {
            Send(new { Apps = Array.Empty<object>(), Processes = Array.Empty<object>() });
        }
    }

    private void Send(object plan)
    {
        try
        {
            using var device = Open();
            device.Write(JsonSerializer.SerializeToUtf8Bytes(plan, Json));
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
        {
            throw new InvalidOperationException(UnavailableReason ?? $"The split-tunnel driver refused the routes: {ex.Message}", ex);
        }
    }

    private static Stream Open()
    {
        if (OperatingSystem.IsWindows())
        {
            return new FileStream(DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, bufferSize: 0);
        }
        var path = Environment.GetEnvironmentVariable(DeviceVariable)
            ?? throw new PlatformNotSupportedException("The split-tunnel driver exists only on Windows.");
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(path));
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (SocketException ex)
        {
            socket.Dispose();
            throw new IOException(ex.Message, ex);
        }
    }
}
