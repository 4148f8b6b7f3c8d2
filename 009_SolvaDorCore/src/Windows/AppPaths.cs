namespace SolvaDor.Core.Windows;

/// <summary>Comparisons of Windows executable paths.</summary>
public static class AppPaths
{
    /// <summary>
    /// True when both name the same file the way Windows compares paths: without case, with '/'
    /// and '\' alike and trailing separators ignored.
    /// </summary>
    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');
}
