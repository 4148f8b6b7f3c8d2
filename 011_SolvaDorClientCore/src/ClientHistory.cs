using System.Text.Json;
using SolvaDor.Core.Storage;

namespace SolvaDor.Client.Core;

/// <summary>One line of the client's history: what happened and when.</summary>
public sealed record ClientHistoryEntry(DateTimeOffset Utc, string Message);

/// <summary>
/// The client's event history, one JSON line per entry in an append-only file. Once the file holds
/// twice <see cref="Keep"/> entries it is cut back to the newest <see cref="Keep"/>.
/// </summary>
public sealed class ClientHistory(string path)
{
    public const int Keep = 1000;

    private readonly object gate = new();
    private int lines = -1;

    public void Add(DateTimeOffset utc, string message)
    {
        var line = JsonSerializer.Serialize(new ClientHistoryEntry(utc, message), JsonFile.Options) + "\n";
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (lines < 0)
            {
                lines = File.Exists(path) ? File.ReadLines(path).Count() : 0;
            }
            File.AppendAllText(path, line);
            if (++lines >= 2 * Keep)
            {
                var kept = File.ReadLines(path).TakeLast(Keep).ToList();
                File.WriteAllLines(path, kept);
                lines = kept.Count;
            }
        }
    }

    /// <summary>The newest <paramref name="count"/> entries, newest first; unreadable lines are skipped.</summary>
    public IReadOnlyList<ClientHistoryEntry> Recent(int count)
    {
        List<string> text;
        lock (gate)
        {
            if (!File.Exists(path))
            {
                return [];
            }
            text = File.ReadLines(path).ToList();
        }
        var result = new List<ClientHistoryEntry>();
        for (var i = text.Count - 1; i >= 0 && result.Count < count; i--)
        {
            try
            {
                if (JsonSerializer.Deserialize<ClientHistoryEntry>(text[i], JsonFile.Options) is { } entry)
                {
                    result.Add(entry);
                }
            }
            catch (JsonException)
            {
                // A line cut short by a crash mid-write is not history.
            }
        }
        return result;
    }
}
