using System.IO;
using Cafeina.InputProfile;
using Cafeina.Models;
using Cafeina.Sync;

namespace Cafeina;

internal sealed partial class MainForm
{
    private void RestoreIdentityFromBackup()
    {
        using var dialog = new OpenFileDialog { Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // A null result means the file was not a valid backup, and the current identity stays.
        var restored = ResearchIdentity.RestoreFrom(dialog.FileName);
        if (restored is null)
        {
            _syncStatusLabel.Text = _strings.SyncRecoveryInvalid;
            return;
        }
        _identity = restored;
        ShowIdentity();
        _syncStatusLabel.Text = _strings.SyncRecoveryRestored;
    }

    private Task ResetIdentityAsync()
    {
        // The default button is No, so a stray Enter keeps the identity.
        if (MessageBox.Show(_strings.SyncResetIdConfirm, _strings.SyncResetIdTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return Task.CompletedTask;
        }
        _identity = ResearchIdentity.Reset();
        // The alias's code came from the old id, so it no longer belongs to this identity.
        _syncAlias = "";
        // The alias is cleared before SaveSettings so that the old alias is not persisted.
        // ShowIdentity comes after so the alias check sees the empty alias and hides the result
        // label.
        _syncAliasResultLabel.Text = "";
        SaveSettings();
        ShowIdentity();
        _syncStatusLabel.Text = _strings.SyncIdReset;
        // This returns a finished task only to fit the shared async handler signature.
        return Task.CompletedTask;
    }

    private void ShowIdentity()
    {
        _syncIdBox.Text = _identity.ParticipantId;
        _syncSecretBox.Text = _identity.DeletionSecret;
        RecheckAliasVisibility();
    }

    /// <summary>True when the text holds a whole access key among other characters.</summary>
    private static bool ContainsKey(string text) =>
        text.Length > SyncSettings.MaxApiKeyLength
        && text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(part => part.Length == SyncSettings.MaxApiKeyLength);

    private void UpdateSyncWarning()
    {
        // A key counts only at exactly the full length. Export is local and needs only consent,
        // while sync also needs the key.
        bool hasKey = _syncApiKey.Length == SyncSettings.MaxApiKeyLength;
        _syncButton.Enabled = _syncConsentGiven && hasKey;
        _syncExportButton.Enabled = _syncConsentGiven;
        if (_syncConsentGiven && !hasKey)
        {
            _syncStatusLabel.Text = _strings.SyncNotConfigured;
        }
    }

    private void RecheckAliasVisibility()
    {
        // The label stays visible only while the box still matches the registered alias's slug, so
        // editing the box hides it.
        _syncAliasResultLabel.Visible = _syncAlias.Length > 0
            && AliasBuilder.Sanitize(_syncAliasBox.Text) == AliasBuilder.SlugOf(_syncAlias);
    }

    /// <summary>
    /// Each call builds a new client from the current settings, so a changed key, alias or identity
    /// applies at once.
    /// </summary>
    private SyncClient NewSyncClient() => new(
        ProfileStore.DefaultPath(),
        _serverUrl,
        _syncApiKey,
        _identity,
        _syncAlias,
        new ConsentInfo(ConsentVersion, _localConsentAt, PrivacyNoticeVersion));

    private void RefreshSyncStatus()
    {
        if (_syncConsentGiven && _syncApiKey.Length == SyncSettings.MaxApiKeyLength)
        {
            int pending;
            try
            {
                pending = NewSyncClient().PendingCount();
            }
            catch
            {
                // A failed count reads as zero and is shown as up to date.
                pending = 0;
            }
            _syncStatusLabel.Text = pending > 0 ? string.Format(_strings.SyncPending, pending) : _strings.SyncUpToDate;
        }
        else if (_syncConsentGiven)
        {
            _syncStatusLabel.Text = _strings.SyncNotConfigured;
        }
        else
        {
            _syncStatusLabel.Text = "";
        }
        // This applies the button state for the status just chosen.
        UpdateSyncWarning();
    }

    private async Task SyncNowAsync()
    {
        // The button stays disabled during the upload, and UpdateSyncWarning restores it from
        // consent and key.
        _syncButton.Enabled = false;
        _syncStatusLabel.Text = _strings.SyncInProgress;
        var result = await NewSyncClient().SyncAsync();
        if (result.Ok)
        {
            _syncStatusLabel.Text = result.Uploaded == 0 ? _strings.SyncUpToDate : string.Format(_strings.SyncDone, result.Uploaded);
        }
        else if (result.Uploaded > 0)
        {
            _syncStatusLabel.Text = string.Format(_strings.SyncPartial, result.Uploaded, result.Failed, result.Error);
        }
        else
        {
            _syncStatusLabel.Text = string.Format(_strings.SyncError, result.Error);
        }
        UpdateSyncWarning();
    }

    private void ExportSyncData()
    {
        _syncStatusLabel.Text = _strings.ExportRunning;
        // Exports go to an "exports" folder next to the profile store. This runs on the UI thread.
        var result = NewSyncClient().Export(Path.Combine(Path.GetDirectoryName(ProfileStore.DefaultPath())!, "exports"));
        if (result.Error is not null)
        {
            _syncStatusLabel.Text = string.Format(_strings.ExportFailed, result.Error);
        }
        else if (!result.Ok)
        {
            _syncStatusLabel.Text = _strings.ExportNothing;
        }
        else
        {
            _syncStatusLabel.Text = string.Format(_strings.ExportDone, result.Sessions, result.Files, FormatBytes(result.Bytes));
            OpenUrl(result.Folder);
        }
    }

    private async Task DeleteSyncAsync()
    {
        if (MessageBox.Show(_strings.SyncDeleteConfirm, _strings.SyncDeleteTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        var result = await NewSyncClient().DeleteAsync();
        _syncStatusLabel.Text = result.Ok
            ? string.Format(_strings.SyncDeleted, result.Deleted)
            : string.Format(_strings.SyncError, result.Error);
    }

    private Task WithdrawSyncAsync()
    {
        // All consent boxes and the profile switch are cleared before SaveSettings, so the saved
        // settings hold no consent.
        _syncConsentShare.Checked = false;
        _syncConsentNoSeq.Checked = false;
        _syncConsentPublic.Checked = false;
        _syncConsentAge.Checked = false;
        _profileCheck.Checked = false;
        SaveSettings();
        _syncStatusLabel.Text = _strings.SyncWithdrawn;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers the alias built from the box on the server. Null when the box is empty or the
    /// server refuses it.
    /// </summary>
    private async Task<string?> GenerateAliasOnServerAsync()
    {
        // The alias is derived from the box text and the participant id. An empty result means
        // nothing usable was left after building.
        string alias = AliasBuilder.Build(_syncAliasBox.Text, _identity.ParticipantId);
        if (alias.Length == 0)
        {
            _syncStatusLabel.Text = _strings.SyncAliasEmpty;
            return null;
        }
        string? error = await NewSyncClient().RegisterAliasAsync(alias);
        if (error is not null)
        {
            _syncStatusLabel.Text = string.Format(_strings.SyncError, error);
            return null;
        }
        // The alias is saved only after the server accepts it.
        _syncAlias = alias;
        SaveSettings();
        _syncAliasResultLabel.Visible = true;
        _syncStatusLabel.Text = string.Format(_strings.SyncAliasSet, alias);
        return alias;
    }

    private async Task RefreshHistoryKeepAsync()
    {
        // Changes made while the combos are being filled, or with no selection, are ignored.
        if (_populatingCombos || _historyKeepCombo.SelectedIndex < 0)
        {
            return;
        }
        _historyKeepDays = HistoryKeepChoices[_historyKeepCombo.SelectedIndex];
        SaveSettings();
        // The value is copied before Task.Run, so the count uses the choice made at this moment.
        int days = _historyKeepDays;
        var (rows, bytes) = await Task.Run(() => SyncClient.PrunableHistory(ProfileStore.DefaultPath(), days));
        _historyStatusLabel.Text = rows > 0 ? string.Format(_strings.HistoryPrunable, rows, FormatBytes(bytes)) : _strings.HistoryNothing;
        _historyFreeButton.Enabled = rows > 0;
    }

    private async Task FreeHistoryAsync()
    {
        int days = _historyKeepDays;
        // The count is redone here so that the confirmation and the pruning use the same number of
        // days.
        var (prunable, _) = SyncClient.PrunableHistory(ProfileStore.DefaultPath(), days);
        if (prunable == 0)
        {
            _historyStatusLabel.Text = _strings.HistoryNothing;
            return;
        }
        if (MessageBox.Show(string.Format(_strings.HistoryConfirm, prunable, days), _strings.HistoryTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        _historyStatusLabel.Text = _strings.HistoryBusy;
        try
        {
            // The pruning runs off the UI thread, and any failure is shown instead of thrown.
            var (rows, sessions, bytes) = await Task.Run(() => SyncClient.FreeHistory(ProfileStore.DefaultPath(), days));
            _historyStatusLabel.Text = string.Format(_strings.HistoryDone, rows, sessions, FormatBytes(bytes));
        }
        catch (Exception ex)
        {
            _historyStatusLabel.Text = string.Format(_strings.HistoryFailed, ex.Message);
        }
    }

    private static string FormatBytes(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024d:0.0} MB" : $"{bytes / 1024d:0.0} KB";
}
