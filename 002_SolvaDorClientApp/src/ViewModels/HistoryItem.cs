namespace SolvaDor.Client.App.ViewModels;

/// <summary>
/// One real event from a home's connection log, for the History tab.
/// </summary>
public sealed record HistoryItem(string When, string Text, string Kind);
