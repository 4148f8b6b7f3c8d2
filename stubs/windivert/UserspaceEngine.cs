// Stand-in for the host's userspace network engine, which on Windows drives the WinDivert driver to
// NAT the tunnel subnet when WinNAT is not available. Nothing in this repository drives WinDivert,
// so this class only keeps the engine's running state: HostRuntime starts and stops it, and the
// admin status reads IsRunning. No packet is captured or rewritten. It is compiled into
// SolvaDor.Host.Core (006_SolvaDorHostCore/SolvaDor.Host.Core.csproj links this file).
using SolvaDor.Core.Net;

namespace SolvaDor.Host.Core;

public sealed class UserspaceEngine(string tunnelName, Ipv4Network subnet, Action<string> log) : IDisposable
{
    private volatile bool running;

    public bool IsRunning => running;

    public void Start()
    {
        running = true;
        log($"Userspace network engine (stand-in) started for {subnet} on '{tunnelName}'.");
    }

    public void Stop()
    {
        if (!running) return;
        running = false;
        log("Userspace network engine (stand-in) stopped.");
    }

    public void Dispose() => Stop();
}
