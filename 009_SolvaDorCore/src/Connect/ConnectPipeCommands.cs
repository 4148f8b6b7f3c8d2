using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Ipc;

namespace SolvaDor.Core.Connect;

/// <summary>
/// The server commands both services answer on their pipe before their own commands:
/// server-set (code), server-clear, server-default and server-status. The command lines
/// name them as 'server set &lt;code&gt;', 'server clear', 'server default' and 'server status'.
/// </summary>
public static class ConnectPipeCommands
{
    public const string Set = "server-set";
    public const string Clear = "server-clear";
    public const string Default = "server-default";
    public const string Status = "server-status";
    public const string Connect = "connect";
    public const string AutoConnectEnable = "autoconnect-enable";
    public const string AutoConnectDisable = "autoconnect-disable";

    /// <summary>
    /// The answer to a server command, or null for every other command. A code that does not
    /// parse throws ArgumentException, which the pipe turns into a failure with its message.
    /// </summary>
    public static PipeResponse? TryHandle(PipeRequest request, ConnectAgent agent, ConnectSettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        switch (request.Command)
        {
            case Set:
                settings.SetServer(request.Arg("code") ?? throw new ArgumentException("Missing 'code'."));
                break;
            case Clear:
                settings.ClearServer();
                break;
            case Default:
                settings.UseDefaultServer();
                break;
            case Status:
                return PipeResponse.Success(View(agent, settings));
            default:
                return null;
        }
        // A changed code takes effect at once: the agent drops its connection and reads it anew.
        agent.Restart();
        return PipeResponse.Success(View(agent, settings));
    }

    /// <summary>
    /// The host's commands for its connection, then the server commands: connect (server-ip,
    /// server-port, pin) sets that server and connects now through <paramref name="connectNow"/>;
    /// autoconnect-enable and autoconnect-disable choose whether the service connects when it
    /// starts. Only the host service asks here, as the client service has a "connect" of its own.
    /// </summary>
    public static PipeResponse? TryHandleHost(PipeRequest request, ConnectAgent agent, ConnectSettingsStore settings, Action connectNow)
    {
        ArgumentNullException.ThrowIfNull(request);
        switch (request.Command)
        {
            case Connect:
                var port = int.TryParse(request.Arg("server-port"), out var number) ? number : throw new ArgumentException("Missing or invalid 'server-port'.");
                settings.SetServer(new ServerCode(
                    request.Arg("server-ip") ?? throw new ArgumentException("Missing 'server-ip'."),
                    port,
                    request.Arg("pin") ?? throw new ArgumentException("Missing 'pin'.")).Encode());
                connectNow();
                break;
            case AutoConnectEnable or AutoConnectDisable:
                settings.SetAutoConnect(request.Command == AutoConnectEnable);
                break;
            default:
                return TryHandle(request, agent, settings);
        }
        return PipeResponse.Success(View(agent, settings));
    }

    private static object View(ConnectAgent agent, ConnectSettingsStore settings)
    {
        var current = settings.Load();
        var status = agent.Status;
        string? server = current.ServerCode is { } code && ServerCode.TryParse(code, out var parsed) ? parsed.ToString() : null;
        return new
        {
            state = status.State.ToString(),
            code = current.ServerCode,
            server,
            usingDefaultServer = current.UsingDefaultServer,
            autoConnect = current.AutoConnect,
            deviceId = status.DeviceId,
            observedAddress = status.ObservedAddress,
            onlineSinceUtc = status.OnlineSinceUtc,
            lastError = status.LastError,
        };
    }
}
