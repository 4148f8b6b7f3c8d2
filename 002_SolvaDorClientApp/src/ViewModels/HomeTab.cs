/*
 * Immutable, sealed value record; two tabs are equal only when all five fields, including
 * IsSelected, match.
 */
namespace SolvaDor.Client.App.ViewModels;

public sealed record HomeTab(string Id, string Name, string State, string Kind, bool IsSelected);
