using System.Text.Json;
using SolvaDor.Core.Storage;

namespace SolvaDor.Core.Ipc;

/// <summary>
/// A service's answer: Ok with an optional JSON result, or not Ok with the error text to show.
/// </summary>
public sealed record PipeResponse(bool Ok, string? Error = null, JsonElement? Result = null)
{
    public static PipeResponse Success(object? data = null) =>
        new(true, null, data is null ? null : JsonSerializer.SerializeToElement(data, JsonFile.Options));

    public static PipeResponse Failure(string message) => new(false, message);

    /// <summary>The result read as <typeparamref name="T"/>; default when there is none.</summary>
    public T? DataAs<T>() => Result is { } result ? result.Deserialize<T>(JsonFile.Options) : default;

    /// <summary>
    /// One field of an object result as text (a string as is, anything else as its JSON text,
    /// true as "True"), or null when the result has no such field. Names match case-insensitively.
    /// </summary>
    public string? GetField(string name)
    {
        if (Result is not { ValueKind: JsonValueKind.Object } result)
        {
            return null;
        }
        foreach (var property in result.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind switch
                {
                    JsonValueKind.Null => null,
                    JsonValueKind.String => property.Value.GetString(),
                    _ => property.Value.ToString(),
                };
            }
        }
        return null;
    }
}
