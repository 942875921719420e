using Cafeina.Controls;
using Cafeina.InputProfile;
using Cafeina.Sync;

namespace Cafeina;

internal sealed partial class MainForm
{
    /// <summary>
    /// The first drift check waits 20 s after start, then repeats every 5 minutes.
    /// </summary>
    private static readonly TimeSpan DriftFirstDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan DriftInterval = TimeSpan.FromMinutes(5);
    /// <summary>Histogram layout of the stored bins: 40 bins each, speed from 0 in steps of 0.25
    /// diagonals/s, acceleration from 0 in steps of 25.</summary>
    private const double SpeedBinWidth = 0.25;
    private const double AccelBinWidth = 25;

    /// <summary>
    /// A cached heatmap is reused only while the store's data stamp is unchanged, keyed by monitor
    /// id.
    /// </summary>
    private readonly ProfileCache<CursorHeatmap> _heatmapCache = new();
    private System.Threading.Timer? _driftTimer;
    private bool _updateToastShown;

    /// <summary>Wires the Movement and Mouse data tabs and starts the drift and update checks.</summary>
    private void StartBackgroundWork()
    {
        _motorTab.Enter += (_, _) => RefreshMotorTab();
        _motorPeriodCombo.SelectedIndexChanged += (_, _) =>
        {
            // RefreshMotorTab and RefreshMouseTab set this flag while they refill the combos, so
            // the selection changes they cause do not trigger a second refresh.
            if (!_populatingCombos)
            {
                RefreshMotorTab();
            }
        };
        _mouseTab.Enter += (_, _) => RefreshMouseTab();
        _monitorCombo.SelectedIndexChanged += (_, _) =>
        {
            if (!_populatingCombos)
            {
                ShowHeatmap();
            }
        };
        _captureButton.Click += (_, _) => CaptureMonitorBackground();

        // This timer calls back on a thread-pool thread, which is why EvaluateDrift hands its
        // result to the form through BeginInvoke.
        _driftTimer = new System.Threading.Timer(_ => EvaluateDrift(), null, DriftFirstDelay, DriftInterval);
        // This timer ticks on the UI thread and is disposed with components. The cast to int
        // limits UpdateCheckInterval to about 24.8 days in milliseconds.
        var updateTimer = new System.Windows.Forms.Timer(components) { Interval = (int)UpdateCheckInterval.TotalMilliseconds };
        updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        updateTimer.Start();
        Shown += async (_, _) =>
        {
            // The 2 s delay lets the window appear before the first network check.
            await Task.Delay(2000);
            await CheckForUpdateAsync();
        };
        // A callback that is already running can outlive this Dispose, so EvaluateDrift checks
        // IsDisposed itself.
        FormClosed += (_, _) => _driftTimer?.Dispose();
    }

    /// <summary>
    /// The start of a Movement period as UTC: null for all time, local midnight for today.
    /// </summary>
    internal static DateTime? PeriodStart(int periodIndex, DateTime nowLocal) => periodIndex switch
    {
        1 => nowLocal.Date.ToUniversalTime(),
        2 => nowLocal.AddDays(-7).ToUniversalTime(),
        3 => nowLocal.AddDays(-30).ToUniversalTime(),
        _ => null
    };

    /// <summary>Mean and population standard deviation from a count, a sum and a sum of squares.</summary>
    internal static (double Mean, double Sd) MeanAndSd(long n, double sum, double sumsq)
    {
        // An empty feature reads as zeros instead of dividing by zero.
        if (n <= 0)
        {
            return (0, 0);
        }
        double mean = sum / n;
        // Rounding can push sumsq/n - mean² slightly below zero when all values are equal, and
        // Sqrt would then return NaN. For example, n = 2, sum = 6 and sumsq = 20 give a mean of 3
        // and an sd of √(10 − 9) = 1.
        return (mean, Math.Sqrt(Math.Max(0, sumsq / n - mean * mean)));
    }

    /// <summary>
    /// A feature with no label falls through to its raw name.
    /// </summary>
    private string MotorFeatureLabel(string feature) => feature switch
    {
        "speed" => _strings.MotorSpeed,
        "accel" => _strings.MotorAccel,
        "jerk" => _strings.MotorJerk,
        "angle" => _strings.MotorAngle,
        "turn" => _strings.MotorTurn,
        "curvature" => _strings.MotorCurvature,
        "stroke" => _strings.MotorStroke,
        "path_efficiency" => _strings.MotorEfficiency,
        "micro" => _strings.MotorMicro,
        "pause" => _strings.MotorPause,
        "click_interval" => _strings.MotorClickInterval,
        "click_velocity" => _strings.MotorClickVelocity,
        "onset" => _strings.MotorOnset,
        _ => feature
    };

    private void RefreshMotorTab()
    {
        List<MotorFeatureRow> rows;
        try
        {
            rows = new ProfileReader().GetMotorFeatures(PeriodStart(_motorPeriodCombo.SelectedIndex, DateTime.Now));
        }
        catch
        {
            // A read failure shows an empty table and the empty-profile hint.
            rows = new();
        }

        _motorGrid.Rows.Clear();
        long samples = 0;
        foreach (var row in rows)
        {
            var (mean, sd) = MeanAndSd(row.N, row.SumV, row.SumsqV);
            _motorGrid.Rows.Add(MotorFeatureLabel(row.Feature), row.N.ToString("N0"), mean.ToString("0.###"),
                sd.ToString("0.###"), row.MinV?.ToString("0.###") ?? "", row.MaxV?.ToString("0.###") ?? "");
            samples += row.N;
        }
        _motorStatusLabel.Text = rows.Count > 0 ? string.Format(_strings.MotorTotalsFmt, rows.Count, samples) : _strings.ProfileEmptyHint;
        // A missing speed or accel row parses as "", and the histogram origin is 0 to match the
        // stored layout.
        _speedHistogram.SetData(ProfileReader.ParseBins(rows.FirstOrDefault(r => r.Feature == "speed")?.Hist ?? ""), 0, SpeedBinWidth);
        _accelHistogram.SetData(ProfileReader.ParseBins(rows.FirstOrDefault(r => r.Feature == "accel")?.Hist ?? ""), 0, AccelBinWidth);

        // These are the parameters last refreshed by CheckForUpdateAsync.
        var parameters = ExtractionParamsClient.LoadCached();
        _motorParamsLabel.Text = string.Format(_strings.MotorParamsFmt, parameters.Version, parameters.MovementPauseMs, parameters.MicroCorrectionDeg);
    }

    private void RefreshMouseTab()
    {
        // The previous choice is captured before the items are cleared so it can be found again by
        // id.
        string? previous = (_monitorCombo.SelectedItem as MonitorItem)?.Id;
        List<MonitorSummary> monitors;
        MouseTotals totals;
        try
        {
            var reader = new ProfileReader();
            monitors = reader.GetMonitors();
            totals = reader.GetMouseTotals();
        }
        catch
        {
            monitors = new();
            totals = default;
        }

        _populatingCombos = true;
        _monitorCombo.Items.Clear();
        foreach (var monitor in monitors)
        {
            _monitorCombo.Items.Add(new MonitorItem(monitor.Id, $"{monitor.Name} ({monitor.Width}×{monitor.Height})",
                monitor.Height > 0 ? (double)monitor.Width / monitor.Height : 16.0 / 9.0));
        }
        int index = monitors.FindIndex(m => m.Id == previous);
        // If the old monitor is gone, the first one is selected, or none when the list is empty.
        _monitorCombo.SelectedIndex = index >= 0 ? index : (monitors.Count > 0 ? 0 : -1);
        _populatingCombos = false;

        _mouseStatusLabel.Text = totals.MouseSamples > 0 || totals.Clicks > 0
            ? string.Format(_strings.MouseTotalsFmt, totals.Clicks, FormatTravel(totals.TravelPx))
            : _strings.ProfileEmptyHint;
        // The guarded combo event did not fire, so the heatmap is drawn here explicitly.
        ShowHeatmap();
    }

    private void ShowHeatmap()
    {
        if (_monitorCombo.SelectedItem is not MonitorItem monitor)
        {
            _heatmapView.SetData(new CursorHeatmap(), Array.Empty<CursorEdge>(), 16.0 / 9.0);
            return;
        }
        try
        {
            var reader = new ProfileReader();
            long stamp = reader.DataStamp();
            if (!_heatmapCache.TryGet(monitor.Id, stamp, out var heatmap))
            {
                // Only the heatmap is cached, while the edges are read on every call.
                heatmap = reader.GetHeatmap(monitor.Id);
                _heatmapCache.Set(monitor.Id, stamp, heatmap);
            }
            _heatmapView.SetData(heatmap, reader.GetEdges(monitor.Id), monitor.Aspect);
        }
        catch
        {
            _heatmapView.SetData(new CursorHeatmap(), Array.Empty<CursorEdge>(), monitor.Aspect);
        }
    }

    /// <summary>Cursor travel in pixels as a distance, at 96 pixels to the inch.</summary>
    private static string FormatTravel(double travelPx)
    {
        // 96 px is one inch, or 0.0254 m. For example, 96,000 px is 25.4 m, and about 3,779,528 px
        // is 1 km.
        double metres = travelPx / 96 * 0.0254;
        return metres >= 1000 ? $"{metres / 1000:0.00} km" : $"{metres:0.0} m";
    }

    private void CaptureMonitorBackground()
    {
        var id = (_monitorCombo.SelectedItem as MonitorItem)?.Id ?? "";
        // An empty id skips the match and falls back to the primary screen.
        var screen = Screen.AllScreens.FirstOrDefault(s => id.Length > 0 && s.DeviceName.EndsWith(id, StringComparison.OrdinalIgnoreCase))
            ?? Screen.PrimaryScreen;
        if (screen is null)
        {
            return;
        }
        try
        {
            var bounds = screen.Bounds;
            var image = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(image))
            {
                // The bounds are in virtual-desktop coordinates, so a secondary monitor is copied
                // from its own offset.
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            _heatmapView.Background = image;
        }
        catch
        {
            // A screen that cannot be copied leaves the background as it was.
        }
    }

    /// <summary>Runs on the timer's thread: scores the newest session and hands the score to the form.</summary>
    private void EvaluateDrift()
    {
        // Drift scoring stays off when the profile is disabled, and it stops once the form is
        // gone.
        if (!_inputProfileEnabled || IsDisposed)
        {
            return;
        }
        DriftScore score;
        try
        {
            score = DriftEvaluator.Evaluate(new ProfileReader());
        }
        catch
        {
            // A failed evaluation is skipped silently, and the next tick tries again.
            return;
        }
        try
        {
            BeginInvoke(new Action(() =>
            {
                // Both calls run on the UI thread, so they can set label text.
                HandleDriftEvaluated(score);
                ShowDriftBaseline();
            }));
        }
        catch (InvalidOperationException)
        {
            // The window is closing or has no handle yet; the next tick tries again.
        }
    }

    private void ShowDriftBaseline()
    {
        // The arm order matters. A signal wins, then any result with enough baseline sessions, and
        // a null or short baseline shows "building".
        _driftBaselineLabel.Text = _lastDrift switch
        {
            { HasSignal: true } drift => string.Format(_strings.DriftCurrentFmt, drift.BaselineSessions, drift.Sigma),
            { } drift when drift.BaselineSessions >= DriftEvaluator.MinBaselineSessions => string.Format(_strings.DriftBaselineReady, drift.BaselineSessions),
            _ => string.Format(_strings.DriftBaselineBuilding, DriftEvaluator.MinBaselineSessions)
        };
    }

    /// <summary>
    /// Refreshes the extraction parameters, then shows a newer release as a link in the header and,
    /// once, as a toast. An empty server address checks nothing.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        if (string.IsNullOrWhiteSpace(_serverUrl))
        {
            return;
        }
        // The parameters refresh before the release check, so the Movement tab reads newer values
        // even when there is no update.
        await ExtractionParamsClient.RefreshAsync(_serverUrl);
        var release = await ReleaseCheck.CheckForUpdateAsync(_serverUrl);
        if (release is null || IsDisposed)
        {
            return;
        }
        // Every caller runs on the UI thread, so controls are set directly here.
        _updateLink.Text = string.Format(_strings.UpdateAvailableFmt, release.Version);
        _updateLink.Tag = release.Url;
        _updateLink.Visible = true;
        // The link is updated on every check, but the toast appears only once per run.
        if (!_updateToastShown)
        {
            _updateToastShown = true;
            ToastForm.Show(this, _strings.UpdateBalloonTitle, string.Format(_strings.UpdateBalloonBody, release.Version), Accent, 6000);
        }
    }
}
