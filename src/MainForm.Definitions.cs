/*
 * Holds shared values for the form (three RGB colors, a fifteen-minute interval, retention choices
 * of 1, 7 and 30) and three small records whose ToString overrides give their display text.
 */
namespace Cafeina;

internal sealed partial class MainForm
{
    private static readonly Color Accent = Color.FromArgb(183, 113, 74);
    private static readonly Color Success = Color.FromArgb(38, 132, 83);
    private static readonly Color Danger = Color.FromArgb(174, 67, 67);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(15);
    private static readonly int[] TitleRetentionChoices = { 1, 7, 30 };

    private sealed record AppChoice(string Process, string Title)
    {
        /// <summary>
        /// Renders as process and title joined by an em dash padded with two spaces each side, e.g.
        /// "notepad  —  Untitled".
        /// </summary>
        public override string ToString() => $"{Process}  —  {Title}";
    }

    /// <summary>
    /// Aspect travels with the item but takes no part in its display text.
    /// </summary>
    private sealed record MonitorItem(string Id, string Display, double Aspect)
    {
        public override string ToString() => Display;
    }

    private sealed record DeviceItem(string Id, string Display)
    {
        public override string ToString() => Display;
    }
}
