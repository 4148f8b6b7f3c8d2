using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Core.Storage;

/// <summary>
/// The one JSON shape solvaDor uses for its files, its pipe messages and the control API, and the
/// atomic writer every state file goes through.
/// </summary>
public static class JsonFile
{
    /// <summary>
    /// camelCase names read back case-insensitively, enums as their names, IP addresses as text.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(), new IPAddressConverter() },
    };

    /// <summary>
    /// A missing or empty file reads as default. Anything else that is not a <typeparamref name="T"/>
    /// document, the literal null included, throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static T? Read<T>(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return default;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(text, Options)
                ?? throw new InvalidDataException($"'{path}' holds a literal null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"'{path}' is not a valid {typeof(T).Name} file: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Serialises <paramref name="value"/> and replaces the file in one step. A value that
    /// serialises to the literal null is refused, because reading it back could not be told
    /// apart from a corrupt file.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        string json = JsonSerializer.Serialize(value, Options);
        if (json == "null")
        {
            throw new ArgumentException($"Refusing to write a literal null to '{path}'.", nameof(value));
        }
        WriteText(path, json);
    }

    /// <summary>
    /// Writes a sibling temporary file, flushes it to disk and moves it over <paramref name="path"/>,
    /// so a reader sees either the old content or the new one, never a torn file.
    /// </summary>
    public static void WriteText(string path, string text)
    {
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists and this does nothing.
            File.Delete(temporary);
        }
    }

    private sealed class IPAddressConverter : JsonConverter<IPAddress>
    {
        public override IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            IPAddress.TryParse(reader.GetString(), out var address)
                ? address
                : throw new JsonException($"'{reader.GetString()}' is not an IP address.");

        public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
