namespace SolvaDor.Core.Cli;

/// <summary>A dictionary whose keys match without regard to case, as Windows command lines do.</summary>
public sealed class CaseInsensitiveDictionary<TValue>() : Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
