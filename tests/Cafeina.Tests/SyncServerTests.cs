using System.IO;
using System.Text.Json;
using Cafeina.InputProfile;
using Cafeina.Services;
using Cafeina.State;
using Cafeina.Sync;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

/// <summary>The Sync and Privacy tabs' server actions against the research server stand-in.</summary>
public sealed class SyncServerTests : IDisposable
{
    private readonly ResearchServer _server = new();
    private MainForm _form = null!;

    public void Dispose()
    {
        _form?.Dispose();
        _server.Dispose();
    }

    private string Status => Field<Label>(_form, "_syncStatusLabel").Text;

    /// <summary>Seeded data, the server's address, a key and every consent, as a participant leaves them.</summary>
    private void StartConfigured(string key = ResearchServer.Key)
    {
        CleanData();
        new AppSettings
        {
            ServerUrl = _server.Url,
            SyncApiKey = key,
            SyncConsentGiven = true,
            SyncConsentAnyEvent = true,
            SyncConsentPublicResearch = true,
            SyncConsentIsMinor = true,
            LocalConsentAt = DateTimeOffset.UtcNow.ToString("o")
        }.Save();
        Seed();
        _form = NewForm(clean: false);
    }

    private int ServerCount(string participant) =>
        Directory.Exists(Path.Combine(_server.DataFolder, "uploads", participant))
            ? Directory.GetFiles(Path.Combine(_server.DataFolder, "uploads", participant)).Length
            : 0;

    private string Participant => Field<ResearchIdentity>(_form, "_identity").ParticipantId;

    [Fact]
    public void Sync_now_uploads_the_pending_sessions_then_is_up_to_date_and_reports_a_lost_server()
    {
        StartConfigured();
        Assert.Equal(string.Format(Localization.EnUs.SyncPending, 5), Status);
        Call(_form, "SyncNowAsync");
        Assert.Equal(string.Format(Localization.EnUs.SyncDone, 5), Status);
        Assert.Equal(5, ServerCount(Participant));
        Assert.True(File.Exists(Path.Combine(_server.DataFolder, "consents", Participant + ".json")));

        Call(_form, "SyncNowAsync");
        Assert.Equal(Localization.EnUs.SyncUpToDate, Status);

        Run("sqlite3", $"\"{ProfileStore.DefaultPath()}\" \"UPDATE sessions SET confirmed = 0 WHERE id = 7\"");
        _server.Dispose();
        Call(_form, "SyncNowAsync");
        Assert.StartsWith(string.Format(Localization.EnUs.SyncError, ""), Status);
        Assert.True(Status.Length > string.Format(Localization.EnUs.SyncError, "").Length);
    }

    [Fact]
    public void Sync_with_an_unknown_key_fails_with_the_servers_answer()
    {
        StartConfigured(key: new string('x', 40));
        Call(_form, "SyncNowAsync");
        Assert.Contains("401", Status);
        Assert.Equal(0, ServerCount(Participant));
    }

    [Fact]
    public void Export_writes_the_pending_sessions_into_a_new_folder_without_the_key()
    {
        StartConfigured();
        Call(_form, "ExportSyncData");
        string folder = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(ProfileStore.DefaultPath())!, "exports")).Single();
        string json = File.ReadAllText(Directory.GetFiles(folder).Single());
        Assert.StartsWith(string.Format(Localization.EnUs.ExportDone, 5, 1, "").Split('(')[0], Status);
        Assert.Equal(5, JsonDocument.Parse(json).RootElement.GetProperty("Sessions").GetArrayLength());
        Assert.DoesNotContain(ResearchServer.Key, json);
    }

    [Fact]
    public void Delete_my_cloud_data_erases_the_uploads_after_asking()
    {
        StartConfigured();
        Call(_form, "SyncNowAsync");
        Field<TabControl>(_form, "_tabControl").SelectedTab = Field<TabPage>(_form, "_privacyTab");
        AnswerNextDialog(d => Click(d, "Yes"));
        Call(_form, "DeleteSyncAsync");
        Assert.Equal(string.Format(Localization.EnUs.SyncDeleted, 5), Status);
        Assert.Equal(0, ServerCount(Participant));
    }

    [Fact]
    public void Withdraw_clears_the_consents_and_collection_and_saves()
    {
        StartConfigured();
        Field<CheckBox>(_form, "_profileCheck").Checked = true;
        Call(_form, "WithdrawSyncAsync");
        Assert.Equal(Localization.EnUs.SyncWithdrawn, Status);
        var settings = AppSettings.Load();
        Assert.False(settings.SyncConsentGiven || settings.SyncConsentAnyEvent || settings.SyncConsentPublicResearch
            || settings.SyncConsentIsMinor || settings.InputProfileEnabled);
        Assert.False(Field<Button>(_form, "_syncButton").Enabled);
    }

    [Fact]
    public void Generate_registers_the_alias_on_the_server_and_an_empty_box_asks_for_one()
    {
        StartConfigured();
        var box = Field<TextBox>(_form, "_syncAliasBox");
        box.Text = "";
        var task = (Task<string?>)Call(_form, "GenerateAliasOnServerAsync")!;
        Assert.Null(task.Result);
        Assert.Equal(Localization.EnUs.SyncAliasEmpty, Status);

        box.Text = "my team";
        task = (Task<string?>)Call(_form, "GenerateAliasOnServerAsync")!;
        Assert.Matches("^my-team-[A-Z0-9]{6}$", task.Result);
        Assert.Contains(task.Result!, File.ReadAllText(Path.Combine(_server.DataFolder, "aliases.json")));
        Assert.Equal(task.Result, AppSettings.Load().SyncAlias);
    }

    [Fact]
    public void History_keep_days_shows_what_can_be_freed_and_free_removes_it()
    {
        StartConfigured();
        Field<TabControl>(_form, "_tabControl").SelectedTab = Field<TabPage>(_form, "_privacyTab");
        Field<ComboBox>(_form, "_historyKeepCombo").SelectedIndex = 1;
        Application.DoEvents();
        var (rows, _) = SyncClient.PrunableHistory(ProfileStore.DefaultPath(), 7);
        Assert.True(rows > 0);
        var label = Field<Label>(_form, "_historyStatusLabel");
        Assert.StartsWith(rows + " ", label.Text);

        AnswerNextDialog(d => Click(d, "Yes"));
        Call(_form, "FreeHistoryAsync");
        Assert.StartsWith(rows + " ", label.Text);
        Assert.Equal(0, SyncClient.PrunableHistory(ProfileStore.DefaultPath(), 7).Rows);
        Assert.Equal(7, AppSettings.Load().HistoryKeepDays);
    }

    [Fact]
    public void A_newer_release_shows_the_link_and_fresh_params_reach_the_movement_tab()
    {
        File.WriteAllText(Path.Combine(_server.DataFolder, "release.json"), "{\"version\":\"9.0.0\",\"url\":\"http://127.0.0.1/download\",\"sha256\":\"\"}");
        File.WriteAllText(Path.Combine(_server.DataFolder, "params.json"), "{\"version\":2,\"params\":{\"movement_pause_ms\":220}}");
        StartConfigured();
        Call(_form, "CheckForUpdateAsync");
        var link = Field<LinkLabel>(_form, "_updateLink");
        Assert.True(link.Visible);
        Assert.Equal(string.Format(Localization.EnUs.UpdateAvailableFmt, "9.0.0"), link.Text);
        Assert.Equal("http://127.0.0.1/download", link.Tag);
        Call(_form, "RefreshMotorTab");
        Assert.StartsWith("Extraction params v2  ·  pause 220 ms", Field<Label>(_form, "_motorParamsLabel").Text);
    }
}
