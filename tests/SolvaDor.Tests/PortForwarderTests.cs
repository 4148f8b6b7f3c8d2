/*
 * Drives PortForwarder against a NAT-PMP responder process on loopback and reads that process's
 * output lines to confirm which mappings it made and removed. Forwarder wires the forwarder to
 * fixed ports 51821 and 51820, a loopback gateway and a NatPmpClient aimed at the responder's
 * port. It also takes an enabled flag the test can flip. One test steps once, runs the loop until
 * cancelled and checks that both mappings are given back. The other checks the partial and failed
 * states when the responder refuses TCP or refuses everything.
 */
using System.Diagnostics;
using System.Net;
using SolvaDor.Core.Net;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

public sealed class PortForwarderTests
{
    /// <summary>stubs/router/natpmp.py on a free loopback port; its output lines tell what it did.</summary>
    private sealed class Router : IDisposable
    {
        private readonly Process process;

        /// <summary>
        /// Asking for port 0 gives a free port, which StartRouter returns alongside the process.
        /// </summary>
        public Router(params string[] options) => (process, Port) = TestHost.StartRouter(["--port", "0", .. options]);

        public int Port { get; }

        /// <summary>
        /// Reads stdout line by line until a line starts with the prefix, and gives up through
        /// cancellation after ten seconds. It throws EndOfStreamException if the output ends first.
        /// Lines before a match are consumed, so successive waits must follow the order the
        /// responder prints in.
        /// </summary>
        public async Task<string> WaitForAsync(string prefix)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
            throw new EndOfStreamException(prefix);
        }

        public void Dispose()
        {
            // Killing the process stops the responder before its handle is released.
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// The first tuple item is the enabled flag, read on every call. The two numbers are the mapped
    /// ports, which the status reports as TCP 51821 and UDP 51820.
    /// </summary>
    private static PortForwarder Forwarder(Router router, Func<bool> enabled) => new(
        () => (enabled(), 51821, 51820),
        () => new GatewayInfo(IPAddress.Loopback, IPAddress.Loopback),
        (gateway, _) => Task.FromResult<IPortMapper>(new NatPmpClient(gateway.Gateway, router.Port)),
        TimeProvider.System,
        _ => { });

    [Fact]
    public async Task Maps_both_ports_and_gives_them_back_on_stop()
    {
        using var router = new Router();
        bool enabled = true;
        using var forwarder = Forwarder(router, () => enabled);

        // One step maps both ports and returns the wait before the next step. That wait must be
        // shorter than the mapping lifetime so that renewal comes first.
        var wait = await forwarder.StepAsync(CancellationToken.None);

        var status = forwarder.Status;
        Assert.Equal((PortForwardState.Open, "NAT-PMP", "127.0.0.1", "127.0.0.1", false),
            (status.State, status.Method, status.Router, status.RouterInternetAddress, status.DoubleNat));
        Assert.Equal(["UDP 51820", "TCP 51821"], status.Opened!);
        Assert.True(wait < PortForwarder.Lifetime);
        // The responder logs the TCP mapping with a 3600 s lifetime.
        await router.WaitForAsync("mapped tcp 51821 -> 51821 for 3600s");

        // The service's loop renews at once, then gives both mappings back when it stops.
        using var stop = new CancellationTokenSource();
        var run = forwarder.RunAsync(stop.Token);
        // Seeing the TCP mapping line again shows that the loop renewed right after it started.
        await router.WaitForAsync("mapped tcp 51821");
        await stop.CancelAsync();
        // Awaiting the loop does not throw after cancellation.
        await run;
        await router.WaitForAsync("unmapped udp 51820");
        await router.WaitForAsync("unmapped tcp 51821");

        // With the flag off, the next step reports Off.
        enabled = false;
        await forwarder.StepAsync(CancellationToken.None);
        Assert.Equal(PortForwardState.Off, forwarder.Status.State);
    }

    [Fact]
    public async Task A_router_that_refuses_gives_partial_or_failed()
    {
        // Refusing only TCP leaves UDP mapped, which gives Partial.
        using (var router = new Router("--refuse", "tcp"))
        using (var forwarder = Forwarder(router, () => true))
        {
            await forwarder.StepAsync(CancellationToken.None);
            Assert.Equal(PortForwardState.Partial, forwarder.Status.State);
            Assert.Equal(["UDP 51820"], forwarder.Status.Opened!);
        }

        using (var router = new Router("--refuse", "all"))
        using (var forwarder = Forwarder(router, () => true))
        {
            // When every request is refused, the returned retry wait is still under twenty
            // minutes.
            var wait = await forwarder.StepAsync(CancellationToken.None);
            Assert.Equal(PortForwardState.Failed, forwarder.Status.State);
            Assert.Contains("not authorized or refused", forwarder.Status.Message);
            Assert.True(wait < TimeSpan.FromMinutes(20));
        }
    }
}
