/*
 * Keeps router port forwarding up for the server by calling a step that returns how long to wait,
 * then sleeping on a semaphore that Refresh can release early. Status is swapped whole under a
 * lock, so readers on other threads always see one complete record. DiscoverAsync tries NAT-PMP at
 * the gateway first and falls back to UPnP discovery from the local address. When the run is
 * cancelled, RunAsync removes every mapping before returning.
 */
using System.Net.NetworkInformation;
using SolvaDor.Core.Net;

namespace SolvaDor.Host.Core;

/// <summary>
/// Asks this network's router to forward the server's ports to this computer.
/// </summary>
public sealed partial class PortForwarder(Func<(bool Enabled, int TcpPort, int UdpPort)> settings,
	Func<GatewayInfo?> findGateway,
	Func<GatewayInfo, CancellationToken, Task<IPortMapper>> discover,
	TimeProvider time,
	Action<string> log) : IDisposable
{
	public const string Description = "solvaDor";

	/// <summary>How long a mapping is asked to last.</summary>
	public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

	private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(20);
	private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan RetryUnsupported = TimeSpan.FromMinutes(15);
	/// <summary>
	/// Starts at zero with no practical cap, so each Refresh adds one count and lets one pending
	/// wait return at once.
	/// </summary>
	private readonly SemaphoreSlim wake = new(0, int.MaxValue);
	private readonly object gate = new();
	private readonly List<(MappingProtocol Protocol, int Port)> active = [];
	private PortForwardStatus status = PortForwardStatus.Initial;
	private IPortMapper? mapper;
	private GatewayInfo? mapperGateway;

	public PortForwardStatus Status
	{
		get
		{
			lock (gate) return status;
		}
	}

	/// <summary>Finds the router's port-mapping control: NAT-PMP when it answers, UPnP otherwise.</summary>
	public static async Task<IPortMapper> DiscoverAsync(GatewayInfo gateway, HttpClient http, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(gateway);
		NatPmpClient pmp = new(gateway.Gateway, 5351);
		try
		{
			// A successful external-address query counts as proof that NAT-PMP answers; a
			// PortMappingException falls through to UPnP with a three-second discovery window.
			await pmp.ExternalAddressAsync(cancellationToken).ConfigureAwait(false);
			return pmp;
		}
		catch (PortMappingException) { }
		return await UpnpClient.DiscoverAsync(gateway.LocalAddress, http, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Asks again now, rather than on the next timer.</summary>
	public void Refresh() => wake.Release();

	public void Dispose() => wake.Dispose();

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			TimeSpan wait;
			try
			{
				wait = await StepAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				break;
			}

			try
			{
				await wake.WaitAsync(wait, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) { break; }
		}

		using CancellationTokenSource d = new(TimeSpan.FromSeconds(5));
		// A fresh five-second token is used because the run's token is already cancelled by this
		// point.
		await RemoveAllAsync(d.Token).ConfigureAwait(false);
	}

	private void SetStatus(PortForwardStatus value)
	{
		lock (gate) status = value;
	}
}
