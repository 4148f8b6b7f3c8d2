/*
 * Immutable display rows for the event list and traffic bars.
 */
namespace SolvaDor.Host.App.ViewModels;

public sealed record EventItem(string When, string Title, string Detail, string Kind);
public sealed record TrafficBar(double Height, double Opacity);
