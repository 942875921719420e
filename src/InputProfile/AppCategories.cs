namespace Cafeina.InputProfile;

/// <summary>The application category keys, in the order of the string packs' CategoryHelp.</summary>
internal static class AppCategories
{
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[]
    {
        "spreadsheet", "document", "presentation", "mail", "chat", "meeting", "browser", "editor", "ide", "ai",
        "terminal", "database", "design", "media", "game", "file-manager", "remote", "other", "none",
    });
}
