using Xunit;

// The stand-ins read SOLVADOR_DATA_DIR and are found on PATH, both process-wide, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaDor.Tests;

/// <summary>
/// Points this test run at the stand-ins: stubs/windows first on PATH and SOLVADOR_DATA_DIR at one
/// temporary directory for the whole run. Tests use their own tunnel and service names in it.
/// </summary>
internal static class StubEnvironment
{
    private static readonly string DataRoot = Directory.CreateTempSubdirectory("solvador-tests-").FullName;

    /// <summary>Sets both variables (again, should a test have changed them) and returns the data root.</summary>
    public static string Use()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        if (!path.StartsWith(TestHost.StubsWindows + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", TestHost.StubsWindows + Path.PathSeparator + path);
        }
        Environment.SetEnvironmentVariable("SOLVADOR_DATA_DIR", DataRoot);
        return DataRoot;
    }

    /// <summary>A name no other test uses, short enough for a tunnel name.</summary>
    public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
}
