/*
 * Immutable value record carrying three display strings; equality compares Name, Status and Kind.
 */
namespace SolvaDor.Client.App.ViewModels;

public sealed record AppSummary(string Name, string Status, string Kind);
