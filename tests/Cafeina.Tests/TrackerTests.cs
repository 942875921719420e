using System.IO;
using Cafeina.Controls;
using Cafeina.InputProfile;
using Cafeina.Services;
using Cafeina.State;
using Cafeina.Sync;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

public class TrackerTests
{
    private static string ConsentLogText() => File.Exists(ConsentLog.DefaultPath()) ? File.ReadAllText(ConsentLog.DefaultPath()) : "";

    [Fact]
    public void Ticking_the_profile_asks_consent_once_cancel_unticks_and_agree_records_it()
    {
        using var form = NewForm();
        var check = Field<CheckBox>(form, "_profileCheck");

        AnswerNextDialog(d => Click(d, Localization.EnUs.SyncLocalConsentCancel));
        check.Checked = true;
        Assert.False(check.Checked);
        Assert.Equal("", ConsentLogText());

        AnswerNextDialog(d => Click(d, Localization.EnUs.SyncLocalConsentAgree));
        check.Checked = true;
        Assert.True(check.Checked);
        Assert.Contains(ConsentLog.LocalCollectionEvent, ConsentLogText());
        Assert.Equal(Localization.EnUs.PrivacyCollectOn, Field<Label>(form, "_privacyCollectState").Text);
        var settings = AppSettings.Load();
        Assert.True(settings.InputProfileEnabled);
        Assert.NotEqual("", settings.LocalConsentAt);

        // Given once, the consent is not asked again.
        check.Checked = false;
        check.Checked = true;
        Assert.True(check.Checked);
    }

    [Fact]
    public void Drift_and_lock_choices_survive_a_restart()
    {
        using (var form = NewForm())
        {
            Field<CheckBox>(form, "_driftWarningCheck").Checked = true;
            Field<NumericUpDown>(form, "_driftSigmaInput").Value = 4.5m;
            Field<CheckBox>(form, "_lockOnDivergenceCheck").Checked = true;
        }
        using var again = NewForm(clean: false);
        Assert.True(Field<CheckBox>(again, "_driftWarningCheck").Checked);
        Assert.Equal(4.5m, Field<NumericUpDown>(again, "_driftSigmaInput").Value);
        Assert.True(Field<CheckBox>(again, "_lockOnDivergenceCheck").Checked);
    }

    [Fact]
    public void Two_drifting_evaluations_raise_a_toast_naming_the_feature()
    {
        CleanData();
        new AppSettings { InputProfileEnabled = true, LocalConsentAt = "x", DriftWarningEnabled = true, DriftSigma = 3 }.Save();
        Seed();
        using var form = NewForm(clean: false);
        for (int i = 0; i < 2; i++)
        {
            Call(form, "EvaluateDrift");
            Application.DoEvents();
        }
        var toast = Application.OpenForms.OfType<ToastForm>().Single(t => t.Owner == form);
        Assert.Contains(Localization.EnUs.DriftFeatureSpeed, string.Join(" ", All(toast).Select(c => c.Text)));
        toast.Close();
        var drift = Field<DriftScore>(form, "_lastDrift");
        Assert.Equal(string.Format(Localization.EnUs.DriftCurrentFmt, drift.BaselineSessions, drift.Sigma),
            Field<Label>(form, "_driftBaselineLabel").Text);
    }

    [Fact]
    public void The_lock_test_locks_only_when_not_cancelled()
    {
        using var form = NewForm();
        AnswerNextDialog(d => Click(d, Localization.EnUs.LockCancel));
        Assert.False((bool)Call(form, "RequestSecurityLock", Localization.EnUs.LockTestReason, true)!);

        AnswerNextDialog(d => Click(d, Localization.EnUs.LockNow));
        Assert.True((bool)Call(form, "RequestSecurityLock", Localization.EnUs.LockTestReason, true)!);

        // Without the test flag the lock-on-divergence box decides.
        Assert.False((bool)Call(form, "RequestSecurityLock", "drift", false)!);
    }
}

public class DriftEvaluatorTests
{
    private static Dictionary<string, double> Session(double speed, double dwell) => new() { ["speed"] = speed, ["dwell"] = dwell };

    private static List<Dictionary<string, double>> Baseline(int count) =>
        Enumerable.Range(0, count).Select(i => Session(2 + 0.1 * (i % 3), 100 + i % 2)).ToList();

    [Fact]
    public void No_signal_until_the_baseline_is_large_enough()
    {
        var sessions = Baseline(DriftEvaluator.MinBaselineSessions - 1);
        sessions.Add(Session(9, 100));
        var score = DriftEvaluator.Score(sessions);
        Assert.False(score.HasSignal);
        Assert.Equal(DriftEvaluator.MinBaselineSessions - 1, score.BaselineSessions);
    }

    [Fact]
    public void The_feature_furthest_from_the_baseline_is_the_top_one()
    {
        var sessions = Baseline(6);
        sessions.Add(Session(2.1, 130));
        var score = DriftEvaluator.Score(sessions);
        Assert.True(score.HasSignal);
        Assert.Equal("dwell", score.TopFeature);
        Assert.True(score.Sigma > 10);
    }

    [Fact]
    public void A_feature_that_never_varied_is_ignored()
    {
        var sessions = Enumerable.Range(0, 6).Select(i => new Dictionary<string, double> { ["flight"] = 160, ["speed"] = 2 + 0.1 * (i % 2) }).ToList();
        sessions.Add(new Dictionary<string, double> { ["flight"] = 400, ["speed"] = 2.1 });
        var score = DriftEvaluator.Score(sessions);
        Assert.Equal("speed", score.TopFeature);
    }
}
