namespace SolvaDor.UI;

/// <summary>The questions a view model may put to the user, kept behind an interface so view models need no window.</summary>
public interface IDialogService
{
    /// <summary>Asks for a line of text; null when cancelled.</summary>
    string? Prompt(string title, string message, string initial);

    /// <summary>Asks to go ahead with <paramref name="confirm"/> (the button's text); false when cancelled.</summary>
    bool Confirm(string title, string message, string confirm);

    /// <summary>Asks to pick one of <paramref name="choices"/>; the index chosen, or null when cancelled.</summary>
    int? Choose(string title, string message, IReadOnlyList<string> choices, int selected, string confirm);

    /// <summary>Asks for a program file; its path, or null when cancelled.</summary>
    string? PickExecutable();

    void CopyToClipboard(string text);
}
