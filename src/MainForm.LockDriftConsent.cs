/*
 * Handles the form's responses to security events: an optional screen lock behind a cancellable
 * countdown, drift warnings from input-profile scores, and one-time local research consent. Drift
 * scores are moved onto the UI thread, and a toast is shown only after two windows in a row reach
 * the sigma threshold, with a 15-minute cooldown. Consent is stored as a timestamp and logged
 * once, and the dialog falls back to a plain message box.
 */
using System.Reflection;
using Cafeina.Controls;
using Cafeina.Services;

namespace Cafeina;

internal sealed partial class MainForm : Form
{
    internal bool RequestSecurityLock(string reason, bool testMode = false)
    {
        // testMode skips the checkbox so the flow can be tried while locking is disabled; false
        // means no lock was attempted.
        if (!testMode && !_lockOnDivergenceCheck.Checked)
        {
            return false;
        }
        using var warning = new LockWarningForm(
            _strings.LockWarningTitle,
            reason,
            _strings.LockCountdownFmt,
            _strings.LockCancel,
            _strings.LockNow,
            LockGraceSeconds);
        // Only Cancel stops the lock; any other dialog result goes on and returns what the lock
        // service reports.
        if (warning.ShowDialog(this) == DialogResult.Cancel)
        {
            return false;
        }
        return SecurityLockService.Lock();
    }

    private void HandleDriftEvaluated(InputProfile.DriftScore score)
    {
        // The score can arrive off the UI thread, so the method queues itself on the form's thread
        // and re-enters there.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => HandleDriftEvaluated(score)));
            return;
        }
        // The latest score is kept even when warnings are off or the score has no signal.
        _lastDrift = score;
        if (!_driftWarningCheck.Checked || !score.HasSignal)
        {
            return;
        }
        var threshold = (double)_driftSigmaInput.Value;
        if (score.Sigma < threshold)
        {
            // A window below the threshold resets the streak.
            _consecutiveDriftWindows = 0;
            return;
        }
        _consecutiveDriftWindows++;
        // With threshold 3, sigmas 3.1, 2.5, 3.4 give counts 1, 0, 1, so no toast; 3.1 then 3.4
        // gives 2 and passes.
        if (_consecutiveDriftWindows < 2)
        {
            return;
        }
        if (DateTimeOffset.UtcNow - _lastDriftToastAt < TimeSpan.FromMinutes(15))
        {
            return;
        }
        _lastDriftToastAt = DateTimeOffset.UtcNow;
        // The streak restarts after a toast, so the next one needs two fresh windows and the
        // cooldown to pass.
        _consecutiveDriftWindows = 0;
        var feature = DriftFeatureLabel(score.TopFeature, _strings);
        ToastForm.Show(
            this,
            _strings.DriftToastTitle,
            string.Format(_strings.DriftToastBody, score.Sigma, feature),
            Accent,
            4500);
    }

    /// <summary>
    /// Unknown feature keys are shown raw.
    /// </summary>
    private static string DriftFeatureLabel(string feature, UiStrings s) => feature switch
    {
        "dwell" => s.DriftFeatureDwell,
        "flight" => s.DriftFeatureFlight,
        "speed" => s.DriftFeatureSpeed,
        "path_efficiency" => s.DriftFeatureEfficiency,
        _ => feature
    };

    private static void OpenSite() => OpenUrl("https://author-site.example");

    private static void OpenUrl(string url)
    {
        // Any failure to launch is ignored without feedback.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            /* navegador indisponível */
        }
    }

    private bool EnsureLocalResearchConsent(bool force)
    {
        // An earlier consent timestamp skips the dialog unless force is set.
        if (!force && !string.IsNullOrEmpty(_localConsentAt))
        {
            return true;
        }
        if (!ShowLocalConsentDialog())
        {
            return false;
        }
        // The "o" format stores an ISO 8601 round-trip timestamp; a missing assembly version is
        // logged as "0".
        _localConsentAt = DateTimeOffset.UtcNow.ToString("o");
        Sync.ConsentLog.RecordLocalCollection(
            _identity.ParticipantId,
            ConsentVersion,
            PrivacyNoticeVersion,
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0");
        return true;
    }

    private bool ShowLocalConsentDialog()
    {
        try
        {
            var agree = new TaskDialogButton(_strings.SyncLocalConsentAgree, allowCloseDialog: true);
            var cancel = new TaskDialogButton(_strings.SyncLocalConsentCancel, allowCloseDialog: true);
            // Cancel is the default button, and closing with Esc or the title bar returns
            // something other than agree, so both count as refusal.
            var page = new TaskDialogPage
            {
                Caption = "Cafeina",
                Heading = _strings.LocalConsentTitle,
                Text = _strings.LocalConsentBody,
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
                Buttons =
                {
                    agree,
                    cancel
                },
                DefaultButton = cancel
            };
            return TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterParent) == agree;
        }
        catch
        {
            // Any TaskDialog exception falls back to an OK/Cancel message box with the same text.
            return MessageBox.Show(
                _strings.LocalConsentBody,
                _strings.LocalConsentTitle,
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information) == DialogResult.OK;
        }
    }

    private static Icon LoadApplicationIcon()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cafeina.Assets.Cafeina.ico");
        if (stream is null)
        {
            // A clone is returned so the caller owns an icon it may dispose.
            return (Icon)SystemIcons.Application.Clone();
        }
        using var loaded = new Icon(stream);
        // Cloning lets the returned icon outlive the disposed stream and loaded icon.
        return (Icon)loaded.Clone();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }
        base.Dispose(disposing);
    }
}
