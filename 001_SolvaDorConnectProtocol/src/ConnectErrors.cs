/*
 * Holds the connect protocol's error codes as fixed snake_case string constants, so that the
 * sender and the receiver compare the same text.
 */
namespace SolvaDor.Connect.Protocol;

public static class ConnectErrors
{
    public const string BadRequest = "bad_request";
    public const string BadSignature = "bad_signature";
    public const string Revoked = "revoked";
    public const string RateLimited = "rate_limited";
    public const string HostOffline = "host_offline";
    public const string NotAHost = "not_a_host";
    public const string UnsupportedVersion = "unsupported_version";
}
