using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Cafeina.InputProfile;

/// <summary>
/// Read-write access to the local profile database: creates the schema and applies the user's
/// privacy and category choices. Every value goes in as a parameter.
/// </summary>
internal sealed class ProfileStore : IDisposable
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS apps(app_key TEXT PRIMARY KEY, process_name TEXT NULL,
            category TEXT NOT NULL DEFAULT 'other', category_override TEXT NULL,
            share_name INTEGER NOT NULL DEFAULT 0, share_title INTEGER NOT NULL DEFAULT 0,
            last_seen_utc TEXT NULL);
        CREATE TABLE IF NOT EXISTS app_windows(id INTEGER PRIMARY KEY, session_id INTEGER NULL,
            app_key TEXT NOT NULL, started_utc TEXT NOT NULL, keystrokes INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS title_queue(id INTEGER PRIMARY KEY, captured_utc TEXT NOT NULL,
            app_key TEXT NOT NULL, title TEXT NOT NULL, approved INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS sessions(id INTEGER PRIMARY KEY, started_utc TEXT NOT NULL,
            ended_utc TEXT, keyboard_id TEXT, os_locale TEXT,
            keystroke_count INTEGER NOT NULL DEFAULT 0, mouse_samples INTEGER NOT NULL DEFAULT 0,
            click_count INTEGER NOT NULL DEFAULT 0, travel_px REAL NOT NULL DEFAULT 0,
            dwell_mean_ms REAL, dwell_std_ms REAL, flight_mean_ms REAL, flight_std_ms REAL,
            device_id TEXT, confirmed INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS motor_features(session_id INTEGER NOT NULL, feature TEXT NOT NULL,
            n INTEGER NOT NULL, sum_v REAL NOT NULL, sumsq_v REAL NOT NULL, min_v REAL, max_v REAL,
            hist TEXT NOT NULL DEFAULT '', PRIMARY KEY(session_id, feature));
        CREATE TABLE IF NOT EXISTS monitors(monitor_id TEXT PRIMARY KEY, device_name TEXT NOT NULL,
            width INTEGER NOT NULL, height INTEGER NOT NULL, dpi INTEGER NOT NULL DEFAULT 96);
        CREATE TABLE IF NOT EXISTS cursor_cells(session_id INTEGER NOT NULL, monitor TEXT NOT NULL,
            cx INTEGER NOT NULL, cy INTEGER NOT NULL, dwell REAL NOT NULL DEFAULT 0,
            flow REAL NOT NULL DEFAULT 0, click REAL NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS cursor_edges(session_id INTEGER NOT NULL, monitor TEXT NOT NULL,
            from_region INTEGER NOT NULL, to_region INTEGER NOT NULL, weight REAL NOT NULL);
        CREATE TABLE IF NOT EXISTS monitor_usage(session_id INTEGER NOT NULL, monitor TEXT NOT NULL,
            active_samples INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS dwell(session_id INTEGER NOT NULL, key TEXT NOT NULL,
            n INTEGER NOT NULL, sum_ms REAL NOT NULL, sumsq_ms REAL NOT NULL, min_ms REAL, max_ms REAL,
            hist TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS bigram_flights(session_id INTEGER NOT NULL, k1 TEXT NOT NULL,
            k2 TEXT NOT NULL, n INTEGER NOT NULL, sum_dd REAL NOT NULL, sumsq_dd REAL NOT NULL,
            hist_dd TEXT NOT NULL DEFAULT '', sum_ud REAL NOT NULL, sumsq_ud REAL NOT NULL,
            hist_ud TEXT NOT NULL DEFAULT '', n_ud INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS trigrams(session_id INTEGER NOT NULL, k1 TEXT NOT NULL,
            k2 TEXT NOT NULL, k3 TEXT NOT NULL, n INTEGER NOT NULL,
            sum_f1 REAL NOT NULL, sumsq_f1 REAL NOT NULL, hist_f1 TEXT NOT NULL DEFAULT '',
            sum_f2 REAL NOT NULL, sumsq_f2 REAL NOT NULL, hist_f2 TEXT NOT NULL DEFAULT '',
            sum_span REAL NOT NULL, sumsq_span REAL NOT NULL, hist_span TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS devices(device_id TEXT PRIMARY KEY, name TEXT NOT NULL,
            kind TEXT NOT NULL);
        """;

    private readonly SqliteConnection _connection;

    /// <summary>The native SQLite provider is registered once, before any connection opens.</summary>
    static ProfileStore() => SQLitePCL.Batteries_V2.Init();

    /// <summary>Opens (creating if needed) the database file and its folder.</summary>
    public ProfileStore(string path)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        _connection = Open(path, SqliteOpenMode.ReadWriteCreate);
    }

    /// <summary>%LOCALAPPDATA%\Cafeina\profile.db.</summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cafeina", "profile.db");

    /// <summary>
    /// An open, unpooled connection on the file; the only place connections are made, so the
    /// static constructor has always run first.
    /// </summary>
    internal static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return connection;
    }

    /// <summary>Creates every table that does not exist yet.</summary>
    public void Initialize() => Execute(Schema);

    /// <summary>Stores both share flags; a null processName keeps the stored name.</summary>
    public void SetAppSharing(string appKey, bool shareName, bool shareTitle, string? processName) => Execute(
        """
        INSERT INTO apps(app_key, process_name, share_name, share_title) VALUES($key, $name, $shareName, $shareTitle)
        ON CONFLICT(app_key) DO UPDATE SET share_name = excluded.share_name, share_title = excluded.share_title,
            process_name = COALESCE(excluded.process_name, apps.process_name)
        """,
        ("$key", appKey), ("$name", processName), ("$shareName", shareName ? 1 : 0), ("$shareTitle", shareTitle ? 1 : 0));

    /// <summary>Marks one queued title as approved.</summary>
    public void ApproveTitle(long id) =>
        Execute("UPDATE title_queue SET approved = 1 WHERE id = $id", ("$id", id));

    /// <summary>Deletes one queued title, or the whole queue when id is 0.</summary>
    public void DeleteTitles(long id)
    {
        if (id == 0)
            Execute("DELETE FROM title_queue");
        else
            Execute("DELETE FROM title_queue WHERE id = $id", ("$id", id));
    }

    /// <summary>Deletes the titles captured more than the given number of days ago.</summary>
    public void PruneTitles(int days)
    {
        string cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, days)).ToString("o", CultureInfo.InvariantCulture);
        Execute("DELETE FROM title_queue WHERE julianday(captured_utc) < julianday($cutoff)", ("$cutoff", cutoff));
    }

    /// <summary>Drops every user category override.</summary>
    public void ResetAppCategories() =>
        Execute("UPDATE apps SET category_override = NULL WHERE category_override IS NOT NULL");

    /// <summary>Sets an app's category override; null drops it.</summary>
    public void SetAppCategoryOverride(string appKey, string? category) => Execute(
        "UPDATE apps SET category_override = $category WHERE app_key = $key",
        ("$key", appKey), ("$category", category));

    public void Dispose() => _connection.Dispose();

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
