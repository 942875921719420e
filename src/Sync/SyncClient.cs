using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Cafeina.InputProfile;
using Microsoft.Data.Sqlite;

namespace Cafeina.Sync;

/// <summary>
/// Sends the unconfirmed sessions of the local profile database to the research server, or
/// writes them to export packages, and manages the participant's server account. Every failure
/// comes back as a result with error text; nothing here throws to the caller.
/// </summary>
internal sealed class SyncClient
{
    /// <summary>Version of the SessionUpload layout.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Estimated on-disk size of one cursor_cells row (record, rowid and b-tree cell overhead);
    /// a fixed estimate rather than a dbstat measurement.
    /// </summary>
    private const long CursorRowBytes = 48;

    /// <summary>Confirmed sessions started before $cutoff: the ones whose cursor cells may go.</summary>
    private const string OldConfirmed =
        "SELECT id FROM sessions WHERE confirmed = 1 AND julianday(started_utc) < julianday($cutoff)";

    private static readonly string AppVersion =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    private readonly string _dbPath;
    private readonly string _serverUrl;
    private readonly string _apiKey;
    private readonly ResearchIdentity _identity;
    private readonly string _displayLabel;
    private readonly ConsentInfo _consent;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public SyncClient(string dbPath, string serverUrl, string apiKey, ResearchIdentity identity, string displayLabel,
        ConsentInfo consent)
    {
        _dbPath = dbPath;
        _serverUrl = (serverUrl ?? "").TrimEnd('/');
        _apiKey = apiKey ?? "";
        _identity = identity;
        _displayLabel = displayLabel ?? "";
        _consent = consent;
    }

    /// <summary>Number of sessions not yet confirmed by the server; 0 when the database cannot be read.</summary>
    public int PendingCount()
    {
        try
        {
            if (!File.Exists(_dbPath)) return 0;
            using var db = Open(_dbPath);
            return (int)Scalar(db, "SELECT COUNT(*) FROM sessions WHERE confirmed = 0");
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>One upload per unconfirmed session, by id; empty when the database cannot be read.</summary>
    public List<SessionUpload> BuildPending()
    {
        try
        {
            return Build();
        }
        catch
        {
            return new List<SessionUpload>();
        }
    }

    /// <summary>
    /// Reconciles with the server, uploads every pending session (each accepted one is marked
    /// confirmed), then sends the consent records. Error holds the last HTTP error, or the
    /// exception message when the server could not be reached.
    /// </summary>
    public async Task<SyncResult> SyncAsync(CancellationToken cancel = default)
    {
        int uploaded = 0, failed = 0, pendingBefore = 0;
        string? error = null;
        try
        {
            await ReconcileAsync(cancel).ConfigureAwait(false);
            List<SessionUpload> pending = Build();
            pendingBefore = pending.Count;
            foreach (SessionUpload upload in pending)
            {
                var (ok, _, httpError) = await SendAsync(HttpMethod.Post, "/v1/sessions", upload, true, cancel)
                    .ConfigureAwait(false);
                if (ok)
                {
                    MarkConfirmed(upload.ClientSessionId);
                    uploaded++;
                }
                else
                {
                    failed++;
                    error = httpError;
                }
            }
            string user = _identity.ParticipantId;
            var consents = await SendAsync(HttpMethod.Post, "/v1/consents",
                new ConsentUpload(user, ConsentLog.ReadAll(user)), true, cancel).ConfigureAwait(false);
            if (!consents.Ok) error = consents.Error;
        }
        catch (Exception ex)
        {
            // Whatever was not accepted before the failure counts as failed.
            failed = pendingBefore - uploaded;
            error = Describe(ex, cancel);
        }
        return new SyncResult(uploaded, failed, pendingBefore, error);
    }

    /// <summary>
    /// Marks the sessions the server already holds (id up to its watermark) as confirmed and
    /// returns how many were newly marked; 0 on any failure.
    /// </summary>
    public async Task<int> ReconcileAsync(CancellationToken cancel = default)
    {
        try
        {
            var (ok, body, _) = await SendAsync(HttpMethod.Get,
                "/v1/watermarks?user=" + Uri.EscapeDataString(_identity.ParticipantId), null, true, cancel)
                .ConfigureAwait(false);
            WatermarkResponse? mark = ok ? JsonSerializer.Deserialize<WatermarkResponse>(body) : null;
            if (mark is null || mark.MaxClientSessionId <= 0) return 0;
            using var db = Open(_dbPath);
            return Execute(db, "UPDATE sessions SET confirmed = 1 WHERE confirmed = 0 AND id <= $max",
                ("$max", mark.MaxClientSessionId));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Writes the pending sessions as package-N-of-M.json files into a new folder under
    /// parentFolder. Sessions stay pending; the access key is never written.
    /// </summary>
    public ExportResult Export(string parentFolder, int sessionsPerFile = 50)
    {
        string folder = "";
        int files = 0;
        long bytes = 0;
        try
        {
            List<SessionUpload> pending = Build();
            if (pending.Count == 0) return new ExportResult(0, 0, 0, "", null);
            int per = Math.Max(1, sessionsPerFile);
            int chunks = (pending.Count + per - 1) / per;
            string stem = Path.Combine(parentFolder,
                "cafeina-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            folder = stem;
            for (int n = 2; Directory.Exists(folder) || File.Exists(folder); n++) folder = stem + "-" + n;
            Directory.CreateDirectory(folder);
            string exportedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            for (int chunk = 1; chunk <= chunks; chunk++)
            {
                var envelope = new PackageEnvelope("cafeina-package", 1, _identity.ParticipantId, _displayLabel,
                    _identity.DeletionSecretHash, AppVersion, exportedUtc, chunk, chunks,
                    pending.Skip((chunk - 1) * per).Take(per).ToList());
                string path = Path.Combine(folder, $"package-{chunk}-of-{chunks}.json");
                File.WriteAllText(path, JsonSerializer.Serialize(envelope), new UTF8Encoding(false));
                bytes += new FileInfo(path).Length;
                files++;
            }
            return new ExportResult(pending.Count, files, bytes, folder, null);
        }
        catch (Exception ex)
        {
            return new ExportResult(0, files, bytes, folder, ex.Message);
        }
    }

    /// <summary>Asks the server to delete everything this participant uploaded (proved by the deletion secret).</summary>
    public async Task<DeleteResult> DeleteAsync(CancellationToken cancel = default)
    {
        try
        {
            var (ok, body, error) = await SendAsync(HttpMethod.Post, "/v1/delete",
                new DeleteRequest(_identity.ParticipantId, _identity.DeletionSecret), false, cancel)
                .ConfigureAwait(false);
            if (!ok) return new DeleteResult(false, 0, error);
            DeleteResponse? response = JsonSerializer.Deserialize<DeleteResponse>(body);
            return response is null
                ? new DeleteResult(false, 0, "The server sent no answer.")
                : new DeleteResult(response.Ok, response.Deleted, null);
        }
        catch (Exception ex)
        {
            return new DeleteResult(false, 0, Describe(ex, cancel));
        }
    }

    /// <summary>Registers the public alias of this participant; null on success, else the error text.</summary>
    public async Task<string?> RegisterAliasAsync(string alias, CancellationToken cancel = default)
    {
        try
        {
            var (ok, _, error) = await SendAsync(HttpMethod.Post, "/v1/alias",
                new { UserKey = _identity.ParticipantId, Alias = alias }, true, cancel).ConfigureAwait(false);
            return ok ? null : error;
        }
        catch (Exception ex)
        {
            return Describe(ex, cancel);
        }
    }

    /// <summary>
    /// Cursor cells of confirmed sessions started more than keepDays days ago (keepDays 0: none),
    /// with their estimated size (a fixed CursorRowBytes per row); (0, 0) when unreadable.
    /// </summary>
    public static (long Rows, long Bytes) PrunableHistory(string dbPath, int keepDays)
    {
        try
        {
            if (keepDays <= 0 || !File.Exists(dbPath)) return (0, 0);
            using var db = Open(dbPath);
            long rows = Scalar(db, $"SELECT COUNT(*) FROM cursor_cells WHERE session_id IN ({OldConfirmed})",
                ("$cutoff", Cutoff(keepDays)));
            return (rows, rows * CursorRowBytes);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Deletes the cursor cells PrunableHistory counts (confirmed sessions only), then compacts
    /// the file. Returns rows removed, sessions touched and bytes the file shrank by.
    /// </summary>
    public static (long Rows, int Sessions, long Bytes) FreeHistory(string dbPath, int keepDays)
    {
        if (keepDays <= 0 || !File.Exists(dbPath)) return (0, 0, 0);
        long before = new FileInfo(dbPath).Length;
        long rows;
        int sessions;
        using (var db = Open(dbPath))
        {
            string cutoff = Cutoff(keepDays);
            sessions = (int)Scalar(db,
                $"SELECT COUNT(DISTINCT session_id) FROM cursor_cells WHERE session_id IN ({OldConfirmed})",
                ("$cutoff", cutoff));
            rows = Execute(db, $"DELETE FROM cursor_cells WHERE session_id IN ({OldConfirmed})", ("$cutoff", cutoff));
            try
            {
                if (rows > 0) Execute(db, "VACUUM");
            }
            catch (SqliteException)
            {
                // A busy database keeps its size; the rows are gone all the same.
            }
        }
        return (rows, sessions, Math.Max(0, before - new FileInfo(dbPath).Length));
    }

    /// <summary>Reads every unconfirmed session with all its rows; throws when the database cannot be read.</summary>
    private List<SessionUpload> Build()
    {
        var uploads = new List<SessionUpload>();
        if (!File.Exists(_dbPath)) return uploads;
        using var db = Open(_dbPath);
        var sessions = Rows(db, """
            SELECT id, started_utc, ended_utc, keyboard_id, os_locale, keystroke_count, mouse_samples, click_count,
                travel_px, dwell_mean_ms, dwell_std_ms, flight_mean_ms, flight_std_ms, device_id
            FROM sessions WHERE confirmed = 0 ORDER BY id
            """, null, r => (Id: r.GetInt64(0), Meta: new SessionMeta(Str(r, 1), StrN(r, 2), StrN(r, 3), StrN(r, 4),
            Long(r, 5), Long(r, 6), Long(r, 7), Dbl(r, 8), DblN(r, 9), DblN(r, 10), DblN(r, 11), DblN(r, 12),
            StrN(r, 13))));
        int paramsVersion = ExtractionParamsClient.LoadCached().Version;
        foreach (var (id, meta) in sessions)
        {
            uploads.Add(new SessionUpload(
                _identity.ParticipantId,
                _displayLabel,
                _identity.DeletionSecretHash,
                _consent,
                id,
                SchemaVersion,
                AppVersion,
                paramsVersion,
                meta,
                Rows(db, "SELECT key, n, sum_ms, sumsq_ms, min_ms, max_ms, hist FROM dwell WHERE session_id = $id ORDER BY rowid",
                    id, r => new DwellRow(Str(r, 0), Long(r, 1), Dbl(r, 2), Dbl(r, 3), DblN(r, 4), DblN(r, 5), Str(r, 6))),
                Rows(db, """
                    SELECT feature, n, sum_v, sumsq_v, min_v, max_v, hist FROM motor_features WHERE session_id = $id
                    ORDER BY rowid
                    """, id, r => new MotorFeatureRow(Str(r, 0), Long(r, 1), Dbl(r, 2), Dbl(r, 3), DblN(r, 4), DblN(r, 5),
                    Str(r, 6))),
                Rows(db, """
                    SELECT k1, k2, n, sum_dd, sumsq_dd, hist_dd, sum_ud, sumsq_ud, hist_ud, n_ud FROM bigram_flights
                    WHERE session_id = $id ORDER BY rowid
                    """, id, r => new BigramFlightRow(Str(r, 0), Str(r, 1), Long(r, 2), Dbl(r, 3), Dbl(r, 4), Str(r, 5),
                    Dbl(r, 6), Dbl(r, 7), Str(r, 8), Long(r, 9))),
                Rows(db, """
                    SELECT k1, k2, k3, n, sum_f1, sumsq_f1, hist_f1, sum_f2, sumsq_f2, hist_f2, sum_span, sumsq_span,
                        hist_span
                    FROM trigrams WHERE session_id = $id ORDER BY rowid
                    """, id, r => new TrigramRow(Str(r, 0), Str(r, 1), Str(r, 2), Long(r, 3), Dbl(r, 4), Dbl(r, 5),
                    Str(r, 6), Dbl(r, 7), Dbl(r, 8), Str(r, 9), Dbl(r, 10), Dbl(r, 11), Str(r, 12))),
                Rows(db, "SELECT monitor, cx, cy, dwell, flow, click FROM cursor_cells WHERE session_id = $id ORDER BY rowid",
                    id, r => new CursorRow(Str(r, 0), (int)Long(r, 1), (int)Long(r, 2), Dbl(r, 3), Dbl(r, 4), Dbl(r, 5))),
                Rows(db, """
                    SELECT monitor, from_region, to_region, weight FROM cursor_edges WHERE session_id = $id ORDER BY rowid
                    """, id, r => new EdgeRow(Str(r, 0), (int)Long(r, 1), (int)Long(r, 2), Dbl(r, 3))),
                Rows(db, """
                    SELECT monitor_id, device_name, width, height, dpi FROM monitors
                    WHERE monitor_id IN (SELECT monitor FROM cursor_cells WHERE session_id = $id
                        UNION SELECT monitor FROM monitor_usage WHERE session_id = $id)
                    ORDER BY monitor_id
                    """, id, r => new MonitorRow(Str(r, 0), Str(r, 1), (int)Long(r, 2), (int)Long(r, 3), (int)Long(r, 4))),
                Rows(db, "SELECT monitor, active_samples FROM monitor_usage WHERE session_id = $id ORDER BY rowid",
                    id, r => new UsageRow(Str(r, 0), Long(r, 1))),
                Rows(db, """
                    SELECT d.device_id, d.name, d.kind FROM devices d JOIN sessions s ON s.device_id = d.device_id
                    WHERE s.id = $id
                    """, id, r => new DeviceRow(Str(r, 0), Str(r, 1), Str(r, 2))),
                Rows(db, """
                    SELECT w.app_key, COALESCE(NULLIF(a.category_override, ''), a.category, 'other'), w.keystrokes
                    FROM app_windows w LEFT JOIN apps a ON a.app_key = w.app_key
                    WHERE w.session_id = $id ORDER BY w.id
                    """, id, r => new WindowRow(Str(r, 0), Str(r, 1), Long(r, 2))),
                Rows(db, """
                    SELECT app_key, COALESCE(NULLIF(category_override, ''), category, 'other'),
                        NULLIF(category_override, '') IS NOT NULL, CASE WHEN share_name = 1 THEN process_name END
                    FROM apps WHERE app_key IN (SELECT app_key FROM app_windows WHERE session_id = $id)
                    ORDER BY app_key
                    """, id, r => new AppInfoRow(Str(r, 0), Str(r, 1), Long(r, 2) != 0, StrN(r, 3))),
                Rows(db, """
                    SELECT q.app_key, q.captured_utc, q.title FROM title_queue q JOIN apps a ON a.app_key = q.app_key
                    WHERE q.approved = 1 AND a.share_title = 1
                        AND q.app_key IN (SELECT app_key FROM app_windows WHERE session_id = $id)
                        AND EXISTS (SELECT 1 FROM sessions s WHERE s.id = $id
                            AND julianday(q.captured_utc) >= julianday(s.started_utc)
                            AND (s.ended_utc IS NULL OR julianday(q.captured_utc) <= julianday(s.ended_utc)))
                    ORDER BY q.id
                    """, id, r => new TitleRow(Str(r, 0), Str(r, 1), Str(r, 2)))));
        }
        return uploads;
    }

    private void MarkConfirmed(long sessionId)
    {
        using var db = Open(_dbPath);
        Execute(db, "UPDATE sessions SET confirmed = 1 WHERE id = $id", ("$id", sessionId));
    }

    /// <summary>Sends one request (JSON body when given, access key when keyed); Error is "HTTP nnn ..." on a non-2xx answer.</summary>
    private async Task<(bool Ok, string Body, string Error)> SendAsync(HttpMethod method, string path, object? body,
        bool keyed, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, _serverUrl + path);
        if (keyed) request.Headers.Add("X-Api-Key", _apiKey);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8,
                "application/json");
        }
        using HttpResponseMessage response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return (true, text, "");
        string detail = text.Trim();
        if (detail.Length > 200) detail = detail.Substring(0, 200);
        return (false, text, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" + (detail.Length > 0 ? ": " + detail : ""));
    }

    /// <summary>The innermost exception message; a timeout says so instead of "task canceled".</summary>
    private static string Describe(Exception ex, CancellationToken cancel) =>
        ex is OperationCanceledException && !cancel.IsCancellationRequested
            ? "The server did not answer within 20 seconds."
            : ex.GetBaseException().Message;

    private static string Cutoff(int keepDays) =>
        DateTime.UtcNow.AddDays(-keepDays).ToString("o", CultureInfo.InvariantCulture);

    /// <summary>A read-write connection on an existing profile file.</summary>
    private static SqliteConnection Open(string path) => ProfileStore.Open(path, SqliteOpenMode.ReadWrite);

    private static SqliteCommand Command(SqliteConnection db, string sql, (string Name, object Value)[] parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static int Execute(SqliteConnection db, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(db, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection db, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(db, sql, parameters);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>Maps every row of a query; $id is bound to sessionId when one is given.</summary>
    private static List<T> Rows<T>(SqliteConnection db, string sql, long? sessionId, Func<SqliteDataReader, T> map)
    {
        using var command = Command(db, sql,
            sessionId is long id ? new (string, object)[] { ("$id", id) } : Array.Empty<(string, object)>());
        using var reader = command.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(map(reader));
        return list;
    }

    private static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    private static string? StrN(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static long Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);

    private static double Dbl(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);

    private static double? DblN(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
}
