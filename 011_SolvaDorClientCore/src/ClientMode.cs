using SolvaDor.Core.Paths;

namespace SolvaDor.Client.Core;

/// <summary>Who may manage this PC's solvaDor; Os: everyone signed in to it.</summary>
public static class ClientMode
{
    public const string Os = "os";

    /// <summary>True while no mode has been chosen: the first pairing makes the PC everyone's.</summary>
    public static bool ShouldUpdateAfterPairing(ClientConfig config) => config.Mode is null;

    /// <summary>Sets the mode and saves the configuration where it came from (else ClientPaths.ConfigFile).</summary>
    public static void Set(ClientConfig config, string mode)
    {
        config.Mode = mode;
        config.Save(config.File ?? ClientPaths.ConfigFile);
    }
}
