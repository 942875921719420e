using System.IO;
using Cafeina.Services;
using Cafeina.Sync;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

/// <summary>The Sync tab's actions that stay on this machine.</summary>
public class SyncLocalTests
{
    private static MainForm SyncForm(string tab = "_syncTab")
    {
        var form = NewForm();
        Field<TabControl>(form, "_tabControl").SelectedTab = Field<TabPage>(form, tab);
        Application.DoEvents();
        return form;
    }

    /// <summary>Types a path into Mono's file dialog and confirms it.</summary>
    private static void AnswerFileDialog(string path) => AnswerNextDialog(dialog =>
    {
        var name = All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
        name.Text = path;
        All(dialog).OfType<Button>().First(b => b == dialog.AcceptButton).PerformClick();
    });

    [Fact]
    public void A_saved_backup_restores_the_identity_after_a_new_one_and_a_bad_file_changes_nothing()
    {
        // The secret and danger rows stand on the Privacy tab.
        using var form = SyncForm("_privacyTab");
        var status = Field<Label>(form, "_syncStatusLabel");
        var original = Field<ResearchIdentity>(form, "_identity");
        string backup = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

        AnswerFileDialog(backup);
        Field<Button>(form, "_syncSecretSaveButton").PerformClick();
        Assert.Equal(Localization.EnUs.SyncRecoverySaved, status.Text);
        Assert.Contains("Deletion code: " + original.DeletionSecret, File.ReadAllText(backup));

        AnswerNextDialog(d => Click(d, "Yes"));
        Field<Button>(form, "_syncResetIdButton").PerformClick();
        Assert.Equal(Localization.EnUs.SyncIdReset, status.Text);
        Assert.NotEqual(original.ParticipantId, Field<TextBox>(form, "_syncIdBox").Text);

        AnswerFileDialog(backup);
        Field<Button>(form, "_syncSecretRestoreButton").PerformClick();
        Assert.Equal(Localization.EnUs.SyncRecoveryRestored, status.Text);
        Assert.Equal(original.ParticipantId, Field<TextBox>(form, "_syncIdBox").Text);
        Assert.Equal(original.DeletionSecret, Field<TextBox>(form, "_syncSecretBox").Text);

        File.WriteAllText(backup, File.ReadAllText(backup).Replace(original.DeletionSecret, "0123"));
        AnswerFileDialog(backup);
        Field<Button>(form, "_syncSecretRestoreButton").PerformClick();
        Assert.Equal(Localization.EnUs.SyncRecoveryInvalid, status.Text);
        Assert.Equal(original.ParticipantId, Field<ResearchIdentity>(form, "_identity").ParticipantId);
    }

    [Fact]
    public void New_identity_drops_the_saved_alias()
    {
        using var form = SyncForm("_privacyTab");
        SetField(form, "_syncAlias", "team-ABCDEF");
        AnswerNextDialog(d => Click(d, "Yes"));
        Field<Button>(form, "_syncResetIdButton").PerformClick();
        Assert.Equal("", Field<string>(form, "_syncAlias"));
        Assert.DoesNotContain("team-ABCDEF", File.ReadAllText(State.AppSettings.DefaultPath()));
    }

    [Fact]
    public void A_key_of_the_exact_length_is_kept_and_a_short_one_is_refused()
    {
        using var form = SyncForm();
        var box = Field<TextBox>(form, "_syncKeyBox");
        var status = Field<Label>(form, "_syncStatusLabel");
        Field<CheckBox>(form, "_syncConsentShare").Checked = true;
        Assert.Equal(Localization.EnUs.SyncNotConfigured, status.Text);
        Assert.False(Field<Button>(form, "_syncButton").Enabled);
        Assert.True(Field<Button>(form, "_syncExportButton").Enabled);

        box.Text = "short";
        Assert.Equal(Localization.EnUs.SyncKeyInvalid, status.Text);
        Assert.Equal("", Field<string>(form, "_syncApiKey"));

        box.Text = ResearchServer.Key;
        Assert.Equal(ResearchServer.Key, Field<string>(form, "_syncApiKey"));
        Assert.True(Field<Button>(form, "_syncButton").Enabled);
        Field<CheckBox>(form, "_syncConsentShare").Checked = false;
        box.Text = "short";
        box.Text = ResearchServer.Key;
        Assert.Equal("", status.Text);
        using var again = NewForm(clean: false);
        Assert.Equal(ResearchServer.Key, Field<TextBox>(again, "_syncKeyBox").Text);
    }

    [Fact]
    public void Consents_survive_a_restart()
    {
        using (var form = SyncForm())
        {
            foreach (var name in new[] { "_syncConsentShare", "_syncConsentNoSeq", "_syncConsentPublic", "_syncConsentAge" })
            {
                Field<CheckBox>(form, name).Checked = true;
            }
        }
        using var again = NewForm(clean: false);
        Assert.All(new[] { "_syncConsentShare", "_syncConsentNoSeq", "_syncConsentPublic", "_syncConsentAge" },
            name => Assert.True(Field<CheckBox>(again, name).Checked));
    }

    [Fact]
    public void The_alias_shows_only_while_the_box_holds_its_slug()
    {
        CleanData();
        var settings = new State.AppSettings { SyncAlias = "my-team-AB12CD" };
        settings.Save();
        using var form = NewForm(clean: false);
        Field<TabControl>(form, "_tabControl").SelectedTab = Field<TabPage>(form, "_syncTab");
        var box = Field<TextBox>(form, "_syncAliasBox");
        var alias = Field<Label>(form, "_syncAliasResultLabel");
        Assert.Equal("my-team", box.Text);
        Assert.True(alias.Visible);
        box.Text = "other";
        Assert.False(alias.Visible);
        box.Text = "My Team";
        Assert.True(alias.Visible);
    }

    [Fact]
    public void Key_detection_needs_a_whole_key_among_other_text()
    {
        var containsKey = typeof(MainForm).GetMethod("ContainsKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Assert.True((bool)containsKey.Invoke(null, new object[] { "key: " + ResearchServer.Key })!);
        Assert.False((bool)containsKey.Invoke(null, new object[] { ResearchServer.Key })!);
        Assert.False((bool)containsKey.Invoke(null, new object[] { "key: " + ResearchServer.Key.Substring(1) })!);
    }
}
