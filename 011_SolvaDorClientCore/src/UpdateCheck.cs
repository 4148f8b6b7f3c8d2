using System.Text.Json;

namespace SolvaDor.Client.Core;

/// <summary>Reads the update site's "latest" document.</summary>
public static class UpdateCheck
{
    /// <summary>
    /// The release described by <paramref name="json"/> ({"version", "url", "sha256"}) when it is
    /// newer than <paramref name="current"/>; null when it is not, or when the document is not
    /// readable, so a broken site never bothers the user.
    /// </summary>
    public static ReleaseInfo? Newer(string json, Version current)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string? Field(string name) => root.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                .Value is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
            var text = Field("version");
            var url = Field("url");
            if (text is null || url is null
                || !Version.TryParse(text.TrimStart('v', 'V'), out var version))
            {
                return null;
            }
            // 1.2 and 1.2.0.0 are the same release.
            return Full(version) > Full(current) ? new ReleaseInfo(text.TrimStart('v', 'V'), url, Field("sha256") ?? string.Empty) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
