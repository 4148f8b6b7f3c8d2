using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Host.Core;

/// <summary>
/// <see cref="IHostEventLog"/> as JSON lines appended to one file (HostStateStore.EventLogPath).
/// Best effort: a write that fails is dropped, and a line that cannot be read back is skipped.
/// </summary>
public sealed class HostEventLog(string path) : IHostEventLog
{
    // One compact object per line; enum values as names, so a reordered enum still reads back.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object gate = new();

    public void Write(HostEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string line = JsonSerializer.Serialize(entry, Options) + "\n";
        lock (gate)
        {
            try
            {
                File.AppendAllText(path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The last <paramref name="count"/> readable entries, oldest first.</summary>
    public IReadOnlyList<HostEvent> ReadRecent(int count)
    {
        string[] lines;
        lock (gate)
        {
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing file (no event yet) reads as an empty history.
                return [];
            }
        }

        var entries = new List<HostEvent>();
        for (int i = lines.Length - 1; i >= 0 && entries.Count < count; i--)
        {
            try
            {
                if (JsonSerializer.Deserialize<HostEvent>(lines[i], Options) is { } entry)
                {
                    entries.Add(entry);
                }
            }
            catch (JsonException)
            {
                // A line torn by a crash mid-append is skipped rather than hiding the rest.
            }
        }
        entries.Reverse();
        return entries;
    }
}
