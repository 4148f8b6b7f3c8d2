using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using SolvaDor.Client.App.ViewModels;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Services;
using SolvaDor.Core.Storage;
using SolvaDor.Core.WireGuard;
using SolvaDor.UI;
using Application = System.Windows.Application;

namespace SolvaDor.Client.App;

/// <summary>
/// The window plus a tray icon, and the same single-flight purposes as the Connect app: only one solvaDor app may be
/// the mariner (a second invocation hands its arguments to the first and exits), and only one connect/disconnect runs at
/// a time across all surfaces.
/// </summary>
public partial class App
{
    private DispatcherTimer? timer;
    private DispatcherTimer? updateTimer;
    private SingleInstance? instance;
    private System.Windows.Forms.NotifyIcon? tray;
    private MainViewModel? vm;
    private string? lastClipboardCode;
    private bool quitting;
    private bool trayHintShown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A null result means another instance holds the mutex and has already been handed these
        // arguments, so this one leaves before building any window.
        instance = SingleInstance.TryStart(e.Args);
        if (instance is null)
        {
            Shutdown();
            return;
        }
        vm = new MainViewModel(new PipeClientProxy(), new DialogService());
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        // The window's Closing handler hides instead of closing, so shutdown must be explicit or
        // hiding the last window would end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.Closing += OnWindowClosing;
        window.Activated += (_, _) => CheckClipboard();
        CreateTray(window);
        window.Show();
        HandleArguments(e.Args);
        // The listener runs off the UI thread; the marshal through the dispatcher keeps ShowWindow
        // and the view model on the thread that owns them.
        instance.Listen(args => Dispatcher.BeginInvoke(new Action(() => { ShowWindow(); HandleArguments(args); })));
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The tick does not wait for the previous refresh, so a refresh slower than 1.5 s can
        // overlap the next one.
        timer.Tick += async (_, _) => await vm.RefreshAsync();
        timer.Start();
        // A first refresh now, so the window does not sit empty for the first interval.
        vm.RefreshAsync();
        // Ask the site what is current once now and again every few hours, rarely, and only like this - no telemetry
        // rides along. A failure to reach it is nothing to the user beyond that line not changing.
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        updateTimer.Start();
        // Discarded on purpose: its only failures are caught inside, and startup should not wait
        // ten seconds for the network.
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// One small GET to the Marina's "what is solvaDor right now". A Marina with no published release yet (a 404), a
    /// Marina that is down, no internet - all of them leave the client untouched.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var text = await http.GetStringAsync("https://updates.example/latest.json");
            // An assembly without a version compares as 0.0, so any published release counts as
            // newer.
            var here = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);
            vm?.ApplyUpdate(Client.Core.UpdateCheck.Newer(text, here));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>An in-app solvador: link (from the command line of this or a second invocation) always becomes an offer.</summary>
    private void HandleArguments(IReadOnlyList<string> args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith("solvador:", StringComparison.OrdinalIgnoreCase))
            {
                // The full link is passed as given and marked as coming from the command line,
                // unlike the clipboard path, which passes only the extracted code.
                vm?.OfferInvite(arg, true);
            }
        }
    }

    /// <summary>
    /// A copied invitation link is an offer, asked for once per change of what is on the clipboard - never on a timer
    /// and never silently. GetText can briefly lose the clipboard to another process; that is ignored, and checking
    /// again the next time the window is brought forward is enough.
    /// </summary>
    private void CheckClipboard()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                return;
            }
            var code = InviteLink.FindCode(System.Windows.Clipboard.GetText());
            // Remembering the last code means bringing the window forward again with the same
            // copied link does not ask twice.
            if (code is not null && code != lastClipboardCode)
            {
                lastClipboardCode = code;
                vm?.OfferInvite(code, false);
            }
        }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Build the tray once the window exists, from the same icon source as the window - there is no second icon file
    /// to keep. Right-click (or left-click) brings solvaDor back; the menu has one way to quit.
    /// </summary>
    private void CreateTray(System.Windows.Window window)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open solvaDor", null, (_, _) => ShowWindow());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit (connections stay as they are)", null, (_, _) => Quit());
        var icon = GetResourceStream(new Uri("pack://application:,,,/SolvaDor.UI;component/Assets/solvador-client.ico"));
        // The stream is only needed while the Icon is built; the icon is not reused after this
        // method returns.
        using var stream = icon.Stream;
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = "solvaDor",
            Visible = true,
            ContextMenuStrip = menu,
        };
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowWindow();
            }
        };
    }

    /// <summary>The same bring-to-front dance as the Connect app: restore, show, and renounce the top-most latch.</summary>
    private void ShowWindow()
    {
        if (MainWindow is not { } window)
        {
            return;
        }
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Setting and clearing Topmost lifts the window above others when Activate alone is not
        // allowed to take focus.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Closing (the title-bar X, or Quit) must never look like pulling the plug: the window only goes away while any
    /// connection keeps running, the service keeps the tunnels; tray Quit closes through here the same.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (quitting)
        {
            return;
        }
        // Cancelling and hiding keeps the process, tray and timers alive; only Quit sets the flag
        // that lets the close through.
        e.Cancel = true;
        MainWindow?.Hide();
        if (!trayHintShown && tray is not null)
        {
            trayHintShown = true;
            tray.ShowBalloonTip(4000, "solvaDor is still here", "Connections keep running. Click the solvaDor icon to open it again, or right-click it to quit.", System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    private void Quit()
    {
        // Must be set before Close, or OnWindowClosing would cancel the close and only hide the
        // window.
        quitting = true;
        MainWindow?.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        timer?.Stop();
        updateTimer?.Stop();
        if (tray is not null)
        {
            tray.Visible = false;
            tray.Dispose();
        }
        instance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Talks to the service over the versioned local pipe. The captured children, the bind, and the per-home addressing
/// are decided there, not here, so the wire format is all that needs to agree between the two sides.
/// </summary>
public interface IClientProxy
{
    Task<IReadOnlyList<Core.ConnectionStatus>> StatusAsync();
    Task<string> ConnectAsync(string homeId, bool waitIfBusy);
    Task DisconnectAsync(string? homeId);
    Task<Core.VerificationReport> VerifyAsync(string homeId);
    Task<AppsView> AppsAsync();
    Task AddAppAsync(string path, bool includeChildren);
    Task RemoveAppAsync(string id);
    Task SetAppEnabledAsync(string id, bool enabled);
    Task SetAppConnectionAsync(string id, string? homeId);
    Task LaunchAsync(string executablePath, string? homeId, bool perApp);
    Task SetModeAsync(RoutingMode mode);
    Task SetDnsViaHomeAsync(bool viaHome);
    Task SetLockAsync(bool enabled);
    Task<IReadOnlyList<Core.ClientHistoryEntry>> HistoryAsync(int count);
    Task<string> PairAsync(string code, string deviceName, string homeName);
    Task UnpairAsync(string homeId);
    Task RenameHomeAsync(string homeId, string name);
    Task<TunnelServiceState> ServiceStateAsync();
    Task<bool> IsHomeHostAsync();

    /// <summary>The full support transcript, with everything secret removed. Old services answer nothing.</summary>
    Task<string> DiagnosticsAsync() => Task.FromResult(string.Empty);

    /// <summary>Whether the service answers its "status" on the pipe.</summary>
    async Task<bool> EnsureReadyAsync() => await ConnectionsAsync().ConfigureAwait(true) is not null;

    /// <summary>The connection of every home (the service's "status"), or null when the service does not answer.</summary>
    async Task<IReadOnlyList<Core.ConnectionStatus>?> ConnectionsAsync()
    {
        try
        {
            return await StatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            return null;
        }
    }

    /// <summary>The pipe is opened on this PC ("."), so the service that answers is this PC's own.</summary>
    bool IsConnectedToOtherPc => false;
}

public sealed class PipeClientProxy : IClientProxy
{
    public async Task<IReadOnlyList<Core.ConnectionStatus>> StatusAsync() =>
        (await Send("status")).DataAs<List<Core.ConnectionStatus>>();

    public async Task<string> ConnectAsync(string homeId, bool waitIfBusy) =>
        (await Send("connect", TimeSpan.FromSeconds(40), ("home", homeId), ("wait", waitIfBusy ? "true" : "false"))).DataAs<NoteResult>().Note;

    public Task DisconnectAsync(string? homeId) => homeId is null
        ? Send("disconnect")
        : Send("disconnect", ("home", homeId));

    public async Task<Core.VerificationReport> VerifyAsync(string homeId) =>
        (await Send("verify", TimeSpan.FromSeconds(60), ("home", homeId))).DataAs<Core.VerificationReport>();

    public async Task<AppsView> AppsAsync() => (await Send("apps")).DataAs<AppsView>();

    public Task AddAppAsync(string path, bool includeChildren) =>
        Send("apps-add", ("path", path), ("children", includeChildren ? "true" : "false"));

    public Task RemoveAppAsync(string id) => Send("apps-remove", ("app", id));

    public Task SetAppEnabledAsync(string id, bool enabled) =>
        Send(enabled ? "apps-enable" : "apps-disable", ("app", id));

    public Task SetAppConnectionAsync(string id, string? homeId) =>
        Send("apps-connection", ("app", id), ("home", homeId ?? string.Empty));

    public async Task LaunchAsync(string executablePath, string? homeId, bool perApp)
    {
        if (!perApp)
        {
            // Without per-app routing the program is started through the shell, like a
            // double-click, and the handle is let go at once.
            Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath),
            })?.Dispose();
            return;
        }
        // The service registers the bind in captive mode and gives back where to find its address; this process never
        // knows which tunnel it is going to use - that was decided when the connection was made.
        var bound = await Send("launch-target", ("home", homeId ?? string.Empty));
        var view = bound.DataAs<LaunchTargetView>();
        await AppLauncher.LaunchAsync(
            executablePath,
            null,
            pid => Send("launch", ("pid", pid.ToString(CultureInfo.InvariantCulture)), ("home", homeId ?? string.Empty), ("helper", view.Bind is null ? "false" : "true")),
            view.Bind);
    }

    public async Task<string> DiagnosticsAsync() =>
        (await Send("diagnostics", TimeSpan.FromSeconds(30))).DataAs<string>();

    public Task SetModeAsync(RoutingMode mode) =>
        Send("mode", ("mode", mode == RoutingMode.PerApplication ? "per-app" : "full"));

    public Task SetDnsViaHomeAsync(bool viaHome) =>
        Send("dns", ("via", viaHome ? "home" : "local"));

    public Task SetLockAsync(bool enabled) =>
        Send("lock", ("on", enabled ? "true" : "false"));

    public async Task<IReadOnlyList<Core.ClientHistoryEntry>> HistoryAsync(int count) =>
        (await Send("history", ("count", count.ToString(CultureInfo.InvariantCulture)))).DataAs<List<Core.ClientHistoryEntry>>();

    public async Task<string> PairAsync(string code, string deviceName, string homeName) =>
        (await Send("pair", TimeSpan.FromSeconds(60), ("code", code), ("name", deviceName), ("home", homeName ?? string.Empty))).DataAs<PairResult>().Description;

    public Task UnpairAsync(string homeId) => Send("unpair", TimeSpan.FromSeconds(40), ("home", homeId));

    public Task RenameHomeAsync(string homeId, string name) => Send("rename", ("home", homeId), ("name", name));

    public Task<TunnelServiceState> ServiceStateAsync()
    {
        var installer = new WindowsServiceInstaller(new ProcessRunner());
        return installer.GetStateAsync("solvador-client");
    }

    public async Task<bool> IsHomeHostAsync()
    {
        // Either half of the one runs-the-house job (service or scheduled task) counts: the client hands both to
        // WindowsHostInstaller, which decides between them itself.
        if (Directory.Exists(Path.Combine(PilotPaths.Root, "host")))
        {
            return true;
        }
        // Any state other than NotInstalled, stopped included, counts as this machine hosting a
        // home.
        return await new WindowsServiceInstaller(new ProcessRunner()).GetStateAsync("solvador-host") != TunnelServiceState.NotInstalled;
    }

    private static Task<PipeResponse> Send(string command, params (string, string)[] args) =>
        Send(command, null, args);

    private static async Task<PipeResponse> Send(string command, TimeSpan? timeout = null, params (string, string)[] args)
    {
        // ToDictionary throws on a repeated key, so each argument name may appear only once per
        // request.
        var response = await PipeIpc.SendAsync(
            PipeIpc.ClientPipeName,
            new PipeRequest(command, args.ToDictionary(a => a.Item1, a => a.Item2)),
            timeout ?? TimeSpan.FromSeconds(10)).ConfigureAwait(true);
        // A refused request surfaces as an exception carrying the service's error text.
        return response.Ok ? response : throw new InvalidOperationException(response.Error);
    }

    private sealed record PairResult(string Description);
    private sealed record NoteResult(string Note);
}

/// <summary>
/// One running instance. The mutex decides who is the mariner; a second invocation reaches the holder through a
/// per-user pipe, hands over its arguments, and exits. The pipe name follows the mutex, so they never disagree about
/// which instance is live.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The user's SID keeps instances of different users on one machine apart; the user name is
    /// only a fallback.
    /// </summary>
    private static readonly string Id = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource stop = new();

    private SingleInstance(Mutex mutex) => this.mutex = mutex;

    private static string PipeName => @"solvaDor.app." + Id + "." + Process.GetCurrentProcess().SessionId;

    public static SingleInstance? TryStart(string[] args)
    {
        // Local\ scopes the mutex to this session, so the same user in another session gets their
        // own instance.
        var mutex = new Mutex(true, @"Local\solvaDor.app." + Id, out var mine);
        if (mine)
        {
            return new SingleInstance(mutex);
        }
        // This process never owned the mutex, so it is only disposed, not released.
        mutex.Dispose();
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Three seconds covers a holder that has not yet reached Listen; later than that the
            // arguments are dropped.
            pipe.Connect(3_000);
            // Arguments are joined with newlines, and the listener splits on them, so an argument
            // containing a newline arrives as several.
            pipe.Write(Encoding.UTF8.GetBytes(string.Join('\n', args)));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The holder is gone or not answering yet; showing them nothing is better than a second window.
        }
        return null;
    }

    /// <summary>Listen for later invocations for the life of this instance. The stream is never on the UI thread.</summary>
    public void Listen(Action<IReadOnlyList<string>> received) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                // The sender closing its end marks the end of the message, so ReadToEnd returns
                // only after it disconnects.
                var text = await reader.ReadToEndAsync(stop.Token);
                // Anything longer than 16,384 characters is ignored as a whole, not truncated.
                if (text.Length <= 16_384)
                {
                    received(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { await Task.Delay(200); }
        }
    });

    public void Dispose()
    {
        stop.Cancel();
        stop.Dispose();
        // ReleaseMutex throws ApplicationException when called from a thread that does not own it,
        // which is ignored so disposal still completes.
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        mutex.Dispose();
    }
}
