using System.Globalization;
using Cafeina.Sync;
using Microsoft.Data.Sqlite;

namespace Cafeina.InputProfile;

/// <summary>One captured application with its window and keystroke totals.</summary>
internal sealed record AppRow(string Key, string? Name, string Category, string? CategoryOverride, long Windows,
    long Keystrokes, string LastSeen, bool ShareName, bool ShareTitle);

/// <summary>One captured window title waiting for (or holding) the user's approval.</summary>
internal sealed record TitleQueueRow(long Id, string CapturedUtc, string AppKey, string AppName, string Title,
    bool Approved);

/// <summary>
/// Read-only queries over the profile database. Each call opens its own connection; a missing
/// file gives empty results and is never created.
/// </summary>
internal sealed class ProfileReader
{
    /// <summary>The drift feature keys, in the column order of GetSessionFeatureMeans.</summary>
    private static readonly string[] MeanKeys = { "dwell", "flight", "speed", "path_efficiency" };

    private readonly string _path;

    public ProfileReader() : this(ProfileStore.DefaultPath())
    {
    }

    public ProfileReader(string path) => _path = path;

    /// <summary>Every app, most recently seen first.</summary>
    public List<AppRow> GetApps() => QueryList(new List<AppRow>(), """
        SELECT a.app_key, a.process_name, a.category, a.category_override,
            (SELECT COUNT(*) FROM app_windows w WHERE w.app_key = a.app_key),
            (SELECT COALESCE(SUM(w.keystrokes), 0) FROM app_windows w WHERE w.app_key = a.app_key),
            a.last_seen_utc, a.share_name, a.share_title
        FROM apps a
        ORDER BY a.last_seen_utc IS NULL, julianday(a.last_seen_utc) DESC, a.app_key
        """, null, (r, list) => list.Add(new AppRow(r.GetString(0), Text(r, 1), r.GetString(2), Text(r, 3),
            r.GetInt64(4), r.GetInt64(5), LocalTime(Text(r, 6)), r.GetInt64(7) != 0, r.GetInt64(8) != 0)));

    /// <summary>The newest queued titles, at most limit of them.</summary>
    public List<TitleQueueRow> GetTitleQueue(int limit) => QueryList(new List<TitleQueueRow>(), """
        SELECT q.id, q.captured_utc, q.app_key, COALESCE(a.process_name, ''), q.title, q.approved
        FROM title_queue q LEFT JOIN apps a ON a.app_key = q.app_key
        ORDER BY julianday(q.captured_utc) DESC, q.id DESC
        LIMIT $limit
        """, c => c.Parameters.AddWithValue("$limit", limit),
        (r, list) => list.Add(new TitleQueueRow(r.GetInt64(0), LocalTime(r.GetString(1)), r.GetString(2),
            r.GetString(3), r.GetString(4), r.GetInt64(5) != 0)));

    /// <summary>Number of queued titles not yet approved.</summary>
    public int PendingTitleCount() => Query(0, "SELECT COUNT(*) FROM title_queue WHERE approved = 0", null,
        (r, _) => r.GetInt32(0));

    /// <summary>
    /// Motor features summed per key over the sessions started at or after sinceUtc (null: all);
    /// histograms are summed bin by bin.
    /// </summary>
    public List<MotorFeatureRow> GetMotorFeatures(DateTime? sinceUtc)
    {
        object since = DBNull.Value;
        if (sinceUtc is DateTime value)
        {
            value = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            since = value.ToString("o", CultureInfo.InvariantCulture);
        }

        return QueryList(new List<MotorFeatureRow>(), """
            SELECT m.feature, SUM(m.n), TOTAL(m.sum_v), TOTAL(m.sumsq_v), MIN(m.min_v), MAX(m.max_v),
                group_concat(m.hist, '|')
            FROM motor_features m LEFT JOIN sessions s ON s.id = m.session_id
            WHERE $since IS NULL OR julianday(s.started_utc) >= julianday($since)
            GROUP BY m.feature
            ORDER BY m.feature
            """, c => c.Parameters.AddWithValue("$since", since),
            (r, list) => list.Add(new MotorFeatureRow(r.GetString(0), r.GetInt64(1), r.GetDouble(2), r.GetDouble(3),
                Number(r, 4), Number(r, 5), SumBins((Text(r, 6) ?? "").Split('|')))));
    }

    /// <summary>Every known monitor with its summed active samples.</summary>
    public List<MonitorSummary> GetMonitors() => QueryList(new List<MonitorSummary>(), """
        SELECT m.monitor_id, m.device_name, m.width, m.height,
            (SELECT COALESCE(SUM(u.active_samples), 0) FROM monitor_usage u WHERE u.monitor = m.monitor_id)
        FROM monitors m
        ORDER BY m.monitor_id
        """, null, (r, list) => list.Add(new MonitorSummary(r.GetString(0), r.GetString(1), r.GetInt32(2),
            r.GetInt32(3), r.GetInt64(4))));

    /// <summary>Dwell and click per cell of one monitor, summed over all sessions.</summary>
    public CursorHeatmap GetHeatmap(string monitorId) => Query(new CursorHeatmap(), """
        SELECT cx, cy, TOTAL(dwell), TOTAL(click) FROM cursor_cells WHERE monitor = $monitor GROUP BY cx, cy
        """, c => c.Parameters.AddWithValue("$monitor", monitorId), (r, map) =>
        {
            long cx = r.GetInt64(0), cy = r.GetInt64(1);
            if (cx < 0 || cx >= CursorHeatmap.Width || cy < 0 || cy >= CursorHeatmap.Height)
                return map;
            int x = (int)cx, y = (int)cy;
            double dwell = r.GetDouble(2), click = r.GetDouble(3);
            map.Dwell[x, y] = dwell;
            map.Clicks[x, y] = click;
            map.MaxDwell = Math.Max(map.MaxDwell, dwell);
            map.MaxClick = Math.Max(map.MaxClick, click);
            return map;
        });

    /// <summary>Region transitions of one monitor, summed over all sessions, heaviest first.</summary>
    public List<CursorEdge> GetEdges(string monitorId) => QueryList(new List<CursorEdge>(), """
        SELECT from_region, to_region, TOTAL(weight) AS w FROM cursor_edges
        WHERE monitor = $monitor AND from_region BETWEEN 0 AND 39 AND to_region BETWEEN 0 AND 39
        GROUP BY from_region, to_region
        ORDER BY w DESC, from_region, to_region
        """, c => c.Parameters.AddWithValue("$monitor", monitorId),
        (r, list) => list.Add(new CursorEdge(r.GetInt32(0), r.GetInt32(1), r.GetDouble(2))));

    /// <summary>Clicks, cursor travel and mouse samples over all sessions.</summary>
    public MouseTotals GetMouseTotals() => Query(default(MouseTotals), """
        SELECT COALESCE(SUM(click_count), 0), TOTAL(travel_px), COALESCE(SUM(mouse_samples), 0) FROM sessions
        """, null, (r, _) => new MouseTotals(r.GetInt64(0), r.GetDouble(1), r.GetInt64(2)));

    /// <summary>
    /// A value that changes whenever the mouse or motor data changes (row counts, last rowids and
    /// totals of those tables); 0 when there is no database.
    /// </summary>
    public long DataStamp() => Query(0L, """
        SELECT (SELECT COUNT(*) FROM sessions), (SELECT MAX(rowid) FROM sessions),
            (SELECT TOTAL(mouse_samples) + TOTAL(click_count) FROM sessions),
            (SELECT COUNT(*) FROM cursor_cells), (SELECT MAX(rowid) FROM cursor_cells),
            (SELECT TOTAL(dwell) + TOTAL(click) FROM cursor_cells),
            (SELECT COUNT(*) FROM cursor_edges), (SELECT MAX(rowid) FROM cursor_edges),
            (SELECT TOTAL(weight) FROM cursor_edges),
            (SELECT COUNT(*) FROM monitors), (SELECT TOTAL(active_samples) FROM monitor_usage),
            (SELECT COUNT(*) FROM motor_features), (SELECT TOTAL(n) FROM motor_features)
        """, null, (r, _) =>
        {
            long stamp = 17;
            for (var i = 0; i < r.FieldCount; i++)
            {
                long part = r.IsDBNull(i) ? 0 : BitConverter.DoubleToInt64Bits(r.GetDouble(i));
                stamp = unchecked((stamp * 31) + part);
            }
            return stamp;
        });

    /// <summary>
    /// Per session, oldest first: dwell and flight means and, from the motor features, the
    /// speed and path-efficiency means; only the ones present.
    /// </summary>
    public List<(long Id, string StartedUtc, Dictionary<string, double> Means)> GetSessionFeatureMeans() =>
        QueryList(new List<(long, string, Dictionary<string, double>)>(), """
            SELECT s.id, s.started_utc, s.dwell_mean_ms, s.flight_mean_ms,
                (SELECT m.sum_v / m.n FROM motor_features m WHERE m.session_id = s.id AND m.feature = 'speed' AND m.n > 0),
                (SELECT m.sum_v / m.n FROM motor_features m WHERE m.session_id = s.id AND m.feature = 'path_efficiency' AND m.n > 0)
            FROM sessions s
            ORDER BY julianday(s.started_utc), s.id
            """, null, (r, list) =>
            {
                var means = new Dictionary<string, double>(StringComparer.Ordinal);
                for (var i = 0; i < MeanKeys.Length; i++)
                {
                    if (!r.IsDBNull(i + 2))
                        means[MeanKeys[i]] = r.GetDouble(i + 2);
                }
                list.Add((r.GetInt64(0), r.GetString(1), means));
            });

    /// <summary>Comma-separated bin counts as numbers; an unreadable bin counts as 0.</summary>
    internal static long[] ParseBins(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<long>();
        string[] parts = text.Split(',');
        var bins = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            bins[i] = long.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        return bins;
    }

    /// <summary>Element-wise sum of several histograms, as text; "" when none has bins.</summary>
    internal static string SumBins(IEnumerable<string> histograms)
    {
        long[] total = Array.Empty<long>();
        foreach (string text in histograms)
        {
            long[] bins = ParseBins(text);
            if (bins.Length > total.Length)
                Array.Resize(ref total, bins.Length);
            for (var i = 0; i < bins.Length; i++)
                total[i] += bins[i];
        }
        return string.Join(",", total.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static double? Number(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    /// <summary>An ISO-8601 UTC time as local "yyyy-MM-dd HH:mm"; "" when missing or unreadable.</summary>
    private static string LocalTime(string? utc) =>
        DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "";

    /// <summary>Runs one query read-only and folds its rows into the result.</summary>
    private T Query<T>(T result, string sql, Action<SqliteCommand>? bind, Func<SqliteDataReader, T, T> fold)
    {
        if (!File.Exists(_path))
            return result;
        using var connection = ProfileStore.Open(_path, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind?.Invoke(command);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result = fold(reader, result);
        return result;
    }

    private List<T> QueryList<T>(List<T> result, string sql, Action<SqliteCommand>? bind, Action<SqliteDataReader, List<T>> add) =>
        Query(result, sql, bind, (r, list) =>
        {
            add(r, list);
            return list;
        });
}
