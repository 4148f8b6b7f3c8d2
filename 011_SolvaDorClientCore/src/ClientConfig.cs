using SolvaDor.Core.Storage;

namespace SolvaDor.Client.Core;

/// <summary>The client command line's own settings file (ClientPaths.ConfigFile).</summary>
public sealed class ClientConfig
{
    /// <summary>Who may manage this PC's solvaDor (a <see cref="ClientMode"/> value); null until chosen.</summary>
    public string? Mode { get; set; }

    /// <summary>The file this configuration was read from, and is saved to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public FileInfo? File { get; private set; }

    /// <summary>A missing or empty file reads as the default settings.</summary>
    public static ClientConfig Load(FileInfo file)
    {
        var config = JsonFile.Read<ClientConfig>(file.FullName) ?? new ClientConfig();
        config.File = file;
        return config;
    }

    public void Save(FileInfo file)
    {
        Directory.CreateDirectory(file.DirectoryName!);
        JsonFile.Write(file.FullName, this);
        File = file;
    }
}
