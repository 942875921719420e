namespace Cafeina.InputProfile;

/// <summary>
/// Dwell and click weight per cell of one monitor's 192×108 grid, with each grid's peak for
/// normalizing.
/// </summary>
internal sealed class CursorHeatmap
{
    public const int Width = 192, Height = 108;

    public double[,] Dwell { get; } = new double[Width, Height];

    public double[,] Clicks { get; } = new double[Width, Height];

    public double MaxDwell { get; set; }

    public double MaxClick { get; set; }
}
