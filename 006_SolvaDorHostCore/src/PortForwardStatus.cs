namespace SolvaDor.Host.Core;

/// <summary>
/// What came of asking the router to forward the server's ports, as shown to the user.
/// </summary>
public sealed record PortForwardStatus(
	PortForwardState State,
	string Message,
	string? Method = null,
	string? Router = null,
	string? LocalAddress = null,
	string? RouterInternetAddress = null,
	IReadOnlyList<string>? Opened = null,
	DateTimeOffset? CheckedUtc = null,
	bool DoubleNat = false)
{
	/// <summary>
	/// The status held before the first check finishes.
	/// </summary>
	public static readonly PortForwardStatus Initial = new(PortForwardState.Checking, "Checking the router…");
}
