using System.Globalization;
using System.IO;
using Cafeina.InputProfile;
using Cafeina.Services;
using Cafeina.Sync;

namespace Cafeina.Tests;

public class StartTests
{
    [Fact]
    public void Window_opens_on_clean_data_with_every_tab_titled_from_the_portuguese_pack()
    {
        // The UI culture is restored in finally, so later tests on this thread do not run in
        // Portuguese.
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
        try
        {
            using var form = TestSupport.NewForm();
            var s = Localization.PtBr;
            var titles = TestSupport.Field<TabControl>(form, "_tabControl").TabPages.Cast<TabPage>().Select(p => p.Text);
            Assert.Equal(new[] { s.TrackerTab, s.MouseTab, s.MotorTab, s.PrivacyTab, s.AppsTab, s.ArrangeTab, s.SyncTab }, titles);
            // Opening the window on clean data creates the profile database.
            Assert.True(File.Exists(ProfileStore.DefaultPath()));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}

public class FirstCommitRuleTests
{
    [Fact]
    public void Alias_slug_is_sanitised_cut_at_ten_and_coded_from_the_user_key()
    {
        // Letters are lowered, the space becomes a hyphen and "!" is dropped.
        Assert.Equal("my-team", AliasBuilder.Sanitize("My Team!"));
        // Thirteen letters are cut to ten.
        Assert.Equal("abcdefghij", AliasBuilder.Sanitize("abcdefghijklm"));
        Assert.Equal("", AliasBuilder.Sanitize("--"));
        // When the slug is empty, Build gives an empty alias with no code added.
        Assert.Equal("", AliasBuilder.Build("!!", "user"));
        string alias = AliasBuilder.Build("my team", "user");
        // The slug is followed by six capitals or digits. The same name and user key always give
        // the same alias.
        Assert.Matches("^my-team-[A-Z0-9]{6}$", alias);
        Assert.Equal(alias, AliasBuilder.Build("my team", "user"));
        Assert.Equal("my-team", AliasBuilder.SlugOf(alias));
        // A string with no code suffix comes back unchanged.
        Assert.Equal("plain", AliasBuilder.SlugOf("plain"));
    }

    [Fact]
    public void Identity_restores_only_from_a_file_with_valid_id_and_code()
    {
        string folder = TestSupport.CleanData();
        string identityPath = Path.Combine(folder, "identity.json");
        var original = ResearchIdentity.LoadOrCreate(identityPath);
        string file = Path.Combine(folder, "recovery.txt");
        original.WriteRecoveryFile(file, string.Format(Localization.EnUs.SyncRecoveryFileBody, original.ParticipantId, original.DeletionSecret));

        var restored = ResearchIdentity.RestoreFrom(file, Path.Combine(folder, "other.json"));
        Assert.NotNull(restored);
        Assert.Equal(original.ParticipantId, restored!.ParticipantId);
        Assert.Equal(original.DeletionSecret, restored.DeletionSecret);

        // The same layout with the id upper-cased is refused, so the id must match its own form
        // exactly.
        File.WriteAllText(file, $"Participant id: {original.ParticipantId.ToUpperInvariant()}\nDeletion code: {original.DeletionSecret}\n");
        Assert.Null(ResearchIdentity.RestoreFrom(file, Path.Combine(folder, "third.json")));

        // A stored identity without a salt keeps its id and code; one that cannot be read now stays on disk.
        string stored = $"{{\"ParticipantId\":\"{original.ParticipantId}\",\"DeletionSecret\":\"{original.DeletionSecret}\",\"AppSalt\":null}}";
        File.WriteAllText(identityPath, stored);
        Assert.Equal(original.ParticipantId, ResearchIdentity.LoadOrCreate(identityPath).ParticipantId);
        File.WriteAllText(identityPath, stored);
        // The open handle shares only writing, so LoadOrCreate's read fails. The file must then
        // stay as written, not be replaced by a new identity.
        using (new FileStream(identityPath, FileMode.Open, FileAccess.Read, FileShare.Write))
        {
            Assert.Throws<IOException>(() => ResearchIdentity.LoadOrCreate(identityPath));
        }
        Assert.Equal(stored, File.ReadAllText(identityPath));
    }

    [Fact]
    public void App_key_ignores_case_exe_and_spaces_and_differs_per_install()
    {
        string folder = TestSupport.CleanData();
        var one = ResearchIdentity.LoadOrCreate(Path.Combine(folder, "a.json"));
        var two = ResearchIdentity.LoadOrCreate(Path.Combine(folder, "b.json"));
        Assert.Matches("^[0-9a-f]{32}$", one.AppKey("code"));
        // Case, the .exe ending and surrounding spaces are ignored.
        Assert.Equal(one.AppKey("code"), one.AppKey(" Code.EXE "));
        // Each identity file gives its own key for the same app name.
        Assert.NotEqual(one.AppKey("code"), two.AppKey("code"));
        Assert.Equal("", one.AppKey("  "));
    }

    [Fact]
    public void Motor_params_are_clamped_and_nan_goes_to_the_lower_bound()
    {
        // Version 0 becomes 1, a pause of 1 becomes 20, NaN speed becomes the lower bound 1, and
        // 500 degrees becomes 179.
        var wild = MotorParams.Default with { Version = 0, MovementPauseMs = 1, MaxSpeed = double.NaN, MicroCorrectionDeg = 500 };
        var safe = wild.Sanitized();
        Assert.Equal(1, safe.Version);
        Assert.Equal(20, safe.MovementPauseMs);
        Assert.Equal(1, safe.MaxSpeed);
        Assert.Equal(179, safe.MicroCorrectionDeg);
        // The defaults are already inside every bound.
        Assert.Equal(MotorParams.Default, MotorParams.Default.Sanitized());
    }

    [Theory]
    [InlineData("{\"version\":99,\"params\":{\"movement_pause_ms\":300}}")]
    [InlineData("{\"version\":0,\"params\":{\"movement_pause_ms\":300}}")]
    [InlineData("{\"version\":2}")]
    [InlineData("not json")]
    public void Cached_params_that_are_refused_fall_back_to_the_defaults(string json)
    {
        TestSupport.CleanData();
        Directory.CreateDirectory(Path.GetDirectoryName(ExtractionParamsClient.CachePath())!);
        File.WriteAllText(ExtractionParamsClient.CachePath(), json);
        Assert.Equal(MotorParams.Default, ExtractionParamsClient.LoadCached());
    }

    [Fact]
    public void Cached_params_of_a_known_version_are_used_sanitised()
    {
        TestSupport.CleanData();
        Directory.CreateDirectory(Path.GetDirectoryName(ExtractionParamsClient.CachePath())!);
        // 5000 is clamped to 2000, and the micro-correction field absent from the file comes out
        // as 135.
        File.WriteAllText(ExtractionParamsClient.CachePath(), "{\"version\":2,\"params\":{\"movement_pause_ms\":5000}}");
        var loaded = ExtractionParamsClient.LoadCached();
        Assert.Equal(2, loaded.Version);
        Assert.Equal(2000, loaded.MovementPauseMs);
        Assert.Equal(135, loaded.MicroCorrectionDeg);
    }

    [Fact]
    public void Consent_log_keeps_every_record_and_reads_back_one_participant()
    {
        TestSupport.CleanData();
        ConsentLog.RecordLocalCollection("p1", "1.0", "n1", "1.0.0");
        ConsentLog.RecordLocalCollection("p2", "1.0", "n1", "1.0.0");
        // A second record for p1 is added, not put in place of the first. Reading p1 skips p2's
        // record.
        ConsentLog.RecordLocalCollection("p1", "2.0", "n2", "1.0.0");
        var records = ConsentLog.ReadAll("p1");
        Assert.Equal(new[] { "1.0", "2.0" }, records.Select(r => r.ConsentVersion));
        Assert.All(records, r => Assert.Equal(ConsentLog.LocalCollectionEvent, r.Event));
        // A null participant reads no records.
        Assert.Empty(ConsentLog.ReadAll(null));
    }

    [Fact]
    public void Profile_cache_hits_only_for_the_stamp_it_was_set_with()
    {
        var cache = new ProfileCache<string>();
        cache.Set("m1", 5, "five");
        Assert.True(cache.TryGet("m1", 5, out var hit));
        Assert.Equal("five", hit);
        Assert.False(cache.TryGet("m1", 6, out _));
        Assert.False(cache.TryGet("m2", 5, out _));
        // Setting a new stamp replaces the entry, so the old stamp no longer hits.
        cache.Set("m1", 6, "six");
        Assert.False(cache.TryGet("m1", 5, out _));
    }

    [Fact]
    public void Culture_choice_maps_every_portuguese_name_to_one_pack_and_the_rest_to_english()
    {
        // Matching ignores case, and any Portuguese culture gets the Brazilian pack.
        Assert.Same(Localization.PtBr, Localization.For("PT-pt"));
        Assert.Same(Localization.EnUs, Localization.For("de-DE"));
        Assert.Same(Localization.EnUs, Localization.For(""));
        Assert.Equal(Localization.PtBrCulture, Localization.NormalizeCulture("pt"));
        Assert.Equal(Localization.EnUsCulture, Localization.NormalizeCulture("fr-FR"));
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
        try
        {
            // Null falls back to the current UI culture.
            Assert.Equal(Localization.PtBrCulture, Localization.NormalizeCulture(null!));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
