using System.Globalization;

namespace SolvaDor.Core.Cli;

/// <summary>
/// A command line of the solvaDor command-line programs: the command (its first word), options
/// starting with '-' (with the word after them as their value unless that starts with '-' too,
/// otherwise a flag without value), and the remaining words as positional arguments.
/// </summary>
public sealed class CliArgs(string? command, CaseInsensitiveDictionary<string?> values, IReadOnlyList<string>? positional = null)
{
    /// <summary>The command, or null when the command line is empty or starts with an option.</summary>
    public string? CommandOrNull { get; } = command;

    /// <summary>The command, empty when there is none.</summary>
    public string Verb => CommandOrNull ?? string.Empty;

    /// <summary>The options as written ("--home"), each with its value or null for a flag.</summary>
    public CaseInsensitiveDictionary<string?> Values { get; } = values;

    /// <summary>The words after the command that are neither options nor their values.</summary>
    public IReadOnlyList<string> Positional { get; } = positional ?? [];

    public static CliArgs Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? command = args.Length > 0 && !IsOption(args[0]) ? args[0] : null;
        var values = new CaseInsensitiveDictionary<string?>();
        var positional = new List<string>();
        for (var i = command is null ? 0 : 1; i < args.Length; i++)
        {
            if (!IsOption(args[i]))
            {
                positional.Add(args[i]);
            }
            else if (i + 1 < args.Length && !IsOption(args[i + 1]))
            {
                values[args[i]] = args[++i];
            }
            else
            {
                values[args[i]] = null;
            }
        }
        return new CliArgs(command, values, positional);
    }

    /// <summary>True when the option (as written, "--follow") is given, with or without a value.</summary>
    public bool Has(string option) => Values.ContainsKey(option);

    /// <summary>The value of option --<paramref name="name"/>, or null when it is not given.</summary>
    public string? Get(string name) => Values.GetValueOrDefault("--" + name);

    /// <summary>The value of --<paramref name="name"/> as a number, or null when it is not given.</summary>
    public int? GetInt(string name) => Get(name) is { } text
        ? int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new ArgumentException($"--{name} must be a whole number, not '{text}'.")
        : null;

    /// <summary>
    /// A count given as --<paramref name="name"/> or as the first positional argument
    /// ("logs 200"); <paramref name="defaultValue"/> when neither is given.
    /// </summary>
    public uint UInt(string name, uint defaultValue)
    {
        var text = Get(name) ?? Positional.FirstOrDefault();
        if (text is null)
        {
            return defaultValue;
        }
        return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new ArgumentException($"{name} must be a whole number, not '{text}'.");
    }

    // A lone "-" is a word (notes uses it to clear), not an option.
    private static bool IsOption(string word) => word.Length > 1 && word[0] == '-';
}
