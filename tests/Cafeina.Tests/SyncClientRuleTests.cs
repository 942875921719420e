using System.IO;
using System.Text.Json;
using Cafeina.InputProfile;
using Cafeina.Sync;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

/// <summary>The sync client's rules, on the seeded profile and the research server stand-in.</summary>
public sealed class SyncClientRuleTests : IDisposable
{
    private const string Chrome = "f8130c7aa6e824198c00e036314ba22d";
    private readonly ResearchServer _server = new();
    private readonly string _db;
    private readonly ResearchIdentity _identity;

    public SyncClientRuleTests()
    {
        string folder = CleanData();
        Seed();
        _db = ProfileStore.DefaultPath();
        _identity = ResearchIdentity.LoadOrCreate(Path.Combine(folder, "identity.json"));
    }

    public void Dispose() => _server.Dispose();

    private SyncClient Client(ResearchIdentity? identity = null) =>
        new(_db, _server.Url, ResearchServer.Key, identity ?? _identity, "", new ConsentInfo("1.0", "", "1.0"));

    private string Sql(string query) => Run("sqlite3", $"\"{_db}\" \"{query}\"").Trim();

    [Fact]
    public void Only_names_and_approved_titles_the_user_allowed_leave()
    {
        // During session 7: an approved and a waiting title of chrome (titles allowed) and an
        // approved one of code (titles not allowed).
        Sql("INSERT INTO title_queue(captured_utc, app_key, title, approved) VALUES " +
            "(strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-30 minutes'), 'f8130c7aa6e824198c00e036314ba22d', 'A', 1), " +
            "(strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-30 minutes'), 'f8130c7aa6e824198c00e036314ba22d', 'B', 0), " +
            "(strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-30 minutes'), 'c188815aeb13d07cd9d409c027563e3f', 'C', 1)");
        var uploads = Client().BuildPending();
        Assert.Equal(new[] { "A" }, uploads.Single(u => u.ClientSessionId == 7).Titles.Select(t => t.Title));
        Assert.Equal(new long[] { 3, 4, 5, 6, 7 }, uploads.Select(u => u.ClientSessionId));
        var apps = uploads.SelectMany(u => u.Apps).ToList();
        Assert.Contains(apps, a => a.Name == "chrome.exe");
        Assert.All(apps.Where(a => a.Name != null), a =>
            Assert.Equal("1", Sql($"SELECT share_name FROM apps WHERE app_key = '{a.AppKey}'")));
        Assert.Contains(apps, a => a.Name == null);
        var titles = uploads.SelectMany(u => u.Titles).ToList();
        Assert.All(titles, t => Assert.Equal(Chrome, t.AppKey));
        Assert.Equal(titles.Count, titles.Select(t => t.Title).Distinct().Count());
    }

    [Fact]
    public async Task Sessions_the_server_holds_up_to_its_watermark_are_confirmed_and_not_sent_again()
    {
        var first = await Client().SyncAsync();
        Assert.Equal(5, first.Uploaded);
        Sql("UPDATE sessions SET confirmed = 0; INSERT INTO sessions(id, started_utc) VALUES (8, '2026-01-01T00:00:00Z')");
        Assert.Equal(7, await Client().ReconcileAsync());
        Assert.Equal(1, Client().PendingCount());
        var second = await Client().SyncAsync();
        Assert.Equal(1, second.Uploaded);
    }

    [Fact]
    public async Task Delete_is_refused_with_a_wrong_secret_and_erases_with_the_right_one()
    {
        await Client().SyncAsync();
        string otherPath = Path.Combine(Path.GetDirectoryName(_db)!, "other.json");
        File.WriteAllText(otherPath, JsonSerializer.Serialize(new { ParticipantId = _identity.ParticipantId, DeletionSecret = new string('a', 64), AppSalt = _identity.AppSalt }));
        var refused = await Client(ResearchIdentity.LoadOrCreate(otherPath)).DeleteAsync();
        Assert.False(refused.Ok);
        Assert.Contains("403", refused.Error);
        Assert.Equal(5, Directory.GetFiles(Path.Combine(_server.DataFolder, "uploads", _identity.ParticipantId)).Length);

        var erased = await Client().DeleteAsync();
        Assert.True(erased.Ok);
        Assert.Equal(5, erased.Deleted);
    }

    [Fact]
    public void Export_splits_the_pending_sessions_into_numbered_chunks()
    {
        var result = Client().Export(Path.Combine(Path.GetDirectoryName(_db)!, "exports"), sessionsPerFile: 2);
        Assert.Equal((5, 3), (result.Sessions, result.Files));
        var envelopes = Directory.GetFiles(result.Folder).OrderBy(f => f)
            .Select(f => JsonSerializer.Deserialize<PackageEnvelope>(File.ReadAllText(f))!).ToList();
        Assert.Equal(new[] { 1, 2, 3 }, envelopes.Select(e => e.Chunk));
        Assert.All(envelopes, e => Assert.Equal(3, e.Chunks));
        Assert.Equal(new[] { 2, 2, 1 }, envelopes.Select(e => e.Sessions.Count));
    }

    [Fact]
    public void Freeing_history_removes_only_old_cursor_rows_of_confirmed_sessions()
    {
        long confirmedOld = long.Parse(Sql("SELECT count(*) FROM cursor_cells c JOIN sessions s ON s.id = c.session_id " +
            "WHERE s.confirmed = 1 AND julianday(s.started_utc) < julianday('now', '-7 days')"));
        long others = long.Parse(Sql("SELECT count(*) FROM cursor_cells")) - confirmedOld;
        Assert.Equal(confirmedOld, SyncClient.PrunableHistory(_db, 7).Rows);
        Assert.Equal(0, SyncClient.PrunableHistory(_db, 0).Rows);
        var (rows, sessions, _) = SyncClient.FreeHistory(_db, 7);
        Assert.Equal((confirmedOld, 2), (rows, sessions));
        Assert.Equal(others, long.Parse(Sql("SELECT count(*) FROM cursor_cells")));
    }
}

public class ReleaseAndParamsRuleTests
{
    [Theory]
    [InlineData("9.0.0", true)]
    [InlineData("1.0.1", true)]
    [InlineData("1.0", false)]
    [InlineData("1.0.0.7", false)]
    [InlineData("0.0.1", false)]
    [InlineData("not a version", false)]
    public async Task Only_a_strictly_newer_major_minor_build_counts_as_an_update(string version, bool newer)
    {
        using var server = new ResearchServer();
        File.WriteAllText(Path.Combine(server.DataFolder, "release.json"), JsonSerializer.Serialize(new { version, url = "u", sha256 = "" }));
        Assert.Equal(newer, await ReleaseCheck.CheckForUpdateAsync(server.Url) is not null);
    }

    [Fact]
    public async Task A_refused_params_manifest_keeps_the_cached_one()
    {
        CleanData();
        using var server = new ResearchServer();
        File.WriteAllText(Path.Combine(server.DataFolder, "params.json"), "{\"version\":2,\"params\":{\"movement_pause_ms\":220}}");
        await ExtractionParamsClient.RefreshAsync(server.Url);
        Assert.Equal(220, ExtractionParamsClient.LoadCached().MovementPauseMs);

        File.WriteAllText(Path.Combine(server.DataFolder, "params.json"), "{\"version\":99,\"params\":{\"movement_pause_ms\":400}}");
        await ExtractionParamsClient.RefreshAsync(server.Url);
        Assert.Equal(220, ExtractionParamsClient.LoadCached().MovementPauseMs);
        Assert.Null(await ReleaseCheck.CheckForUpdateAsync(""));
    }
}
