namespace Cafeina.InputProfile;

/// <summary>
/// Click count, cursor travel and sample count of the pointing device.
/// </summary>
internal readonly record struct MouseTotals(long Clicks, double TravelPx, long MouseSamples);

/// <summary>
/// One row of the monitor summary shown in the diagnostics window.
/// </summary>
internal readonly record struct MonitorSummary(string Id, string Name, int Width, int Height, long Usage);

/// <summary>
/// One row of the device summary shown in the diagnostics window.
/// </summary>
internal readonly record struct DeviceSummary(string Id, string Name, long Sessions);

/// <summary>
/// A directed, weighted edge in the cursor transfer graph between two monitors.
/// </summary>
internal readonly record struct CursorEdge(int From, int To, double Weight);

/// <summary>
/// A display name with the number of times it was used (keys, pointing devices).
/// </summary>
internal readonly record struct KeyCount(string Name, long Count);

/// <summary>
/// Draws binned counts as a bar histogram with a title, an empty-state text and
/// minimum/maximum axis labels; the last bin collects everything above the range.
/// </summary>
internal sealed class MotorHistogramView : Control
{
    private double _rangeMin;
    private long[] _bins = Array.Empty<long>();
    private double _binWidth = 1d;

    public string Title { get; set; } = string.Empty;

    public string EmptyText { get; set; } = string.Empty;

    public string AxisFormat { get; set; } = "0.##";

    public MotorHistogramView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(255, 254, 252);
        ForeColor = Color.FromArgb(48, 41, 37);
    }

    public void SetData(long[] bins, double rangeMin, double binWidth)
    {
        // A null array is stored as empty so painting never has to check for null.
        _bins = bins ?? Array.Empty<long>();
        _rangeMin = rangeMin;
        // A zero or negative width would collapse the axis labels, so it falls back to one unit
        // per bin.
        _binWidth = binWidth <= 0d ? 1d : binWidth;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        graphics.Clear(BackColor);
        var client = ClientRectangle;
        using (var pen = new Pen(Color.FromArgb(229, 223, 217)))
        {
            graphics.DrawRectangle(pen, 0, 0, client.Width - 1, client.Height - 1);
        }

        var titleRect = new Rectangle(10, 6, client.Width - 20, 18);
        if (Title.Length > 0)
        {
            using var titleFont = new Font("Segoe UI Semibold", 8.5f);
            TextRenderer.DrawText(graphics, Title, titleFont, titleRect,
                Color.FromArgb(92, 85, 80), TextFormatFlags.NoPrefix);
        }

        // The plot leaves 28 px above for the title and 20 px below for the axis labels; on a
        // control 40 px tall the height is -8 and nothing is drawn.
        var plotRect = new Rectangle(10, 28, client.Width - 20, client.Height - 48);
        if (plotRect.Width <= 4 || plotRect.Height <= 4)
        {
            return;
        }

        long max = 0;
        long total = 0;
        foreach (var value in _bins)
        {
            total += value;
            if (value > max)
            {
                max = value;
            }
        }

        // An all-zero or empty bin array shows the empty text instead of bars, which also keeps
        // the bar width from dividing by a zero count.
        if (total == 0 || max == 0)
        {
            if (EmptyText.Length > 0)
            {
                TextRenderer.DrawText(graphics, EmptyText, Font, plotRect, Color.FromArgb(150, 140, 132),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            return;
        }

        var count = _bins.Length;
        // The width is kept fractional so rounding does not pile up; 300 px over 40 bins gives 7.5
        // px per bar.
        var barWidth = (double)plotRect.Width / count;
        using var brush = new SolidBrush(Color.FromArgb(183, 113, 74));
        using var lastBrush = new SolidBrush(Color.FromArgb(150, 168, 150, 136));
        for (var i = 0; i < count; i++)
        {
            if (_bins[i] <= 0)
            {
                continue;
            }

            // Heights scale against the tallest bin, and a nonzero bin gets at least one pixel so
            // small counts stay visible.
            var height = (int)Math.Max(1d, _bins[i] / (double)max * plotRect.Height);
            var x = plotRect.X + (float)(i * barWidth);
            // Half a pixel is trimmed to leave a gap between neighbouring bars.
            var width = Math.Max(1f, (float)barWidth - 0.5f);
            // The last bin is the overflow bin, so it gets the paler, semi-transparent brush.
            graphics.FillRectangle(i == count - 1 ? lastBrush : brush, x, plotRect.Bottom - height, width, height);
        }

        using (var pen = new Pen(Color.FromArgb(214, 206, 199)))
        {
            graphics.DrawLine(pen, plotRect.X, plotRect.Bottom, plotRect.Right, plotRect.Bottom);
        }

        // The right label is the lower edge of the overflow bin; with a minimum of 0, width 25 and
        // 40 bins it reads "975+".
        var axisMax = _rangeMin + (count - 1) * _binWidth;
        var axisRect = new Rectangle(plotRect.X, plotRect.Bottom + 2, plotRect.Width, 16);
        using var axisFont = new Font("Segoe UI", 7.5f);
        TextRenderer.DrawText(graphics, _rangeMin.ToString(AxisFormat), axisFont, axisRect,
            Color.FromArgb(140, 131, 124), TextFormatFlags.NoPrefix | TextFormatFlags.Left);
        TextRenderer.DrawText(graphics, axisMax.ToString(AxisFormat) + "+", axisFont, axisRect,
            Color.FromArgb(140, 131, 124), TextFormatFlags.NoPrefix | TextFormatFlags.Right);
    }
}
