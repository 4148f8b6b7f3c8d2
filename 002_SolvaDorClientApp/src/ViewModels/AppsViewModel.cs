namespace SolvaDor.Client.App.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Client.Core.Routing;

/// <summary>
///     <para>Provides data and commands for app items in the application.</para>
///     <para>Exposes observable UI state and command handlers for app item.</para>
/// </summary>
public sealed partial class AppItemViewModel : ObservableObject
{
    private readonly AppsViewModel owner;
    private bool applying;

    /// <summary>
    ///     <para>Initializes a new instance of the AppItemViewModel.</para>
    /// </summary>
    /// <param name="owner">The view model that owns this item.</param>
    /// <param name="id">The identifier of the app item.</param>
    public AppItemViewModel(AppsViewModel owner, string id)
    {
        this.owner = owner;
        this.Id = id;
        this.name = string.Empty;
        this.path = string.Empty;
        this.status = string.Empty;
        this.kind = "neutral";
        this.children = string.Empty;
        this.connection = string.Empty;
    }

    /// <summary>
    ///     <para>Gets the identifier of the app item.</para>
    /// </summary>
    public string Id { get; }

    /// <summary>
    ///     <para>Gets the connection options offered by the owner.</para>
    /// </summary>
    public ObservableCollection<ConnectionOption> Options => this.owner.ConnectionOptions;

    /// <summary>
    ///     <para>Handles update for the object.</para>
    /// </summary>
    /// <param name="view">The status view applied to the item.</param>
    internal void Update(AppStatusView view)
    {
        // Raise the flag first so that the Enabled and Connection assignments below refresh the
        // display without sending the owner's values back to it as user changes.
        this.applying = true;
        this.Name = view.DisplayName;
        this.Path = view.ExecutablePath;
        this.Connection = view.Connection ?? string.Empty;
        this.Status = AppsViewModel.RouteText(view.Route, view.Via);
        this.Kind = AppsViewModel.RouteKind(view.Route);
        // Excluded children show "Excluded", named children show only their file names, and an
        // empty list shows "Included automatically".
        this.Children = !view.IncludeChildProcesses ? "Excluded" : view.ChildExecutables.Count > 0 ? string.Join(", ", view.ChildExecutables.Select(System.IO.Path.GetFileName)) : "Included automatically";
        this.Enabled = view.Enabled;
        // The flag is not cleared in a finally block, so an exception above would leave it set and
        // silence every later user change to this item.
        this.applying = false;
    }

    /// <summary>
    ///     <para>Handles restore for the object.</para>
    /// </summary>
    /// <param name="value">The value to assign, validate, or parse.</param>
    internal void Restore(string value)
    {
        // The same flag lets a rejected connection value be put back without triggering another
        // SetConnectionAsync call.
        this.applying = true;
        this.Connection = value;
        this.applying = false;
    }

    /// <summary>
    ///     <para>Handles remove for the object.</para>
    /// </summary>
    /// <returns>An awaitable task.</returns>
    [RelayCommand]
    private Task RemoveAsync()
    {
        return this.owner.RemoveAsync(this);
    }

    /// <summary>
    ///     <para>Handles launch for the object.</para>
    /// </summary>
    /// <returns>An awaitable task.</returns>
    [RelayCommand]
    private Task LaunchAsync()
    {
        return this.owner.LaunchAsync(this);
    }

    [ObservableProperty]
    [NotNull]
    private string? name;

    [ObservableProperty]
    [NotNull]
    private string? path;

    [ObservableProperty]
    [NotNull]
    private string? status;

    [ObservableProperty]
    [NotNull]
    private string? kind;

    [ObservableProperty]
    [NotNull]
    private string? children;

    [ObservableProperty]
    private bool enabled;

    partial void OnEnabledChanged(bool value)
    {
        if (!this.applying)
        {
            // The task is discarded, so the setter returns at once and any failure is left to the
            // owner's own handling.
            _ = this.owner.SetEnabledAsync(this, value);
        }
    }

    [ObservableProperty]
    [NotNull]
    private string? connection;

    partial void OnConnectionChanged(string value)
    {
        if (!this.applying)
        {
            // Each user selection sends the new connection id or value to the owner; assignments
            // made from status updates are filtered out by the flag.
            _ = this.owner.SetConnectionAsync(this, value);
        }
    }
}

/// <summary>
///     <para>Represents the ConnectionOption.</para>
/// </summary>
/// <param name="Id">The identifier of the connection.</param>
/// <param name="Name">The configured display name of the item.</param>
public sealed record ConnectionOption(string Id, string Name)
{
    /// <summary>
    ///     <para>Returns a string representation of the object.</para>
    /// </summary>
    /// <returns>A string representation of the object.</returns>
    public override string ToString()
    {
        // Returning the name makes lists that fall back to ToString show the display name instead
        // of the record's text.
        return this.Name;
    }
}
