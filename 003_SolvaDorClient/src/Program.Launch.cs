using System.Runtime.InteropServices;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Cli;

namespace SolvaDor.Client;

internal partial class Program
{
	/// <summary>
	/// The home an app is launched through: one of the connected homes, asked for when there are
	/// several; null when none is connected, and the app then uses this PC's own internet.
	/// </summary>
	internal static Task<ConnectionStatus?> PickLaunchHomeAsync(List<ConnectionStatus> all, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		var connected = all.Where(s => s.Phase is ConnectionPhase.Tunnelled or ConnectionPhase.Reconnecting).ToList();
		if (connected.Count <= 1)
		{
			return Task.FromResult(connected.FirstOrDefault());
		}

		for (var i = 0; i < connected.Count; i++)
		{
			Console2.Line($"  {i + 1}. {connected[i].HomeName}");
		}

		var answer = Console2.Ask("Launch through which home (number or name)");
		return Task.FromResult<ConnectionStatus?>(
			(int.TryParse(answer, out var index) && index >= 1 && index <= connected.Count ? connected[index - 1] : null)
			?? connected.FirstOrDefault(s => string.Equals(s.HomeName, answer, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"No connected home called '{answer}'."));
	}

	/// <summary>
	/// Where the split-tunnel driver's source may be for <paramref name="architecture"/>:
	/// SOLVADOR_SOURCE_DIR, then the checkout this program runs from.
	/// </summary>
	private static DriverPrerequisites RepoPrerequisites(Architecture? architecture) =>
		DriverPrerequisites.Find(architecture, AppContext.BaseDirectory);
}
