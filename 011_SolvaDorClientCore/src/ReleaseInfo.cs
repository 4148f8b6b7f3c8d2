/*
 * Bundles a release's version, URL and SHA-256 strings into one record with value equality.
 */
namespace SolvaDor.Client.Core;

public sealed record ReleaseInfo(string Version, string Url, string Sha256);
