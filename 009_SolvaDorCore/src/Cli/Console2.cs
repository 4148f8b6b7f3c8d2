namespace SolvaDor.Core.Cli;

/// <summary>
/// How the client command line talks to the person at the console: titles, plain lines, marked
/// outcomes on stdout, errors on stderr, and questions read from stdin.
/// </summary>
public static class Console2
{
    public static void Title(string text)
    {
        Console.WriteLine(text);
        Console.WriteLine(new string('=', text.Length));
    }

    public static void Line(string text) => Console.WriteLine(text);

    public static void Info(string text) => Console.WriteLine("- " + text);

    public static void Success(string text) => Console.WriteLine("OK " + text);

    public static void Error(string text) => Console.Error.WriteLine("Error: " + text);

    /// <summary>The answer typed after <paramref name="prompt"/>, trimmed.</summary>
    /// <exception cref="ArgumentException">Nothing was typed, or the input has ended.</exception>
    public static string Ask(string prompt)
    {
        Console.Write(prompt + ": ");
        var answer = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(answer) ? throw new ArgumentException($"No answer given for '{prompt}'.") : answer;
    }

    /// <summary>True when the answer to <paramref name="question"/> is y or yes; ended input is no.</summary>
    public static bool Confirm(string question)
    {
        Console.Write(question + " [y/N] ");
        return Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes";
    }
}
