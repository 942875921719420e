using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cafeina.InputProfile
{
    /// <summary>
    /// Draws the cursor heatmap with a blue→teal→amber→red ramp. The 192×108 dwell and click
    /// grids are rendered to two bitmaps when the data arrives (not per paint), each normalized against
    /// its own peak, and scaled up smoothly — that interpolation is what lets a sparse grid
    /// read as organic blobs instead of a staircase. On top of both grids, the recents arrows trace the
    /// Markov chain with weight-driven thickness.
    /// </summary>
    internal sealed class HeatmapView : Control
    {
        private static readonly (double At, Color Colour)[] DwellStops =
        {
            (0.00, Color.FromArgb(0, 40, 90, 120)),
            (0.25, Color.FromArgb(150, 60, 160, 175)),
            (0.55, Color.FromArgb(200, 235, 175, 80)),
            (1.00, Color.FromArgb(240, 205, 60, 50)),
        };

        // Clicks get a cooler, greener ramp than the warm dwell red — a similar alpha profile, so a region
        // that's both lingered-in and clicked-hard shows both colours' cores.
        private static readonly (double At, Color Colour)[] ClickStops =
        {
            (0.00, Color.FromArgb(0, 120, 235, 190)),
            (0.30, Color.FromArgb(160, 90, 240, 165)),
            (0.70, Color.FromArgb(215, 175, 250, 185)),
            (1.00, Color.FromArgb(245, 240, 255, 240)),
        };

        private Bitmap? _dwellBitmap;
        private Bitmap? _clickBitmap;
        private double _maxEdge;
        private bool _hasData;
        private Image? _background;

        /// <summary>The user's current wallpaper, drawn behind the heat. Disposed with the control.</summary>
        public Image? Background
        {
            get => _background;
            set
            {
                // Assigning the same image again must not dispose it, since the control would then
                // keep drawing a disposed image.
                if (ReferenceEquals(_background, value)) return;
                // The control owns the image once assigned; the old one is disposed here and the
                // last one in Dispose.
                _background?.Dispose();
                _background = value;
                Invalidate();
            }
        }

        private IReadOnlyList<CursorEdge> _edges = System.Array.Empty<CursorEdge>();
        private double _aspect = 16.0 / 9.0;

        /// <summary>Shown in the middle of an empty grid.</summary>
        public string EmptyText { get; set; } = string.Empty;

        public bool ShowGrid { get; set; } = true;

        public HeatmapView()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(43, 29, 23);
        }

        /// <summary>Installs fresh data and renders both grids to backing bitmaps.</summary>
        public void SetData(CursorHeatmap heatmap, IReadOnlyList<CursorEdge> edges, double aspect)
        {
            // Old bitmaps are disposed before being replaced, so repeated updates don't leak GDI
            // handles.
            _dwellBitmap?.Dispose();
            _dwellBitmap = BuildDwellBitmap(heatmap);
            _clickBitmap?.Dispose();
            _clickBitmap = BuildClickBitmap(heatmap);
            // Arrows alone count as data, so the empty message is suppressed even when both grids
            // are blank.
            _hasData = heatmap.MaxDwell > 0 || heatmap.MaxClick > 0 || edges.Count > 0;
            _edges = edges;
            // A zero or negative aspect would make the letterbox collapse or divide badly, so fall
            // back to 16:9.
            _aspect = aspect > 0 ? aspect : 16.0 / 9.0;

            // Arrow thickness and alpha are relative to the heaviest edge, so this peak must be
            // recomputed with every new edge list.
            _maxEdge = 0;
            foreach (var edge in edges)
                if (edge.Weight > _maxEdge) _maxEdge = edge.Weight;

            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);

            var area = Letterboxed(ClientRectangle, _aspect);
            // Nothing fits after the margin, so nothing is drawn, including the empty message.
            if (area.Width <= 0 || area.Height <= 0) return;

            DrawBackground(g, area);

            if (_dwellBitmap != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Half-pixel offset keeps the upscaled 192×108 grid aligned to the area instead of
                // shifting half a cell.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(_dwellBitmap, area);
            }

            if (_clickBitmap != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // Clicks are drawn after dwell so their cooler ramp sits on top where both are
                // hot.
                g.DrawImage(_clickBitmap, area);
            }

            DrawGrid(g, area);
            DrawArrows(g, area);

            // A 1px frame so the panel edge is legible against the page behind it.
            using var frame = new Pen(Color.FromArgb(90, 70, 60));
            g.DrawRectangle(frame, area);

            if (!_hasData && EmptyText.Length > 0)
                TextRenderer.DrawText(g, EmptyText, Font, area, Color.FromArgb(150, 205, 195, 186),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>The wallpaper, dimmed hard (about 70%) so the dwell ramp keeps its contrast and the
        /// amber/red hotspots still read.</summary>
        private void DrawBackground(Graphics g, Rectangle area)
        {
            if (_background == null) return;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_background, area);
            // Alpha 178 of 255 is the roughly 70% dimming.
            using var dim = new SolidBrush(Color.FromArgb(178, 28, 20, 16));
            g.FillRectangle(dim, area);
        }

        private void DrawGrid(Graphics g, Rectangle area)
        {
            if (!ShowGrid) return;
            using var pen = new Pen(Color.FromArgb(60, 235, 225, 215));
            for (var c = 1; c < 8; c++)
            {
                int x = area.X + (int)(c / 8.0 * area.Width);
                g.DrawLine(pen, x, area.Y, x, area.Bottom);
            }
            for (var r = 1; r < 5; r++)
            {
                int y = area.Y + (int)(r / 5.0 * area.Height);
                g.DrawLine(pen, area.X, y, area.Right, y);
            }
        }

        private void DrawArrows(Graphics g, Rectangle area)
        {
            if (_maxEdge <= 0) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            int drawn = 0;
            foreach (var edge in _edges)
            {
                // Caps the arrows at 60 in list order, so the list's ordering decides which edges
                // survive the cap.
                if (drawn++ >= 60) break;

                var from = RegionCenter(edge.From, area);
                var to = RegionCenter(edge.To, area);

                // Strength is in 0..1, e.g. weight 5 of peak 10 gives 0.5: width 4px and alpha
                // 145.
                double strength = edge.Weight / _maxEdge;
                float width = (float)(1.0 + (strength * 6.0));
                int alpha = (int)(70 + (strength * 150));

                using var cap = new AdjustableArrowCap(3.5f, 4.5f);
                using var pen = new Pen(Color.FromArgb(alpha, 235, 190, 150), width)
                {
                    CustomEndCap = cap,
                    StartCap = LineCap.Round,
                };
                g.DrawLine(pen, from, to);
            }
        }

        /// <summary>A node's region index (row-major over the 8×5 grid) as its centre in client
        /// coordinates — arrows run from where you were to where you went.</summary>
        private static PointF RegionCenter(int region, Rectangle area)
        {
            // Region index is row-major over 8 columns by 5 rows, matching the grid lines drawn in
            // DrawGrid; index 13 is column 5, row 1.
            int col = region % 8;
            int row = region / 8;
            float x = area.X + (float)(((col + 0.5) / 8.0) * area.Width);
            float y = area.Y + (float)(((row + 0.5) / 5.0) * area.Height);
            return new PointF(x, y);
        }

        // ── bitmap ───────────────────────────────────────────────────────────────────────────────

        private static Bitmap BuildDwellBitmap(CursorHeatmap heatmap) =>
            BuildGridBitmap(heatmap.Dwell, heatmap.MaxDwell, DwellStops);

        private static Bitmap BuildClickBitmap(CursorHeatmap heatmap) =>
            BuildGridBitmap(heatmap.Clicks, heatmap.MaxClick, ClickStops);

        private static Bitmap BuildGridBitmap(double[,] grid, double max, (double At, Color Colour)[] stops)
        {
            // Must match the dimensions of the grids passed in, since every cell up to 192×108 is
            // read.
            const int w = CursorHeatmap.Width;
            const int h = CursorHeatmap.Height;
            var bitmap = new Bitmap(w, h);

            for (var x = 0; x < w; x++)
                for (var y = 0; y < h; y++)
                {
                    var v = grid[x, y];
                    // A cell with no weight, or a grid whose peak is zero, stays fully transparent
                    // so the wallpaper shows through; otherwise the cell is scaled against its own
                    // grid's peak, e.g. 3 of a peak 12 gives t = 0.25.
                    bitmap.SetPixel(x, y, max <= 0 || v <= 0 ? Color.Transparent : Ramp(v / max, stops));
                }

            return bitmap;
        }

        /// <summary>Piecewise-linear interpolation between the given stops.</summary>
        private static Color Ramp(double t, (double At, Color Colour)[] stops)
        {
            // Clamp first so a value above the peak or below zero lands on the end stops instead
            // of falling past the loop.
            t = t < 0 ? 0 : (t > 1 ? 1 : t);

            for (var i = 1; i < stops.Length; i++)
            {
                if (t <= stops[i].At)
                {
                    var (lowAt, lowColour) = stops[i - 1];
                    var (highAt, highColour) = stops[i];
                    // Fraction of the way between the two bracketing stops, e.g. t = 0.40 between
                    // 0.25 and 0.55 gives f = 0.5. Stops must be in ascending At order with no two
                    // equal, or this divides by zero.
                    var f = (t - lowAt) / (highAt - lowAt);
                    return Color.FromArgb(
                        Lerp(lowColour.A, highColour.A, f),
                        Lerp(lowColour.R, highColour.R, f),
                        Lerp(lowColour.G, highColour.G, f),
                        Lerp(lowColour.B, highColour.B, f));
                }
            }

            // Only reached when t is above every stop's At; with a last stop at 1.00 and the clamp
            // above, this is effectively unreachable.
            return stops[^1].Colour;
        }

        private static int Lerp(int a, int b, double f) => (int)(a + ((b - a) * f));

        private static Rectangle Letterboxed(Rectangle bounds, double aspect)
        {
            // An 8px margin on every side keeps the frame off the control edge; a control smaller
            // than 16px collapses to empty and OnPaint draws nothing further.
            bounds.Inflate(-8, -8);
            if (bounds.Width <= 0 || bounds.Height <= 0) return Rectangle.Empty;

            int w, h;
            // Panel wider than the data aspect: height is the limit, so bars go left and right;
            // otherwise bars go top and bottom. E.g. 800×400 inner at 16:9 gives 711×400 centred.
            if ((double)bounds.Width / bounds.Height > aspect)
            {
                h = bounds.Height;
                w = (int)(h * aspect);
            }
            else
            {
                w = bounds.Width;
                h = (int)(w / aspect);
            }

            return new Rectangle(bounds.X + ((bounds.Width - w) / 2), bounds.Y + ((bounds.Height - h) / 2), w, h);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dwellBitmap?.Dispose();
                _clickBitmap?.Dispose();
                _background?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
