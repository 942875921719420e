using System.Globalization;
using Cafeina.InputProfile;
using Cafeina.Services;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

public class MovementMouseTests
{
    /// <summary>
    /// The profile database path and the query go to sqlite3 as two quoted arguments. Output is
    /// trimmed so the trailing newline does not spoil parsing.
    /// </summary>
    private static string Sql(string query) =>
        Run("sqlite3", $"\"{ProfileStore.DefaultPath()}\" \"{query}\"").Trim();

    /// <summary>
    /// DoEvents lets the tab-change handlers run before the test reads that tab's controls.
    /// </summary>
    private static void Enter(MainForm form, string tab)
    {
        Field<TabControl>(form, "_tabControl").SelectedTab = Field<TabPage>(form, tab);
        Application.DoEvents();
    }

    [Fact]
    public void Movement_grid_shows_each_feature_of_the_chosen_period()
    {
        using var form = NewForm();
        Enter(form, "_motorTab");
        var status = Field<Label>(form, "_motorStatusLabel");
        Assert.Equal(Localization.EnUs.ProfileEmptyHint, status.Text);

        // Seed runs after the tab first showed empty data. Leaving the tab and coming back makes
        // it read the seeded rows.
        Seed();
        Enter(form, "_arrangeTab");
        Enter(form, "_motorTab");
        // Index 2 is the seven-day period, so it matches PeriodStart(2) and the '-7 days' filter
        // in the query below.
        Field<ComboBox>(form, "_motorPeriodCombo").SelectedIndex = 2;
        var grid = Field<DataGridView>(form, "_motorGrid");
        Assert.Equal(13, grid.Rows.Count);
        var speed = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == Localization.EnUs.MotorSpeed);
        long expected = long.Parse(Sql("SELECT sum(n) FROM motor_features f JOIN sessions s ON s.id = f.session_id " +
            "WHERE feature = 'speed' AND julianday(s.started_utc) >= julianday('now', '-7 days')"));
        Assert.Equal(expected.ToString("N0"), speed.Cells[1].Value);
        Assert.NotEqual(Localization.EnUs.ProfileEmptyHint, status.Text);

        var bins = Field<long[]>(Field<MotorHistogramView>(form, "_accelHistogram"), "_bins");
        Assert.Equal(40, bins.Length);
        Assert.True(bins.Sum() > 0);
        Assert.StartsWith("Extraction params v3", Field<Label>(form, "_motorParamsLabel").Text);
    }

    [Fact]
    public void Mouse_tab_sums_the_chosen_monitors_cells_until_the_data_changes()
    {
        using var form = NewForm();
        Seed();
        Enter(form, "_mouseTab");
        var combo = Field<ComboBox>(form, "_monitorCombo");
        Assert.Equal(2, combo.Items.Count);
        combo.SelectedIndex = 1;
        Assert.StartsWith("\\\\.\\DISPLAY2 (2560×1440)", combo.Text);

        var cache = Field<ProfileCache<CursorHeatmap>>(form, "_heatmapCache");
        double peak = double.Parse(Sql("SELECT max(d) FROM (SELECT sum(dwell) d FROM cursor_cells WHERE monitor = 'DISPLAY2' GROUP BY cx, cy)"), CultureInfo.InvariantCulture);
        Assert.True(cache.TryGet("DISPLAY2", new ProfileReader().DataStamp(), out var heatmap));
        Assert.Equal(peak, heatmap.MaxDwell, 6);
        Assert.True(Field<bool>(Field<HeatmapView>(form, "_heatmapView"), "_hasData"));
        Assert.Equal(long.Parse(Sql("SELECT sum(click_count) FROM sessions")).ToString("N0"),
            Field<Label>(form, "_mouseStatusLabel").Text.Split(' ')[0]);

        // The extra cell changes the data stamp. Switching monitors away and back must then miss
        // the cache and load the new 1e9 peak.
        Sql("INSERT INTO cursor_cells(session_id, monitor, cx, cy, dwell) VALUES (7, 'DISPLAY2', 3, 3, 1e9)");
        combo.SelectedIndex = 0;
        combo.SelectedIndex = 1;
        Assert.True(cache.TryGet("DISPLAY2", new ProfileReader().DataStamp(), out heatmap));
        Assert.Equal(1e9, heatmap.MaxDwell, 0);
    }

    [Fact]
    public void Periods_start_at_local_midnight_or_days_back_and_all_time_has_no_start()
    {
        // Example at 15:30 on 10 March: "today" starts at 00:00 that day. Periods 2 and 3 start at
        // 15:30 seven and thirty days earlier, not at midnight. All starts are in UTC.
        var now = new DateTime(2026, 3, 10, 15, 30, 0, DateTimeKind.Local);
        Assert.Null(MainForm.PeriodStart(0, now));
        Assert.Equal(new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), MainForm.PeriodStart(1, now));
        Assert.Equal(now.AddDays(-7).ToUniversalTime(), MainForm.PeriodStart(2, now));
        Assert.Equal(now.AddDays(-30).ToUniversalTime(), MainForm.PeriodStart(3, now));
    }

    [Fact]
    public void Mean_and_deviation_come_from_count_sum_and_sum_of_squares()
    {
        // n=2, sum=10, sum of squares=52: the mean is 5, the variance is 52/2 − 5² = 1, and the
        // deviation is 1.
        Assert.Equal((5d, 1d), MainForm.MeanAndSd(2, 10, 52));
        Assert.Equal((0d, 0d), MainForm.MeanAndSd(0, 0, 0));
        // A sum of squares below the squared mean gives no deviation rather than NaN.
        Assert.Equal(0d, MainForm.MeanAndSd(1, 0.1, 0.0099).Sd);
    }

    [Fact]
    public void Histogram_bins_are_summed_across_sessions()
    {
        // A shorter list counts as zeros past its end: 1+1, 2+1, 3+0. An unreadable item parses as
        // 0 and keeps its position.
        Assert.Equal("2,3,3", ProfileReader.SumBins(new[] { "1,2,3", "1,1" }));
        Assert.Equal(new long[] { 4, 0, 6 }, ProfileReader.ParseBins("4,x,6"));
        Assert.Empty(ProfileReader.ParseBins(""));
    }
}
