namespace Cafeina.Models;

internal enum WindowSide
{
    Left,
    Right
}

/// <summary>One "this app goes on that half of the screen" rule of the Windows tab.</summary>
internal sealed class WindowRule
{
    public string Process { get; set; } = "";
    public WindowSide Side { get; set; }
}

internal static class SyncSettings
{
    /// <summary>The exact length of an access key handed out by the researcher.</summary>
    public const int MaxApiKeyLength = 40;
}
