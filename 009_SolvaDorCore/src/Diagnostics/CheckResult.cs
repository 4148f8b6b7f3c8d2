namespace SolvaDor.Core.Diagnostics;

/// <summary>How one diagnostic check came out, from good to bad.</summary>
public enum CheckStatus
{
    Pass,
    Info,
    Warn,
    Fail,
}

/// <summary>One diagnostic check: its name, its outcome and the sentence that explains it.</summary>
public sealed record CheckResult(string Name, CheckStatus Status, string Detail);
