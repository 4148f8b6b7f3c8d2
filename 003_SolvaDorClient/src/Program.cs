/*
 * Parses the command line, runs one command and turns its outcome into a process exit code for a
 * console client that drives a background service through PipeIpc on the "solvaDor.client.v1"
 * channel. Most commands send a PipeRequest through one of the two SendAsync overloads, which turn
 * any reply whose Ok is false into an InvalidOperationException; Run catches that and every other
 * exception, prints the message and returns 1. Home selection goes through ResolveHomeAsync and
 * PickHome, which read the service's status list and match a home by id first, then by name. The
 * driver subcommands and Diagnose work on the local machine directly. One CancellationTokenSource,
 * cancelled by Ctrl+C, is passed to most commands.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core;
using SolvaDor.Core.Apps;
using SolvaDor.Core.Cli;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Net;
using SolvaDor.Core.Paths;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Security;
using SolvaDor.Core.Services;

namespace SolvaDor.Client;

internal partial class Program
{
	/// <summary>
	/// Blocks on Run so that the async command code can hand its exit code back through a
	/// synchronous entry point.
	/// </summary>
	private static int Main(string[] args) => Run(args).GetAwaiter().GetResult();

	private static async Task<int> Run(string[] args)
	{
		using var cts = new CancellationTokenSource();
		// Setting e.Cancel keeps the process alive on Ctrl+C. Instead the token is cancelled, so
		// pending pipe calls and the --follow delay stop, and the resulting cancellation exception
		// reaches the catch in Run, which exits with 1.
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

		var cli = CliArgs.Parse(args);
		// Help is shown when no command word was parsed, for --help or -h, or for the "help"
		// command.
		if (cli.CommandOrNull is null || cli.Has("--help") || cli.Has("-h") || cli.CommandOrNull == "help")
		{
			Console2.Title("SolvaDor client");
			Console2.Line("connect [home]        connect to a home (name, id, or index) – omit if only one home");
			Console2.Line("pair <code>           pair with a home using a code from its admin panel");
			Console2.Line("disconnect [home]      disconnect everything, or one home");
			Console2.Line("status                show connection state");
			Console2.Line("logs [lines]          show recent tunnel logs (default 80) [--follow]");
			Console2.Line("audit [lines]          security audit log from the home – config changes, sign-ins, tunnel changes (default 80)");
			Console2.Line("homes                 list homes");
			Console2.Line("rename <new-name>     rename this PC on the home (shown in its admin panel and audit log)");
			Console2.Line("notes <text>          set (or clear with -) this client's note on the home");
			Console2.Line("unpair                revoke this PC and forget the home");
			Console2.Line("diagnose              check Wintun/elevation/service state");
			Console2.Line("install-service       install/update the Windows service (elevated)");
			Console2.Line("repair                doctor check followed by a live connect diagnostic");
			Console2.Line("apps                  per-app routing status");
			Console2.Line("apps add <.exe>        route an application via a home: 'solvador-client apps add \"C:\\Path\\To\\Game.exe\"'");
			Console2.Line("                      (goes through the home chosen at launch) [--home <home>] [--helper] [--no-children]");
			Console2.Line("apps remove <id|name> stop per-app routing for that application");
			Console2.Line("apps lock on|off      block routed applications when their home is not connected");
			Console2.Line("driver                per-app driver status and source detection");
			Console2.Line("driver install        build + install the per-app driver (needs src/Drivers/prerequisites)");
			Console2.Line("driver remove         uninstall the per-app driver");
			Console2.Line("driver build          build the driver package only");
			// A bare invocation exits 0. A help flag given alongside a command, or the "help"
			// command itself, exits 1.
			return cli.CommandOrNull is null ? 0 : 1;
		}

		try
		{
			// Each handler returns its own exit code. An unknown command throws here, so it ends
			// in the same catch and exit code as any failed command.
			return cli.CommandOrNull switch
			{
				"pair" => await Pair(cli, cts.Token),
				"connect" => await Connect(cli, cts.Token),
				"disconnect" => await Disconnect(cli, cts.Token),
				"status" => await ShowStatus(cts.Token),
				"logs" => await ShowLogs(cli, cts.Token),
				"audit" => await ShowAudit(cli, cts.Token),
				"apps" => await ManageApps(cli, cts.Token),
				"driver" => await ManageDriver(cli, cts.Token),
				"homes" => await ShowHomes(cts.Token),
				"rename" => await Rename(cli, cts.Token),
				"notes" => await Notes(cli, cts.Token),
				"unpair" => await Unpair(cli, cts.Token),
				"diagnose" => await Diagnose(cli, cts.Token),
				"repair" => await Repair(cli, cts.Token),
				"install-service" => await InstallService(cli),
				_ => throw new ArgumentException($"Unknown command: {cli.CommandOrNull}")
			};
		}
		catch (Exception ex)
		{
			// Only the message is printed. Service-side failures arrive as
			// InvalidOperationException carrying the reply's Error text.
			Console2.Error(ex.Message);
			return 1;
		}
	}

	// ---- commands ----

	private static async Task<int> Pair(CliArgs cli, CancellationToken ct)
	{
		// The code comes from the first positional argument, or else from an interactive prompt.
		// It is trimmed before it is sent.
		var code = cli.Positional.Count > 0 ? cli.Positional[0]
			: Console2.Ask("Pairing code from the home admin panel");
		// The home is named by this PC's name. The "pair" reply carries the home the service saved.
		var result = await SendAsync("pair", new Dictionary<string, string> { ["code"] = code.Trim(), ["name"] = Environment.MachineName }, ct);

		// The local config is loaded only to decide whether the client mode should change after
		// pairing. When no file exists, a default config is used.
		var config2 = ClientPaths.ConfigFile.Exists ? ClientConfig.Load(ClientPaths.ConfigFile) : new ClientConfig();
		if (ClientMode.ShouldUpdateAfterPairing(config2))
		{
			ClientMode.Set(config2, ClientMode.Os);
			Console2.Success($"This PC is now manageable by everyone on it (mode = {ClientMode.Os}).");
		}
		// The name and endpoint shown here are read from the fields of the "pair" reply.
		Console2.Success($"Paired with home '{result.GetField("name")}' ({result.GetField("endpoint")}).");
		await Console.Out.WriteLineAsync("On first connect this PC creates its own WireGuard device on the home and");
		await Console.Out.WriteLineAsync("keeps it for the lifetime of the pairing.");
		return 0;
	}

	private static async Task<int> Connect(CliArgs cli, CancellationToken ct)
	{
		// Any paired home may be chosen here, whatever its phase.
		var home = await ResolveHomeAsync(cli, connectedOnly: false, ct: ct);
		Console2.Info($"Connecting to {home.HomeName}...");
		// The exit code is 0 only when the service reports Tunnelled. Any other phase returned
		// from "connect" gives 1 after the status is printed.
		var resp = await ParseStatusOrThrow(await SendAsync("connect", new Dictionary<string, string> { ["home"] = home.HomeId }, ct), home.HomeId, ct);
		PrintStatus(resp);
		return resp.Phase == ConnectionPhase.Tunnelled ? 0 : 1;
	}

	private static async Task<int> Disconnect(CliArgs cli, CancellationToken ct)
	{
		// With no argument no home is resolved, and the request is sent with null args. With an
		// argument, the home must match among homes whose phase is not Off.
		string? homeId = null;
		if (cli.Positional.Count > 0)
		{
			homeId = (await ResolveHomeAsync(cli, connectedOnly: true, ct: ct)).HomeId;
		}

		await SendAsync("disconnect", homeId is null ? null : new Dictionary<string, string> { ["home"] = homeId }, ct);
		Console2.Success("Disconnected.");
		return 0;
	}

	private static async Task<int> ShowStatus(CancellationToken ct)
	{
		var all = await GetAllStatusAsync(ct);

		if (all.Count == 0)
		{
			Console.WriteLine("Not paired with a home yet. Use 'solvador-client pair <code>' or the desktop app.");
			return 0;
		}

		Console2.Title($"{all.Count} home(s)");
		foreach (var s in all)
		{
			PrintStatus(s);
			Console.WriteLine();
		}

		return 0;
	}

	private static async Task<int> ShowLogs(CliArgs cli, CancellationToken ct)
	{
		// The count is read under "lines" with a default of 80, and it is sent as the history
		// request's "count".
		var lines = cli.UInt("lines", 80);
		var follow = cli.Has("--follow") || cli.Has("-f");
		// The loop body runs once. With --follow it repeats every two seconds until Ctrl+C cancels
		// the delay. Each round requests the whole last N entries again, so earlier entries are
		// printed again each time.
		for (var first = true; first || follow; first = false)
		{
			var resp = await SendAsync("history", new Dictionary<string, string> { ["count"] = lines.ToString() }, ct);
			// Reverses the order of the reply's list before printing. Each entry gets its UTC time
			// converted to local time and is written on its own line.
			var log = string.Concat(resp.DataAs<List<ClientHistoryEntry>>()!.AsEnumerable().Reverse().Select(e => $"{e.Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {e.Message}\n"));
			Console.Write(log);
			if (!follow)
			{
				break;
			}

			await Task.Delay(TimeSpan.FromSeconds(2), ct);
		}

		return 0;
	}

	private static async Task<int> ShowAudit(CliArgs cli, CancellationToken ct)
	{
		var lines = cli.UInt("lines", 80);
		var resp = await SendAsync("audit", new Dictionary<string, string> { ["lines"] = lines.ToString() }, ct);
		// A missing "log" field counts as empty, which prints the placeholder text instead.
		var log = resp.GetField("log") ?? string.Empty;
		Console.Write(log.Length > 0 ? log : "(no audit entries yet)\n");
		return 0;
	}

	private static async Task<int> ManageApps(CliArgs cli, CancellationToken ct)
	{
		// With no subcommand, "apps" behaves like "apps status".
		var sub = cli.Positional.Count > 0 ? cli.Positional[0] : "status";
		switch (sub)
		{
			case "status":
			case "list":
			{
				var resp = await SendAsync("apps", null, ct);
				PrintAppsView(resp.DataAs<AppsView>()!);
				return 0;
			}

			case "add":
			{
				var rest = cli.Positional.Skip(1).ToList();
				// The executable is the first positional after "add" that does not start with '-',
				// or else the --exe value. For example, `apps add "C:\Games\Game.exe" --helper`
				// gives C:\Games\Game.exe.
				var exe = rest.FirstOrDefault(p => !p.StartsWith("-"))
				          ?? cli.Values.GetValueOrDefault("--exe");
				if (string.IsNullOrWhiteSpace(exe))
				{
					Console.WriteLine("Usage: solvador-client apps add \"C:\\Path\\To\\Game.exe\" [--home <home>] [--helper]");
					Console.WriteLine("  Without --helper, give a WFP-driver home for true split tunneling. With --helper, apps launched via");
					Console.WriteLine("  'solvador-client launch <app>' go via the home too; apps started elsewhere use this");
					Console.WriteLine("  PC's normal internet (no driver needed).");
					return 1;
				}
				// The service gives the new rule its id and refuses an exe that is already listed.
				var req = new Dictionary<string, string>
				{
					["path"] = exe,
				};
				// --name and --display-name fill the same "name" key. When both are given,
				// --display-name is applied last and is the one sent.
				if (cli.Values.TryGetValue("--name", out var name))
				{
					req["name"] = name;
				}

				if (cli.Values.TryGetValue("--display-name", out var dn))
				{
					req["name"] = dn;
				}

				if (cli.Values.TryGetValue("--icon", out var i))
				{
					req["icon"] = i;
				}

				// --helper: no driver; the app runs via the local launch helper.
				// No --home: decided at launch, from the home picker.
				if (cli.Has("--helper") || cli.Has("-Helper"))
				{
					req["helper"] = "true";
				}
				else if (cli.Values.TryGetValue("--home", out var h))
				{
					// --home matches a home by exact id, or by name ignoring case. The request
					// carries the resolved id, and an unknown home throws before anything is sent.
					var homes = await GetAllStatusAsync(ct);
					req["home"] = homes.FirstOrDefault(s => s.HomeId == h || string.Equals(s.HomeName, h, StringComparison.OrdinalIgnoreCase))?.HomeId
						?? throw new ArgumentException($"No home called '{h}'.");
				}

				if (cli.Has("--no-children"))
				{
					req["children"] = "false";
				}

				// Binding to a home takes a second request: apps-add returns the new rule's id in
				// its "id" field, and apps-connection then attaches the home. If that second call
				// fails, its exception reaches Run after the app has already been added.
				var addResp = await SendAsync("apps-add", req, ct);
				if (req.TryGetValue("home", out var bound))
				{
					await SendAsync("apps-connection", new Dictionary<string, string> { ["app"] = addResp.GetField("id")!, ["home"] = bound }, ct);
				}

				// The closing advice depends only on whether --helper was given.
				if (req.ContainsKey("helper"))
				{
					Console.WriteLine("No driver home: launch the app via 'solvador-client launch <app>' (or 'solvador-client launch --exe <path> --home <home>'),");
					Console.WriteLine("or run it directly and it uses this PC's normal internet. On a WFP-driver home it's genuine split tunneling (no helper).");
				}
				else
				{
					Console.WriteLine("Home-bound, but needs a WFP-driver home for genuine split tunneling (no helper needed then).");
				}

				return 0;
			}

			case "remove":
			case "delete":
			{
				// A missing target becomes an empty string. The first app in list order whose id
				// matches exactly, or whose display name matches ignoring case, is removed.
				var target = cli.Positional.Count > 1 ? cli.Positional[1] : string.Empty;
				var apps = (await SendAsync("apps", null, ct)).DataAs<AppsView>()!;
				var match = apps.Apps.FirstOrDefault(a => a.Id == target || string.Equals(a.DisplayName, target, StringComparison.OrdinalIgnoreCase))
				            ?? throw new ArgumentException($"No application matching '{target}'.");
				await SendAsync("apps-remove", new Dictionary<string, string> { ["app"] = match.Id }, ct);
				Console.WriteLine($"Removed {match.DisplayName}.");
				return 0;
			}

			case "lock":
			{
				// Only on, true, yes or 1 (any case) turns the lock on. Any other word, or no word
				// at all, turns it off. For example, "apps lock ON" turns it on and "apps lock
				// enable" turns it off.
				var on = cli.Positional.Count > 1
				         && cli.Positional[1].ToLowerInvariant() is "on" or "true" or "yes" or "1";
				await SendAsync("lock", new Dictionary<string, string> { ["on"] = on ? "true" : "false" }, ct);
				Console.WriteLine(on
					? "Connection lock is on: per-app-routed applications are blocked while their home is disconnected."
					: "Connection lock is off: apps use this PC's own internet while their home is disconnected.");
				return 0;
			}

			case "open":
			case "launch":
			{
				string? target = null;
				// An --exe or --app option takes priority over positionals. The first such key
				// with a non-null value, in the enumeration order of cli.Values, wins.
				foreach (var value in cli.Values)
				{
					if (value.Key is not ("--exe" or "--app") || value.Value is not { } arg)
					{
						continue;
					}

					target = arg;
					break;
				}

				target ??= cli.Positional.Skip(1).FirstOrDefault(p => !p.StartsWith("-"));
				if (string.IsNullOrWhiteSpace(target))
				{
					throw new ArgumentException("Usage: solvador-client apps open <path to .exe> (or --exe <path>)");
				}

				// Outside per-application mode everything goes through the connected homes anyway, so
				// the app is simply started, as the desktop app does.
				if ((await SendAsync("apps", null, ct)).DataAs<AppsView>()!.Mode != RoutingMode.PerApplication)
				{
					// Outside per-app mode the service is not told about the process. Shell
					// execution is used only on Windows, and the working directory is the
					// executable's folder. Only the returned Process object is disposed; the
					// started program keeps running.
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = OperatingSystem.IsWindows(), WorkingDirectory = Path.GetDirectoryName(target) })?.Dispose();
					Console.WriteLine($"Started {target}.");
					return 0;
				}

				var connections = await GetAllStatusAsync(ct);
				// The picked home may be null. In that case an empty home id is sent, and the
				// default message names this PC's own internet.
				var connection = await PickLaunchHomeAsync(connections, ct);
				string? bind = null;
				// The service says where the app's sockets are bound (null: no binding needed), and
				// the started process is registered with the service by its pid.
				bind = (await SendAsync("launch-target", new Dictionary<string, string> { ["home"] = connection?.HomeId ?? string.Empty }, ct)).DataAs<LaunchTargetView>()?.Bind;
				// resp is assigned inside the callback that AppLauncher invokes with the new pid.
				// The lines after LaunchAsync read it, so they rely on that callback having run
				// before LaunchAsync completes. "helper" is sent as "true" exactly when the
				// service returned a bind value.
				PipeResponse resp = null!;
				await AppLauncher.LaunchAsync(target, null, async pid => resp = await SendAsync("launch", new Dictionary<string, string>
				{
					["pid"] = pid.ToString(CultureInfo.InvariantCulture),
					["home"] = connection?.HomeId ?? string.Empty,
					["helper"] = bind is null ? "false" : "true",
				}, ct), bind);
				// Prints the reply's error if there is one, otherwise its "note" field, otherwise
				// a default line naming the target and the route.
				Console.WriteLine(resp.Error ?? resp.GetField("note") ?? $"Started {target} via {connection?.HomeName ?? "this PC's own internet"}.");
				return resp.Ok ? 0 : 1;
			}

			default:
			{
				// 'apps <id|name> --icon <path>' sets an application's icon from an image file.
				if (cli.Values.ContainsKey("--icon"))
				{
					var apps = (await SendAsync("apps", null, ct)).DataAs<AppsView>()!;
					var match = apps.Apps.FirstOrDefault(a => a.Id == sub || string.Equals(a.DisplayName, sub, StringComparison.OrdinalIgnoreCase))
					            ?? throw new ArgumentException($"No application matching '{sub}'.");
					// The image must exist on disk. PngDataUrlFromFile also receives the app's
					// executable path. An exception or a null result prints a message and returns
					// 1, and nothing is sent to the service.
					var iconPath = cli.Values["--icon"];
					if (!File.Exists(iconPath))
					{
						Console.WriteLine($"No file at '{iconPath}'.");
						return 1;
					}

					string? icon;
					try
					{
						icon = AppIcons.PngDataUrlFromFile(iconPath, match.ExecutablePath);
					}
					catch (Exception ex)
					{
						Console.WriteLine($"Couldn't read an icon from '{iconPath}': {ex.Message}");
						return 1;
					}

					if (icon is null)
					{
						Console.WriteLine($"Couldn't read an icon from '{iconPath}': unrecognized or unsupported image file (PNG/JPEG/GIF/BMP/ICO/WebP/AVIF only).");
						return 1;
					}

					await SendAsync("apps-icon", new Dictionary<string, string> { ["app"] = match.Id, ["icon"] = icon }, ct);
					Console.WriteLine($"Icon set for {match.DisplayName}.");
					return 0;
				}

				// 'apps <id|name> --home'/'--unbind' / '--connection-name <name>'/'--clear-connection-name',
				// for changing an app's routing home without removing it.
				var sets = cli.Values.ContainsKey("--home") || cli.Has("--unbind")
					|| cli.Values.ContainsKey("--connection-name") || cli.Has("--clear-connection-name");
				// Without any of the four routing options there is nothing to change, so usage is
				// printed and the exit code is 1.
				if (!sets)
				{
					Console.WriteLine("Usage: solvador-client apps <open|launch|add|status|remove|lock|app-id-or-name> [--exe <path>] [--home <home>] [--helper] [--icon <png-path>] [--connection-name <name>|--clear-connection-name]");
					Console.WriteLine("  (also accepts --app=<path> or --exe=<path>)");
					return 1;
				}

				var all = await SendAsync("apps", null, ct);
				var view = all.DataAs<AppsView>()!;
				var existing = view.Apps.FirstOrDefault(a => a.Id == sub || string.Equals(a.DisplayName, sub, StringComparison.OrdinalIgnoreCase))
				               ?? throw new ArgumentException($"No application matching '{sub}'.");
				var req = new Dictionary<string, string> { ["app"] = existing.Id };
				// --home is resolved to an id exactly as in "apps add", and --unbind sends an
				// empty home.
				if (cli.Values.TryGetValue("--home", out var h))
				{
					var homes = await GetAllStatusAsync(ct);
					req["home"] = homes.FirstOrDefault(s => s.HomeId == h || string.Equals(s.HomeName, h, StringComparison.OrdinalIgnoreCase))?.HomeId
						?? throw new ArgumentException($"No home called '{h}'.");
				}
				else if (cli.Has("--unbind"))
				{
					req["home"] = string.Empty;
				}

				// A connection name is a home's name; an empty home is how unbinding is expressed to
				// the service.
				if (cli.Values.ContainsKey("--connection-name"))
				{
					req["home"] = cli.Values["--connection-name"]!;
				}
				else if (cli.Has("--clear-connection-name"))
				{
					req["home"] = string.Empty;
				}

				if (cli.Values.ContainsKey("--helper"))
				{
					req["helper"] = "true";
				}

				await SendAsync("apps-connection", req, ct);
				// "home" is always present here, because every option that made sets true writes
				// it. An empty value is reported as unbound.
				Console.WriteLine(req["home"].Length > 0 ? $"{existing.DisplayName} now goes via {req["home"]}." : $"{existing.DisplayName} unbound (runs on its own).");
				return 0;
			}
		}
	}

	/// <summary>
	/// Per-app driver management: status/source detection ('driver'), build + install
	/// ('driver install'), uninstall ('driver remove'), and a standalone build ('driver build').
	/// </summary>
	private static async Task<int> ManageDriver(CliArgs cli, CancellationToken ct)
	{
		// With no subcommand, "driver" behaves like "driver status".
		var sub = cli.Positional.Count > 0 ? cli.Positional[0] : "status";
		switch (sub)
		{
			case "status":
			{
				// The status is computed locally from the registered driver and the source lookup.
				// Nothing goes to the service.
				var st = SplitTunnelDriver.Status(RepoPrerequisites(null));
				Console.WriteLine($"Registered by OpenVPN : {(st.Available ? st.Backend + (st.DriverVersion is { } v ? " (driver v" + v + ")" : string.Empty) : "no")}");
				Console.WriteLine($"Driver source on disk  : {(st.SourceFound ? "found at " + st.SourcePath : "not found (run the installer from inside the SolvaDor repo checkout, or set SOLVADOR_SOURCE_DIR)")}");
				return 0;
			}
			case "install":
			case "remove":
			case "build":
			{
				var allowUnsigned = cli.Has("--allow-unsigned");
				// Reuses an existing package for the given architecture and builds one only when
				// none resolves. --allow-unsigned is passed on to that build. Only "build" and
				// "install" call this; "remove" does not.
				string PackageFor(Architecture a)
				{
					var prereq = RepoPrerequisites(a);
					return DriverBuilder.ResolveExistingPackage(prereq, true, null)
						?? DriverBuilder.BuildPackage(a, prereq, allowUnsignedIfNotReal: allowUnsigned, log: m => Console2.Line(m));
				}

				if (sub == "remove")
				{
					// The removal call can return a hint, which is printed before the confirmation
					// line.
					if (DriverInstaller.Remove(removeOpenVpnServices: true) is { } removeHint)
					{
						Console.WriteLine(removeHint);
					}

					Console.WriteLine("Driver removed.");
					return 0;
				}

				if (sub == "build")
				{
					Console.WriteLine($"Built {PackageFor(RuntimeInformation.OSArchitecture)}");
					return 0;
				}
				// 'driver install'
				if (DriverInstaller.TryInstallForPackage(PackageFor(RuntimeInformation.OSArchitecture), log: m => Console2.Line(m)) is { } hint)
				{
					Console.WriteLine(hint.StartsWith("Stop ") ? hint : $"Driver installed. {hint}");
				}
				else
				{
					Console.WriteLine("Driver already installed – skipping. (Use 'driver remove' first to force.)");
				}

				return 0;
			}
			default:
				throw new ArgumentException($"Unknown driver subcommand: {sub}. Use: status, install, remove, build");
		}
	}

	private static async Task<int> ShowHomes(CancellationToken ct)
	{
		var homes = await GetAllStatusAsync(ct);
		if (homes.Count == 0)
		{
			Console.WriteLine("No homes saved. Add one with 'solvador-client pair <code>'.");
			return 0;
		}

		foreach (var h in homes)
		{
			// A home with no tunnel address is listed as not paired yet.
			Console.WriteLine($"{h.HomeName}  ({h.HomeId})  {h.HomeEndpoint}  {(h.TunnelAddress is null ? "[not paired yet]" : "tunnel " + h.TunnelAddress)}");
		}

		return 0;
	}

	private static async Task<int> Rename(CliArgs cli, CancellationToken ct)
	{
		if (cli.Positional.Count == 0 || string.IsNullOrWhiteSpace(cli.Positional[0]))
		{
			throw new ArgumentException("Usage: solvador-client rename <new-name>");
		}

		// Uses the single key/value SendAsync overload. The success line appears only when the
		// reply carries a non-empty name; otherwise the command stays silent and still exits 0.
		var result = (await SendAsync("device-rename", ct, ("name", cli.Positional[0]))).DataAs<NameResult>();
		if (result?.Name is { Length: > 0 } name)
		{
			Console2.Success($"Renamed to '{name}'. Reconnect (or wait a few seconds) for the change to take effect on the home.");
		}

		return 0;
	}

	private static async Task<int> Notes(CliArgs cli, CancellationToken ct)
	{
		// Without a positional an empty note is sent. Whether "cleared" or "updated" is printed
		// depends on the note the reply returns, not on the input.
		var text = cli.Positional.Count > 0 ? cli.Positional[0] : string.Empty;
		var result = (await SendAsync("notes", ct, ("note", text))).DataAs<NoteResult>();
		Console2.Success(string.IsNullOrWhiteSpace(result?.Note) ? "Cleared this device's note." : "Updated this device's note.");
		return 0;
	}

	private static async Task<int> Unpair(CliArgs cli, CancellationToken ct)
	{
		// The confirmation comes before the home is resolved, so declining exits 1 without
		// contacting the service.
		if (!Console2.Confirm("Unpair from the home? This PC will be revoked there."))
		{
			return 1;
		}

		await SendAsync("unpair", new Dictionary<string, string> { ["home"] = (await ResolveHomeAsync(cli, ct: ct)).HomeId }, ct);
		Console2.Success("Unpaired.");
		return 0;
	}

	private static async Task<int> Diagnose(CliArgs cli, CancellationToken ct)
	{
		var checks = new List<(string Check, string Status, string Detail)>();

		try
		{
			var installService = new WindowsServiceInstaller();
			// A failing sc.exe query makes GetStateAsync throw. That is reported as a "warn" row
			// rather than aborting diagnostics.
			var service = await installService.GetStateAsync(ElevatedCommandClient.ServiceName, ct);
			checks.Add(("Background service", "info", $"State: {service}"));
			// The elevated-helper probe runs only when the service reports Running. Its failure is
			// an info row, never a fail.
			if (service == SolvaDor.Core.WireGuard.TunnelServiceState.Running)
			{
				try
				{
					var elevated = ElevatedCommandClient.IsAvailablePublic();
					checks.Add(("Elevated helper", elevated ? "ok" : "info", elevated ? "Control channel reachable" : "Waiting for service to start"));
				}
				catch (Exception ex)
				{
					checks.Add(("Elevated helper", "info", ex.Message));
				}
			}
		}
		catch (Exception ex)
		{
			checks.Add(("Background service", "warn", ex.Message));
		}

		// Three cases: non-Windows machines get info rows only; Windows without the split-tunnel
		// driver tries to build or reuse a package and install it; otherwise the driver's backend
		// is reported.
		if (!OperatingSystem.IsWindows())
		{
			checks.Add(("Wintun driver", "info", "Installed automatically on first connect – this PC isn't Windows right now"));
			checks.Add(("OpenVPN", "info", "Used when a connection needs route-entry mode (nested network) – same story"));
		}
		else if (!SplitTunnelDriver.Status().Available)
		{
			var allowUnsigned = cli.Has("--allow-unsigned");
			var existing = DriverBuilder.ResolveExistingPackage(RepoPrerequisites(RuntimeInformation.OSArchitecture), true, null);
			string? hint = null;
			try
			{
				// A failed build or install becomes a "fail" row, which makes Diagnose return 1.
				var package = existing ?? DriverBuilder.BuildPackage(RuntimeInformation.OSArchitecture, RepoPrerequisites(RuntimeInformation.OSArchitecture), allowUnsignedIfNotReal: allowUnsigned, log: m => Console2.Line(m));
				hint = DriverInstaller.TryInstallForPackage(package, log: m => Console2.Line(m));
				// A null hint from the installer is reported as already installed.
				checks.Add(("Wintun driver", "ok", hint is not null ? $"Installed (elevated required): {hint}" : "Already installed – skipping"));
			}
			catch (Exception ex)
			{
				checks.Add(("Wintun driver", "fail", ex.Message));
			}
		}
		else
		{
			checks.Add(("Wintun driver", "ok", SplitTunnelDriver.Status().Backend ?? "WFP WireGuard runtime"));
		}

		var netext = Platform.GetShell();
		// A missing shell or runtime counts as "fail" on Windows and only as "warn" elsewhere, so
		// on other systems it does not change the exit code.
		checks.Add(("PowerShell", netext is not null ? "ok" : (OperatingSystem.IsWindows() ? "fail" : "warn"), netext ?? "Required for OS networking APIs (not found in PATH)"));
		var t12 = Platform.Get12();
		checks.Add((".NET 8", t12 is not null ? "ok" : (OperatingSystem.IsWindows() ? "fail" : "warn"), t12 is not null ? $"Runtime found at {t12}" : ".NET 8 runtime not found"));

		Console.WriteLine("Check              Status  Detail");
		Console.WriteLine("----               ------  ------");
		foreach (var c in checks)
		{
			// Pads the check name to 20 characters and the status to 7, so the columns line up
			// under the header.
			Console.WriteLine($"{c.Check,-20} {c.Status,-7} {c.Detail}");
		}

		// Only "fail" rows set the exit code to 1. "warn" and "info" rows never do.
		return checks.Any(c => c.Status == "fail") ? 1 : 0;
	}

	private static async Task<int> Repair(CliArgs cli, CancellationToken ct)
	{
		// The first Diagnose decides only whether to ask. A clean run goes straight on, and a
		// declined prompt exits 1 before any repair. Only the second Diagnose result counts toward
		// the exit code.
		var checkStatus = await Diagnose(cli, ct);
		if (checkStatus != 0 && !Console2.Confirm("Diagnostics found an issue. Try repairing the driver and install the service now?"))
		{
			return 1;
		}

		await ElevatedCommandClient.RepairAsync(ClientPaths.DataRoot, ct: ct);
		Console.WriteLine();
		var status = await Diagnose(cli, ct);
		// A fresh CliArgs with no positionals makes PickHome pick the only paired home. With
		// several homes it throws "Which home?" naming "repair", after the repair has already run.
		var home = (await ResolveHomeAsync(new CliArgs(
			"repair",
			new CaseInsensitiveDictionary<string?>()))).HomeId;

		Console.WriteLine();
		Console2.Info("Now connecting the first available home...");
		var connect = await ParseStatusOrThrow(await SendAsync("connect", new Dictionary<string, string> { ["home"] = home }, ct), home, ct);
		PrintStatus(connect);
		// Exits 0 only when the second diagnosis passed and the home reached Tunnelled.
		return status == 0 && connect.Phase == ConnectionPhase.Tunnelled ? 0 : 1;
	}

	private static async Task<int> InstallService(CliArgs cli)
	{
		// Runs without a cancellation token, so Ctrl+C does not interrupt the install call.
		var result = await ElevatedCommandClient.InstallServiceAsync(ClientPaths.DataRoot);
		if (result.Ok) Console2.Success(result.Detail); else Console2.Error(result.Detail);
		return result.Ok ? 0 : 1;
	}

	internal static void PrintAppsView(AppsView view)
	{
		// Appends "active" when the view's RoutingActive flag is set.
		Console.WriteLine("Routing mode    : " + (view.Mode == RoutingMode.PerApplication ? "per-app (only selected apps via home)" : "full tunnel (everything via home)") + (view.RoutingActive ? " – active" : string.Empty));
		if (view.Mode == RoutingMode.PerApplication)
		{
			// The DNS line is printed only in per-application mode.
			Console.WriteLine("DNS             : " + (view.DnsViaHome ? "via home (all Windows lookups while connected)" : "local network (apps' own DNS still goes via home)"));
		}

		// A lock that is on but not reported as enforced gets an explanatory suffix.
		Console.WriteLine("Connection lock : " + (view.ConnectionLock ? "ON" : "off") + (view.ConnectionLock && !view.LockEnforced ? " (not enforced yet – no enabled app, or an error)" : string.Empty));
		// Shows the loaded engine if there is one, otherwise the launch helper if it is in use,
		// otherwise the reason reported as unavailable.
		Console.WriteLine("Per-app routing : " + (view.EngineAvailable ? $"driver loaded ({view.Engine})" : view.LaunchHelper ? "launch helper (no driver): apps launched from solvaDor go via a home; apps started elsewhere use this PC's internet" : $"not available – {view.EngineUnavailableReason}"));
		if (view.LastError is not null)
		{
			Console2.Error(view.LastError);
		}

		if (view.Apps.Count == 0)
		{
			Console.WriteLine("No applications selected. Add one with: solvador-client apps add \"C:\\Path\\To\\Game.exe\"");
		}

		foreach (var app in view.Apps)
		{
			// Any route state not listed here, including future ones, is shown as "disabled".
			var statusText = app.Route switch
			{
				AppRouteState.Routed => $"running – via {app.Via}",
				AppRouteState.Blocked => "running – BLOCKED (its home is not connected, lock on)",
				AppRouteState.Unrouted => "running – direct (this PC's own internet)",
				AppRouteState.NotRunning => "not running",
				_ => "disabled",
			};
			Console.WriteLine($"  [{app.Id}] {app.DisplayName,-20} {statusText}{(app.ProcessIds.Count > 0 ? "  pids " + string.Join(",", app.ProcessIds) : string.Empty)}");
			Console.WriteLine($"         {app.ExecutablePath}{(app.IncludeChildProcesses ? string.Empty : "  (children excluded)")}  connection: {app.ConnectionName ?? "choose at launch"}");
			foreach (var child in app.ChildExecutables)
			{
				Console.WriteLine($"         + child {child}");
			}
		}
	}

	// ---- helpers ----

	internal static async Task<List<ConnectionStatus>> GetAllStatusAsync(CancellationToken ct)
	{
		// The deserialized list is returned as it is, with no filtering or sorting.
		var resp = await SendAsync("status", ct);
		var all = resp.DataAs<List<ConnectionStatus>>();

		return all;
	}

	/// <summary>
	/// Sends at most one key/value pair and allows a custom timeout, with 15 seconds as the
	/// default. A reply whose Ok is false becomes an InvalidOperationException carrying its Error.
	/// </summary>
	internal static async Task<PipeResponse> SendAsync(string command, CancellationToken ct, (string Key, string Value)? arg = null, TimeSpan? timeout = null)
	{
		var args = arg is { } a ? new Dictionary<string, string> { [a.Key] = a.Value } : null;
		var resp = await SolvaDor.Core.Ipc.PipeIpc.SendAsync("solvaDor.client.v1", new PipeRequest(command, args), timeout ?? TimeSpan.FromSeconds(15), ct);
		if (!resp.Ok)
		{
			throw new InvalidOperationException(resp.Error);
		}

		return resp;
	}

	/// <summary>
	/// Same contract as the overload above, for a full argument dictionary or null, with the fixed
	/// 15-second timeout.
	/// </summary>
	internal static async Task<PipeResponse> SendAsync(string command, Dictionary<string, string>? args, CancellationToken ct)
	{
		var resp = await SolvaDor.Core.Ipc.PipeIpc.SendAsync("solvaDor.client.v1", new PipeRequest(command, args), TimeSpan.FromSeconds(15), ct);
		if (!resp.Ok)
		{
			throw new InvalidOperationException(resp.Error);
		}

		return resp;
	}

	/// <summary>
	/// After a "connect" reply (its note is shown), the home's status as the service now reports it.
	/// </summary>
	private static async Task<ConnectionStatus> ParseStatusOrThrow(PipeResponse resp, string homeId, CancellationToken ct)
	{
		// The phase is not taken from the "connect" reply. After showing its note, the whole
		// status list is requested again, and a home that has vanished from it throws.
		if (resp.GetField("note") is { Length: > 0 } note)
		{
			Console2.Info(note);
		}

		return (await GetAllStatusAsync(ct)).FirstOrDefault(s => s.HomeId == homeId)
			?? throw new InvalidOperationException("The home is no longer paired.");
	}

	private static void PrintStatus(ConnectionStatus s)
	{
		Console.WriteLine($"{s.HomeName}: {s.Phase}");
		if (s.Paired)
		{
			Console.WriteLine($"  Server:     {s.HomeEndpoint}");
			Console.WriteLine($"  Tunnel IP:  {s.TunnelAddress ?? "-"}");
			Console.WriteLine($"  Legacy routing: VPN (full tunnel)");
			// A null MTU is shown as "auto", and a value is formatted with the invariant culture.
			Console.WriteLine($"  MTU:        {(s.Mtu is { } m ? m.ToString(CultureInfo.InvariantCulture) : "auto")}");
			Console.WriteLine($"  Uptime:     {s.UptimeText}");
			Console.WriteLine($"  Traffic:    ↓ {ConnectionStatus.FormatBytes(s.ReceivedBytes)}  ↑ {ConnectionStatus.FormatBytes(s.SentBytes)}");
			// The public address is printed only if it parses as an IP address. Anything else, or
			// null, shows "-".
			Console.WriteLine($"  External IP: {(s.NormalPublicIp is not null && System.Net.IPAddress.TryParse(s.NormalPublicIp, out var i) ? i.ToString() : "-")}");
		}
		else
		{
			Console.WriteLine("  Not paired. Use 'solvador-client pair <code>' with a code from the home admin panel.");
		}

		// The status came over the service's pipe, so the service is running.
		Console.WriteLine($"  Service:    running  (elevation " + (ElevatedCommandClient.IsAvailablePublic() ? "available" : "not available") + ")");
		if (s.LastError is not null)
		{
			Console2.Error(s.LastError);
		}
	}

	private static async Task<ConnectionStatus> ResolveHomeAsync(CliArgs cli, bool connectedOnly = false, CancellationToken ct = default)
	{
		var all = await GetAllStatusAsync(ct);
		// The verb falls back to "connect" for the "Which home?" message when no command word was
		// parsed.
		return PickHome(all, cli, cli.CommandOrNull ?? "connect", connectedOnly);
	}

	internal static ConnectionStatus PickHome(List<ConnectionStatus> all, CliArgs cli, string verb, bool connectedOnly)
	{
		if (all.Count == 0)
		{
			throw new InvalidOperationException("This PC is not paired with a home host yet. Pair it under 'Homes' in solvaDor (or run 'solvador-client pair <code>').");
		}

		if (cli.Positional.Count > 0)
		{
			var wanted = cli.Positional[0];
			// Id matches are searched across all homes before names. A home whose name equals
			// another home's id therefore loses to the id match; names compare ignoring case.
			return all.FirstOrDefault(s => s.HomeId == wanted) ?? all.FirstOrDefault(s => string.Equals(s.HomeName, wanted, StringComparison.OrdinalIgnoreCase))
				?? throw new InvalidOperationException($"No home called '{wanted}'. Homes: {string.Join(", ", all.Select(s => s.HomeName))}.");
		}

		// "Connected" here means any phase other than Off, including phases that are still in
		// progress.
		var candidates = connectedOnly ? all.Where(s => s.Phase != ConnectionPhase.Off).ToList() : all;
		// Exactly one candidate is required. For example, with two homes of which one is connected
		// and connectedOnly set, that one is returned. When no candidate is left, the error lists
		// every home instead.
		if (candidates.Count != 1)
		{
			throw new ArgumentException($"Which home? solvador-client {verb} <home>  ({string.Join(", ", (candidates.Count == 0 ? all : candidates).Select(s => s.HomeName))})");
		}

		return candidates[0];
	}
}

/// <summary>
/// Shape of the "notes" reply's data, read through DataAs.
/// </summary>
internal sealed record NoteResult(string Note);

/// <summary>
/// Shape of the "device-rename" reply's data, read through DataAs.
/// </summary>
internal sealed record NameResult(string Name);
