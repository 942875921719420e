/*
 * Builds three tabs of the main form and wires their controls to handlers: window-arrangement
 * rules, a motor statistics view, and a sync and privacy panel. On the arrange tab the user picks
 * a running app from a combo filled by WindowArranger.ListAppWindows and gives it a left or right
 * side. That rule is kept in _windowRules, drawn into a list and persisted through SaveSettings,
 * and the arrange and maximize buttons hand the work to WindowArranger. Controls are created
 * without text, and ApplyArrangeTexts fills in captions afterwards. On the sync tab each consent
 * checkbox writes its own field and saves at once.
 */
using Cafeina.Controls;
using Cafeina.Models;
using Cafeina.Services;

namespace Cafeina;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Every arrange control is created here with empty text, so ApplyArrangeTexts must run after
    /// this method because it dereferences these fields.
    /// </summary>
    private void BuildArrangeTab()
    {
        var heading = Color.FromArgb(48, 41, 37);
        var muted = Color.FromArgb(116, 106, 99);

        // The heading and muted colours are reused by the label, radio and note factories below,
        // so the arrange and sync tabs share one palette.
        _arrangeTitleLabel = SyncCaption(heading);
        _arrangeTitleLabel.Font = new Font("Segoe UI Semibold", 11f);
        _arrangeDescLabel = SyncNote(muted);
        _arrangeDescLabel.Font = new Font("Segoe UI", 9.5f);

        _arrangeAppCaption = SyncCaption(muted);
        _arrangeAppCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9.5f),
            Width = 420,
            Margin = new Padding(0, 0, 8, 0)
        };
        _arrangeRefreshButton = SyncMiniButton();
        // Both radios are added to the same row container, so WinForms keeps them mutually
        // exclusive.
        _arrangeLeftRadio = ArrangeRadio(heading);
        // Left starts checked, which matches AddArrangeRule falling back to Left whenever the
        // right radio is not checked.
        _arrangeLeftRadio.Checked = true;
        _arrangeRightRadio = ArrangeRadio(heading);
        _arrangeAddButton = SyncMiniButton();
        _arrangeAddButton.Width = 130;
        _arrangeList = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            GridLines = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f),
            Width = 560,
            Height = 210,
            BackColor = Color.FromArgb(255, 254, 252),
            Margin = Padding.Empty
        };
        // The headers start empty and ApplyArrangeTexts sets them through Columns[0] and
        // Columns[1], so column 0 must stay the app name and column 1 the side.
        _arrangeList.Columns.Add("", 400);
        _arrangeList.Columns.Add("", 130);
        _arrangeRemoveButton = SyncMiniButton();
        _arrangeNowButton = SyncPrimaryButton();
        _arrangeMaximizeButton = SyncMiniButton();
        // The maximize button uses the mini style but gets the primary button's 38 px height, so
        // the two action buttons line up in one row.
        _arrangeMaximizeButton.Size = new Size(150, 38);
        _arrangeMaximizeButton.Margin = new Padding(10, 0, 0, 0);
        _arrangeStatusLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = muted
        };

        var ruleRow = HRow([_arrangeAppCombo, _arrangeRefreshButton, _arrangeLeftRadio, _arrangeRightRadio, _arrangeAddButton]);
        var actions = HRow([_arrangeNowButton, _arrangeMaximizeButton]);

        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Padding = new Padding(6, 4, 6, 6)
        };
        // Push replaces each control's whole margin with a top-only gap, so margins set earlier,
        // such as the combo's right margin of 8, are reset to zero on controls pushed directly;
        // topGap alone sets the vertical spacing of the stacked column.
        void Push(Control c, int topGap) { c.Margin = new Padding(0, topGap, 0, 0); col.Controls.Add(c); }
        Push(_arrangeTitleLabel, 2);
        Push(_arrangeDescLabel, 4);
        Push(_arrangeAppCaption, 18);
        Push(ruleRow, 4);
        Push(_arrangeList, 14);
        Push(_arrangeRemoveButton, 6);
        Push(actions, 22);
        Push(_arrangeStatusLabel, 6);
        // The whole tab is one scrolling top-down column, so items keep their added order from top
        // to bottom.
        _arrangeTab.Controls.Add(col);

        _arrangeRefreshButton.Click += (_, _) => RefreshArrangeApps();
        _arrangeAddButton.Click += (_, _) => AddArrangeRule();
        _arrangeRemoveButton.Click += (_, _) => RemoveArrangeRule();
        _arrangeNowButton.Click += (_, _) => ArrangeWindows();
        _arrangeMaximizeButton.Click += (_, _) => MaximizeAllWindows();
        _arrangeList.SelectedIndexChanged += (_, _) =>
        {
            // Remove is enabled only while a row is selected; RenderArrangeRules disables it again
            // after each redraw because clearing the items drops the selection.
            _arrangeRemoveButton.Enabled = _arrangeList.SelectedItems.Count > 0;
        };
        // Entering the tab reloads the app list, so the combo shows the windows that are open at
        // that moment and not those from an earlier visit.
        _arrangeTab.Enter += (_, _) => RefreshArrangeApps();
    }

    private static RadioButton ArrangeRadio(Color color) => new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 9.5f),
        ForeColor = color,
        BackColor = Color.Transparent,
        Margin = new Padding(8, 6, 0, 0)
    };

    /// <summary>
    /// Side labels and the empty-state hint are read by RenderArrangeRules from _strings, not from
    /// s, so the redrawn list matches s only when _strings already holds the same strings.
    /// </summary>
    private void ApplyArrangeTexts(UiStrings s)
    {
        _arrangeTitleLabel.Text = s.ArrangeTitle;
        _arrangeDescLabel.Text = s.ArrangeDescription;
        _arrangeAppCaption.Text = s.ArrangeAppCaption;
        _arrangeRefreshButton.Text = s.ArrangeRefresh;
        _arrangeLeftRadio.Text = s.ArrangeLeft;
        _arrangeRightRadio.Text = s.ArrangeRight;
        _arrangeAddButton.Text = s.ArrangeAdd;
        _arrangeRemoveButton.Text = s.ArrangeRemove;
        _arrangeList.Columns[0].Text = s.ArrangeColumnApp;
        _arrangeList.Columns[1].Text = s.ArrangeColumnSide;
        _arrangeNowButton.Text = s.ArrangeNow;
        _arrangeMaximizeButton.Text = s.ArrangeMaximizeNow;
        RenderArrangeRules();
    }

    /// <summary>
    /// Rebuilds the combo with one entry per process name, sorted and deduplicated
    /// case-insensitively. For windows from processes "Code", "code" and "Notepad", the stable sort
    /// keeps input order between the two equal names, so only the first is added with its title,
    /// giving entries "Code" and "Notepad".
    /// </summary>
    private void RefreshArrangeApps()
    {
        // The selection is read before Clear because clearing the items also clears SelectedItem.
        var previous = (_arrangeAppCombo.SelectedItem as AppChoice)?.Process;
        _arrangeAppCombo.Items.Clear();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var window in WindowArranger.ListAppWindows().OrderBy(w => w.ProcessName, StringComparer.OrdinalIgnoreCase))
        {
            if (seen.Add(window.ProcessName))
            {
                _arrangeAppCombo.Items.Add(new AppChoice(window.ProcessName, window.Title));
            }
        }

        // Keep a previous selection when the app is still open:
        for (var i = 0; i < _arrangeAppCombo.Items.Count; i++)
        {
            // When nothing was selected before, previous is null, no item matches, and the code
            // falls through to select the first entry.
            if (_arrangeAppCombo.Items[i] is AppChoice choice
                && previous != null
                && choice.Process.Equals(previous, StringComparison.OrdinalIgnoreCase))
            {
                _arrangeAppCombo.SelectedIndex = i;
                return;
            }
        }

        // With no app windows the combo stays empty with no selection, and AddArrangeRule then
        // returns without adding anything.
        if (_arrangeAppCombo.Items.Count > 0)
        {
            _arrangeAppCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Keeps at most one rule per process. Adding replaces any existing rule for the same name,
    /// compared case-insensitively, then redraws and saves.
    /// </summary>
    private void AddArrangeRule()
    {
        if (_arrangeAppCombo.SelectedItem is not AppChoice app)
        {
            return;
        }
        var chosenSide = _arrangeRightRadio.Checked ? WindowSide.Right : WindowSide.Left;

        // For example, if a rule "notepad" Left exists and "Notepad" Right is added, the old rule
        // is removed and the new one is appended, so it moves to the end of the list.
        _windowRules.RemoveAll(r => r.Process.Equals(app.Process, StringComparison.OrdinalIgnoreCase));
        _windowRules.Add(new WindowRule { Process = app.Process, Side = chosenSide });

        RenderArrangeRules();
        SaveSettings();
    }

    private void RemoveArrangeRule()
    {
        if (_arrangeList.SelectedItems.Count == 0)
        {
            return;
        }
        // The Tag set in RenderArrangeRules holds the object taken from _windowRules, so Remove
        // finds that entry; a row without a WindowRule tag is ignored.
        if (_arrangeList.SelectedItems[0].Tag is not WindowRule rule)
        {
            return;
        }

        _windowRules.Remove(rule);
        RenderArrangeRules();
        SaveSettings();
    }

    /// <summary>
    /// Rebuilds the list from _windowRules in list order, with BeginUpdate and EndUpdate holding
    /// repaints until all rows are added.
    /// </summary>
    private void RenderArrangeRules()
    {
        _arrangeList.BeginUpdate();
        _arrangeList.Items.Clear();
        foreach (var rule in _windowRules)
        {
            var item = new ListViewItem(rule.Process) { Tag = rule };
            item.SubItems.Add(rule.Side == WindowSide.Left ? _strings.ArrangeLeft : _strings.ArrangeRight);
            _arrangeList.Items.Add(item);
        }
        _arrangeList.EndUpdate();

        _arrangeRemoveButton.Enabled = false;
        // Arrange is disabled when there are no rules. The status line shows the no-rules hint or
        // is cleared, so every redraw also wipes an earlier moved or maximized message.
        _arrangeNowButton.Enabled = _windowRules.Count > 0;
        _arrangeStatusLabel.Text = _windowRules.Count == 0 ? _strings.ArrangeNoRules : "";
    }

    private void ArrangeWindows()
    {
        // With no rules, WindowArranger is not called; the form is brought back from the tray,
        // switched to this tab and shows the hint.
        if (_windowRules.Count == 0)
        {
            // There is nothing to arrange, so send the user to the rules instead:
            RestoreFromTray();
            _tabControl.SelectedTab = _arrangeTab;
            _arrangeStatusLabel.Text = _strings.ArrangeNoRules;
            return;
        }

        // Arrange returns a count that fills the first placeholder of the ArrangeMoved format
        // string.
        var moved = WindowArranger.Arrange(_windowRules);
        _arrangeStatusLabel.Text = string.Format(_strings.ArrangeMoved, moved);
    }

    private void MaximizeAllWindows()
    {
        // Maximizing does not depend on _windowRules, so this button is never disabled by
        // RenderArrangeRules.
        var count = WindowArranger.MaximizeAll();
        _arrangeStatusLabel.Text = string.Format(_strings.ArrangeMaximized, count);
    }

    /// <summary>
    /// Lays out the motor tab as three rows: the statistics grid takes the leftover height, the two
    /// histograms get 150 px, and the parameter label gets 22 px.
    /// </summary>
    private void BuildMotorTab()
    {
        _motorGrid = BuildMotorGrid();
        _motorGrid.Dock = DockStyle.Fill;
        _motorStatusLabel = StatusLabel();
        _motorPeriodCombo = FilterCombo(150);
        // "0.#" prints speed axis values with at most one decimal, for example 2.5 or 3, while "0"
        // rounds acceleration values to whole numbers.
        _speedHistogram = new InputProfile.MotorHistogramView { Dock = DockStyle.Fill, AxisFormat = "0.#" };
        _accelHistogram = new InputProfile.MotorHistogramView { Dock = DockStyle.Fill, AxisFormat = "0" };

        var histograms = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 10, 0, 0)
        };
        // The histograms split the width evenly, and their inner margins of 5 px each leave a 10
        // px gap between them.
        histograms.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        histograms.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _speedHistogram.Margin = new Padding(0, 0, 5, 0);
        _accelHistogram.Margin = new Padding(5, 0, 0, 0);
        histograms.Controls.Add(_speedHistogram, 0, 0);
        histograms.Controls.Add(_accelHistogram, 1, 0);

        _motorParamsLabel = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(116, 106, 99),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        // The percent row gets whatever height remains after the two absolute rows, so only the
        // grid shrinks when the tab is short.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        layout.Controls.Add(_motorGrid, 0, 0);
        layout.Controls.Add(histograms, 0, 1);
        layout.Controls.Add(_motorParamsLabel, 0, 2);

        // The period combo is passed as the only extra control in the collection handed to
        // BuildProfileLayout.
        _motorTab.Controls.Add(BuildProfileLayout(_motorStatusLabel, layout, [_motorPeriodCombo]));
    }

    /// <summary>
    /// Adds six named text columns to the styled grid; every column except the feature name is
    /// right-aligned with 10 px of right padding.
    /// </summary>
    private static DataGridView BuildMotorGrid()
    {
        var grid = BuildStyledGrid();
        var rightAligned = new DataGridViewCellStyle
        {
            Alignment = DataGridViewContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 10, 0)
        };
        // The fill weights sum to 100 (34+14+15+13+12+12), so in fill sizing each weight reads as
        // that column's percent of the width.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colFeature", FillWeight = 34f });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSamples", FillWeight = 14f, DefaultCellStyle = rightAligned });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colMean", FillWeight = 15f, DefaultCellStyle = rightAligned });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSd", FillWeight = 13f, DefaultCellStyle = rightAligned });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colMin", FillWeight = 12f, DefaultCellStyle = rightAligned });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colMax", FillWeight = 12f, DefaultCellStyle = rightAligned });
        return grid;
    }

    /// <summary>
    /// Builds the sync and privacy controls, stacks part of them into this tab's column and wires
    /// every handler; the sync and export buttons start disabled.
    /// </summary>
    private void BuildSyncTab()
    {
        var heading = Color.FromArgb(48, 41, 37);
        var muted = Color.FromArgb(116, 106, 99);

        _syncIdTitleLabel = SyncCaption(muted);
        // The box shows the participant ID as it is when the tab is built and is read-only, so the
        // user can select and copy it but not edit it.
        _syncIdBox = new TextBox
        {
            Text = _identity.ParticipantId,
            ReadOnly = true,
            Font = new Font("Consolas", 10f),
            Width = 320,
            BackColor = Color.FromArgb(255, 254, 252)
        };
        _syncIdCopyButton = SyncMiniButton();
        _syncAliasTitleLabel = SyncCaption(muted);
        // MaxLength caps the alias at 10 characters as typed; each change triggers
        // RecheckAliasVisibility.
        _syncAliasBox = new TextBox
        {
            MaxLength = 10,
            Font = new Font("Segoe UI", 10f),
            Width = 200
        };
        _syncAliasGenButton = SyncMiniButton();
        _syncAliasResultLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Consolas", 10f, FontStyle.Bold),
            ForeColor = Accent,
            Margin = new Padding(6, 6, 0, 0)
        };
        _syncAliasWarnLabel = SyncNote(muted);
        _syncKeyCaption = SyncCaption(muted);
        // The key box masks its input with the system password character.
        _syncKeyBox = new TextBox
        {
            Font = new Font("Consolas", 9.5f),
            Width = 340,
            UseSystemPasswordChar = true
        };

        _syncDisclosureLabel = SyncNote(muted);
        _syncNoticeLink = new LinkLabel
        {
            AutoSize = true,
            MaximumSize = new Size(850, 0),
            Font = new Font("Segoe UI Semibold", 9f),
            LinkColor = Accent,
            ActiveLinkColor = Color.FromArgb(138, 79, 46),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = Padding.Empty
        };
        _syncConsentShare = ConsentCheck(heading);
        _syncConsentNoSeq = ConsentCheck(heading);
        _syncConsentPublic = ConsentCheck(heading);
        _syncConsentAge = ConsentCheck(heading);
        _syncVoluntaryLabel = SyncNote(muted);
        _syncButton = SyncPrimaryButton();
        _syncButton.Enabled = false;
        _syncExportButton = SyncMiniButton();
        _syncExportButton.Size = new Size(170, 38);
        _syncExportButton.Margin = new Padding(10, 0, 0, 0);
        _syncExportButton.Enabled = false;
        _syncExportHint = SyncNote(muted);
        _syncStatusLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = muted
        };

        // The history controls, the secret row and the danger row are created here but not pushed
        // into col; they are kept only in fields.
        _historyTitleLabel = SyncCaption(heading);
        _historyDescLabel = SyncNote(muted);
        _historyKeepCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9.5f),
            Width = 180,
            Margin = new Padding(0, 0, 10, 0)
        };
        _historyFreeButton = SyncMiniButton();
        _historyFreeButton.Width = 170;
        _historyStatusLabel = SyncNote(muted);

        _syncDangerCaption = SyncCaption(Color.FromArgb(150, 60, 55));
        _syncSecretCaption = SyncNote(muted);
        // The secret starts masked and read-only; the show button toggles the mask.
        _syncSecretBox = new TextBox
        {
            Text = _identity.DeletionSecret,
            ReadOnly = true,
            UseSystemPasswordChar = true,
            Font = new Font("Consolas", 9.5f),
            Width = 340,
            BackColor = Color.FromArgb(252, 249, 246)
        };
        _syncSecretShowButton = SyncMiniButton();
        _syncSecretShowButton.Width = 84;
        _syncSecretCopyButton = SyncMiniButton();
        _syncSecretSaveButton = SyncMiniButton();
        _syncSecretSaveButton.Width = 118;
        _syncSecretRestoreButton = SyncMiniButton();
        _syncSecretRestoreButton.Width = 118;
        _syncWithdrawButton = SyncMiniButton();
        _syncWithdrawButton.Width = 150;
        _syncDeleteButton = SyncDangerButton();
        _syncResetIdButton = SyncDangerButton();

        var idRow = HRow([_syncIdBox, _syncIdCopyButton]);
        var aliasRow = HRow([_syncAliasBox, _syncAliasGenButton, _syncAliasResultLabel]);
        var secretRow = HRow([_syncSecretBox, _syncSecretShowButton, _syncSecretCopyButton, _syncSecretSaveButton, _syncSecretRestoreButton]);
        var dangerRow = HRow([_syncWithdrawButton, _syncDeleteButton, _syncResetIdButton]);

        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Padding = new Padding(6, 4, 6, 6)
        };
        // The same top-gap-only helper as the arrange tab, so spacing is set by each call's second
        // argument.
        void Push(Control c, int topGap) { c.Margin = new Padding(0, topGap, 0, 0); col.Controls.Add(c); }
        Push(_syncIdTitleLabel, 2);
        Push(idRow, 4);
        Push(_syncAliasTitleLabel, 16);
        Push(aliasRow, 4);
        Push(_syncAliasWarnLabel, 3);
        Push(_syncKeyCaption, 16);
        Push(_syncKeyBox, 4);
        Push(_syncDisclosureLabel, 16);
        Push(_syncNoticeLink, 4);
        Push(_syncConsentShare, 14);
        Push(_syncConsentNoSeq, 8);
        Push(_syncConsentPublic, 8);
        Push(_syncConsentAge, 8);
        Push(_syncVoluntaryLabel, 12);
        Push(HRow([_syncButton, _syncExportButton]), 14);
        Push(_syncExportHint, 6);
        Push(_syncStatusLabel, 4);
        _privacySecretRow = secretRow;
        _privacyDangerRow = dangerRow;
        _syncTab.Controls.Add(col);

        _syncIdCopyButton.Click += (_, _) =>
        {
            // Clipboard errors are swallowed, so a failed copy leaves no status message.
            try { Clipboard.SetText(_identity.ParticipantId); } catch { }
        };

        _syncSecretShowButton.Click += (_, _) =>
        {
            // Flips the mask, then labels the button with the next action: Show while the secret
            // is masked and Hide while it is visible.
            _syncSecretBox.UseSystemPasswordChar = !_syncSecretBox.UseSystemPasswordChar;
            _syncSecretShowButton.Text = _syncSecretBox.UseSystemPasswordChar ? _strings.SyncSecretShow : _strings.SyncSecretHide;
        };

        _syncSecretSaveButton.Click += (_, _) =>
        {
            // The wait cursor is cleared in finally, so it also resets when the dialog is
            // cancelled through the early return or when writing fails.
            UseWaitCursor = true;
            try
            {
                using var dialog = new SaveFileDialog { FileName = "cafeina-recovery.txt", Filter = "Text (*.txt)|*.txt" };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The recovery body format receives the participant ID as {0} and the deletion
                // secret as {1}.
                _identity.WriteRecoveryFile(dialog.FileName, string.Format(_strings.SyncRecoveryFileBody, _identity.ParticipantId, _identity.DeletionSecret));
                _syncStatusLabel.Text = _strings.SyncRecoverySaved;
            }
            catch
            {
                // Any exception from the dialog or the file write ends here and only updates the
                // status label.
                _syncStatusLabel.Text = _strings.SyncSecretSaveFailed;
            }
            finally
            {
                UseWaitCursor = false;
            }
        };

        _syncSecretRestoreButton.Click += (_, _) =>
        {
            // The wait cursor is set around a synchronous restore call, so it shows only while
            // RestoreIdentityFromBackup runs.
            UseWaitCursor = true;
            RestoreIdentityFromBackup();
            UseWaitCursor = false;
        };

        _syncSecretCopyButton.Click += (_, _) =>
        {
            try { Clipboard.SetText(_identity.DeletionSecret); } catch { }
        };

        _syncKeyBox.TextChanged += (_, _) =>
        {
            // The key is trimmed first, so a pasted key with surrounding spaces or a trailing
            // newline still matches the length test.
            var key = _syncKeyBox.Text.Trim();
            // Only a trimmed key whose length equals SyncSettings.MaxApiKeyLength is taken: sync
            // is enabled, the key stored and saved, and the status refreshed.
            var pasted = key.Length == SyncSettings.MaxApiKeyLength;
            if (pasted)
            {
                _syncEnabled = true;
                if (!string.IsNullOrWhiteSpace(key))
                {
                    _syncApiKey = key;
                    SaveSettings();
                    RefreshSyncStatus();
                }
                return;
            }
            // Any other length shows the invalid-key message, and clearing the box clears the
            // status instead.
            _syncStatusLabel.Text = key.Length == 0 ? "" : _strings.SyncKeyInvalid;
            if (ContainsKey(key))
            {
                _syncPopup?.Close();
                Activate();
            }
        };

        _syncAliasBox.TextChanged += (_, _) => RecheckAliasVisibility();

        // The alias comes from an awaited server call; a null result leaves the previous alias
        // label unchanged.
        _syncAliasGenButton.Click += async (_, _) =>
        {
            var alias = await GenerateAliasOnServerAsync();
            if (alias is not null)
            {
                _syncAliasResultLabel.Text = alias;
            }
        };

        _syncNoticeLink.LinkClicked += (_, _) => OpenUrl("https://research-notice.example");

        _syncConsentShare.CheckedChanged += (_, _) =>
        {
            // Only the share consent also refreshes the sync warning; the other three consent
            // boxes just copy their state to a field and save.
            _syncConsentGiven = _syncConsentShare.Checked;
            SaveSettings();
            UpdateSyncWarning();
        };

        _syncConsentNoSeq.CheckedChanged += (_, _) =>
        {
            _syncConsentAnyEvent = _syncConsentNoSeq.Checked;
            SaveSettings();
        };

        _syncConsentPublic.CheckedChanged += (_, _) =>
        {
            _syncConsentPublicResearch = _syncConsentPublic.Checked;
            SaveSettings();
        };

        _syncConsentAge.CheckedChanged += (_, _) =>
        {
            _syncConsentIsMinor = _syncConsentAge.Checked;
            SaveSettings();
        };

        // These handlers await their async work, so the UI thread stays free while sync, history
        // and deletion requests run.
        _syncButton.Click += async (_, _) => await SyncNowAsync();
        _syncExportButton.Click += (_, _) => ExportSyncData();
        _historyKeepCombo.SelectedIndexChanged += async (_, _) => await RefreshHistoryKeepAsync();
        _historyFreeButton.Click += async (_, _) => await FreeHistoryAsync();
        _syncWithdrawButton.Click += async (_, _) => await WithdrawSyncAsync();
        _syncDeleteButton.Click += async (_, _) => await DeleteSyncAsync();
        _syncResetIdButton.Click += async (_, _) => await ResetIdentityAsync();
    }

    /// <summary>
    /// A width limit of 850 with height 0 makes the caption wrap at 850 px while its height grows
    /// freely.
    /// </summary>
    private static Label SyncCaption(Color color) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(850, 0),
        Font = new Font("Segoe UI Semibold", 9.5f),
        ForeColor = color,
        Margin = Padding.Empty
    };

    /// <summary>
    /// A smaller regular-weight variant of the caption, with the same 850 px wrapping width.
    /// </summary>
    private static Label SyncNote(Color color) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(850, 0),
        Font = new Font("Segoe UI", 8.5f),
        ForeColor = color,
        Margin = Padding.Empty
    };

    /// <summary>
    /// Consent boxes have a fixed width and start one line (22 px) tall; SizeConsentCheck grows the
    /// height once the text is known.
    /// </summary>
    private static CheckBox ConsentCheck(Color color) => new()
    {
        AutoSize = false,
        Width = ConsentCheckWidth,
        Height = 22,
        CheckAlign = ContentAlignment.TopLeft,
        TextAlign = ContentAlignment.TopLeft,
        Font = new Font("Segoe UI", 9.5f),
        ForeColor = color,
        BackColor = Color.Transparent,
        Margin = Padding.Empty,
        Checked = false
    };

    private static void SizeConsentCheck(CheckBox check)
    {
        // 24 px is reserved for the check glyph and the text width never drops below 10. For
        // example, a width of 600 measures text in 576 px, so a 38 px text height gives 44, while
        // a single short line still keeps the 22 px minimum.
        var textWidth = Math.Max(10, check.Width - 24);
        var size = TextRenderer.MeasureText(check.Text, check.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        check.Height = Math.Max(22, size.Height + 6);
    }

    /// <summary>
    /// Shared style for the small secondary buttons; callers widen or resize individual buttons
    /// after creation.
    /// </summary>
    private static RoundedButton SyncMiniButton() => new()
    {
        Size = new Size(96, 30),
        Font = new Font("Segoe UI Semibold", 8.5f),
        CornerRadius = 9,
        ButtonColor = Color.FromArgb(255, 254, 252),
        HoverColor = Color.FromArgb(247, 241, 236),
        PressedColor = Color.FromArgb(238, 229, 222),
        BorderColor = Color.FromArgb(211, 191, 179),
        ForeColor = Color.FromArgb(91, 58, 41),
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
        Margin = new Padding(0, 0, 8, 0)
    };

    /// <summary>
    /// The filled style for the main action on each tab; its border matches its fill colour, so no
    /// separate outline shows.
    /// </summary>
    private static RoundedButton SyncPrimaryButton() => new()
    {
        Size = new Size(200, 38),
        Font = new Font("Segoe UI Semibold", 10f),
        CornerRadius = 11,
        ButtonColor = Color.FromArgb(180, 138, 92),
        HoverColor = Color.FromArgb(164, 124, 82),
        PressedColor = Color.FromArgb(150, 112, 72),
        BorderColor = Color.FromArgb(180, 138, 92),
        ForeColor = Color.FromArgb(255, 253, 250),
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
        Margin = Padding.Empty
    };
}
