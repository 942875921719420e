using Cafeina.Services;

namespace Cafeina;

internal sealed partial class MainForm : Form
{
    // - PRIVACY TAB ----------------------------------------------------------

    private void ConfigurePrivacyGridColumns()
    {
        UiStrings t = _strings;
        _privacyAppsGrid.Columns.Clear();
        _privacyAppsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.PrivacyAppsColApp, FillWeight = 34, ReadOnly = true });
        _privacyAppsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.PrivacyAppsColCategory, FillWeight = 22, ReadOnly = true });
        _privacyAppsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.PrivacyAppsColSeen, FillWeight = 18, ReadOnly = true });
        _privacyAppsGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = t.PrivacyAppsColName, FillWeight = 13, ReadOnly = true });
        _privacyAppsGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = t.PrivacyAppsColTitle, FillWeight = 13, ReadOnly = true });
    }

    /// <summary>Handles a per-app "share" checkbox change: persist, with a one-time
    /// confirmation before titles of a new app are allowed to be collected at all.</summary>
    private void ApplyAppSharing(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _privacyAppsGrid.Rows.Count)
            return;
        DataGridViewRow row = _privacyAppsGrid.Rows[rowIndex];
        if (row.Tag is not string appKey || appKey.Length == 0)
            return;
        // Cells 3 and 4 are the name and title checkbox columns, in the order set in
        // ConfigurePrivacyGridColumns. The pattern "is true" treats a null or non-bool cell value
        // as false.
        bool shareName = row.Cells[3].Value is true;
        bool shareTitle = row.Cells[4].Value is true;

        // The confirmation is shown only the first time titles are enabled for an app. Apps that
        // already share titles are recorded in _knownTitleApps during RefreshPrivacyTab, so
        // re-ticking one of them asks nothing.
        if (shareTitle && !_knownTitleApps.Contains(appKey))
        {
            string appName = row.Cells[0].Value?.ToString() ?? "";
            if (MessageBox.Show(string.Format(_strings.QueueConfirmEnable, appName)
                                + Environment.NewLine + Environment.NewLine
                                + _strings.PrivacyTitlesWarning,
                                _strings.PrivacyAppsColTitle,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                // Restoring the saved flag, not clearing it, keeps an outer populate pass that is
                // already running still marked as running. The flag stops the programmatic un-tick
                // from being handled as a user change.
                bool saved = _populatingCombos;
                _populatingCombos = true;
                row.Cells[4].Value = false;   // un-tick the box
                _populatingCombos = saved;
                return;
            }
            // The app is remembered only after the user says Yes. A declined prompt appears again
            // on the next attempt.
            _knownTitleApps.Add(appKey);
        }

        try
        {
            using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
            store.Initialize();
            store.SetAppSharing(appKey, shareName, shareTitle, null);
        }
        catch
        {
            // A failed write must not crash the settings window.
        }

        // The grid is rebuilt from the store, so a write that failed and was swallowed shows up as
        // the box returning to its stored state.
        RefreshPrivacyTab();
    }

    /// <summary>
    /// Approves or deletes every selected queue row. With nothing selected, or no row carrying a
    /// long id in its Tag, the store is never opened.
    /// </summary>
    private void ActOnSelectedTitles(bool approve)
    {
        List<long> ids = new();
        foreach (DataGridViewRow row in _queueGrid.SelectedRows)
        {
            if (row.Tag is long id)
                ids.Add(id);
        }
        if (ids.Count == 0)
            return;

        try
        {
            using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
            store.Initialize();
            // All ids go through a single store instance. If one call throws, the ids after it are
            // skipped, while the ones already done stay applied.
            foreach (long id in ids)
            {
                if (approve)
                    store.ApproveTitle(id);
                else
                    store.DeleteTitles(id);
            }
        }
        catch
        {
            // The queue stays as it was; never break the settings window.
        }

        RefreshTitleQueue();
    }

    private void DeleteAllTitles()
    {
        if (MessageBox.Show(_strings.QueueConfirmAll, _strings.QueueTitle,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
            store.Initialize();
            // Id 0 is passed here to remove the whole queue, after the confirmation above.
            store.DeleteTitles(0);
        }
        catch
        {
        }

        RefreshTitleQueue();
    }

    private void PruneTitlesNow()
    {
        try
        {
            using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
            store.Initialize();
            // Prunes by the retention days currently chosen in the keep combo.
            store.PruneTitles(_titleRetentionDays);
        }
        catch
        {
        }

        RefreshTitleQueue();
    }

    private void RefreshTitleQueue()
    {
        if (_queueGrid == null)
            return;

        UiStrings t = _strings;
        List<InputProfile.TitleQueueRow> rows;
        int pending;
        try
        {
            InputProfile.ProfileReader reader = new();
            // At most 500 rows are shown. The pending count comes from a separate query, so it can
            // be larger than the number of rows displayed.
            rows = reader.GetTitleQueue(500);
            pending = reader.PendingTitleCount();
        }
        catch
        {
            rows = new();
            pending = 0;
        }

        _queueGrid.Rows.Clear();
        foreach (InputProfile.TitleQueueRow row in rows)
        {
            int index = _queueGrid.Rows.Add(new object[]
            {
                row.CapturedUtc,
                row.AppName.Length > 0 ? row.AppName : row.AppKey[..Math.Min(8, row.AppKey.Length)],
                row.Title,
                row.Approved ? t.QueueStateOk : t.QueueStateNew
            });
            // The Tag holds the queue id that ActOnSelectedTitles reads back.
            _queueGrid.Rows[index].Tag = row.Id;
        }

        _queueGrid.Visible = rows.Count > 0;
        // QueuePending is formatted with the pending count, not the row count.
        _queueStatusLabel.Text = rows.Count == 0 ? t.QueueEmpty : string.Format(t.QueuePending, pending);
        _queueApproveButton.Enabled = rows.Count > 0;
        _queueDeleteButton.Enabled = rows.Count > 0;
        _queueDeleteAllButton.Enabled = rows.Count > 0;
    }

    private void ConfigureQueueColumns()
    {
        UiStrings t = _strings;
        _queueGrid.Columns.Clear();
        _queueGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColWhen, FillWeight = 17, ReadOnly = true });
        _queueGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColApp, FillWeight = 17, ReadOnly = true });
        _queueGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColText, FillWeight = 51, ReadOnly = true });
        _queueGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColState, FillWeight = 15, ReadOnly = true });

        // The flag marks the combo as being filled by code, so the selection made below is not
        // treated as a user choice.
        _populatingCombos = true;
        _queueKeepCombo.Items.Clear();
        foreach (int days in TitleRetentionChoices)
            _queueKeepCombo.Items.Add(string.Format(_strings.HistoryKeepDays, days));
        int i = Array.IndexOf(TitleRetentionChoices, _titleRetentionDays);
        // A stored retention value that is not one of the choices falls back to the second entry.
        _queueKeepCombo.SelectedIndex = i >= 0 ? i : 1;
        _populatingCombos = false;
    }

    // - APPS TAB ------------------------------------------------------------

    private void BuildAppsTab()
    {
        FlowLayoutPanel col = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(2, 0, 2, 12) };
        Color ink = Color.FromArgb(48, 41, 37);
        Color muted = Color.FromArgb(116, 106, 99);
        // AutoSize with a maximum width lets these labels wrap and grow to fit their text.
        Label Note(Color colour) => new()
        {
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            Width = 620,
            Height = 1,
            Font = new Font("Segoe UI", 9.0f),
            ForeColor = colour
        };
        void Add(Control control, int gapAbove)
        {
            control.Margin = new Padding(0, gapAbove, 0, 0);
            col.Controls.Add(control);
        }

        _appsIntroLabel = Note(muted);
        _appsGrid = BuildStyledGrid();
        _appsGrid.Width = 620;
        _appsGrid.Height = 230;
        _appsGrid.ReadOnly = false;
        _appsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _appsGrid.MultiSelect = false;
        _appsEmptyLabel = Note(muted);
        _appsResetButton = SyncMiniButton();
        _appsResetButton.Width = 230;
        _appsVocabTitle = SyncCaption(ink);
        _appsVocabDesc = Note(muted);
        _appsVocabGrid = BuildStyledGrid();
        _appsVocabGrid.Width = 620;
        _appsVocabGrid.Height = 240;

        _appsTitlesTitle = SyncCaption(ink);
        _appsTitlesDesc = Note(muted);
        _appsTitlesGrid = BuildStyledGrid();
        _appsTitlesGrid.Width = 620;
        _appsTitlesGrid.Height = 150;
        _appsTitlesNoneLabel = Note(muted);
        _appsGoPrivacyButton = SyncMiniButton();
        _appsGoPrivacyButton.Width = 230;

        // This order sets the top-down layout: the titles section sits between the app grid and
        // the vocabulary grid.
        Add(_appsIntroLabel, 2);
        Add(_appsGrid, 16);
        Add(_appsEmptyLabel, 4);
        Add(_appsResetButton, 8);
        Add(_appsTitlesTitle, 26);
        Add(_appsTitlesDesc, 4);
        Add(_appsTitlesGrid, 8);
        Add(_appsTitlesNoneLabel, 4);
        Add(_appsGoPrivacyButton, 8);
        Add(_appsVocabTitle, 26);
        Add(_appsVocabDesc, 4);
        Add(_appsVocabGrid, 8);

        _appsTab.Controls.Add(col);

        _appsGoPrivacyButton.Click += (_, _) => _tabControl.SelectedTab = _privacyTab;
        _appsResetButton.Click += (_, _) =>
        {
            if (MessageBox.Show(_strings.AppsResetConfirm, _strings.AppsResetButton,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            try
            {
                using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
                store.Initialize();
                store.ResetAppCategories();
            }
            catch
            {
            }

            RefreshAppsTab();
        };

        _appsGrid.SelectionChanged += (_, _) => RefreshAppTitles();
        // A combo edit is committed as soon as it becomes dirty, so CellValueChanged fires when an
        // item is picked instead of waiting until the cell loses focus.
        _appsGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_appsGrid.IsCurrentCellDirty)
                _appsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _appsGrid.CellValueChanged += (_, e) =>
        {
            // Only column 1, the category combo, writes anything, and only when the change comes
            // from the user rather than a grid rebuild.
            if (e.RowIndex < 0 || e.ColumnIndex != 1 || _populatingCombos)
                return;
            // The save rebuilds the grid, so it waits until the grid has finished moving its current cell.
            if (_appsGrid.Rows[e.RowIndex].Cells[1].Value is string picked)
                BeginInvoke(new Action(() => SetSelectedAppCategory(picked, e.RowIndex)));
        };
        // Errors from combo values are suppressed so the grid does not throw.
        _appsGrid.DataError += (_, e) => e.ThrowException = false;
    }

    /// <summary>
    /// A null category is passed through to the store as the override. A non-null name must be one
    /// of AppCategories.All. A rowIndex below zero means the current row.
    /// </summary>
    private void SetSelectedAppCategory(string? category, int rowIndex = -1)
    {
        if (rowIndex < 0)
            rowIndex = _appsGrid.CurrentRow?.Index ?? -1;
        if (rowIndex < 0 || rowIndex >= _appsGrid.Rows.Count)
            return;
        if (_appsGrid.Rows[rowIndex].Tag is not string appKey || appKey.Length == 0)
            return;
        if (category != null && !InputProfile.AppCategories.All.Contains(category))
            return;

        try
        {
            using InputProfile.ProfileStore store = new(InputProfile.ProfileStore.DefaultPath());
            store.Initialize();
            store.SetAppCategoryOverride(appKey, category);
        }
        catch
        {
        }

        RefreshAppsTab();
    }

    private void RefreshAppsTab()
    {
        if (_appsGrid == null)
            return;

        UiStrings t = _strings;
        _appsIntroLabel.Text = t.AppsIntro;
        _appsVocabTitle.Text = t.AppsVocabTitle;
        _appsVocabDesc.Text = t.AppsVocabDesc;
        _appsTitlesTitle.Text = t.AppsTitlesTitle;
        _appsTitlesDesc.Text = t.AppsTitlesDesc;
        _appsGoPrivacyButton.Text = t.AppsGoPrivacy;
        _appsResetButton.Text = t.AppsResetButton;

        List<InputProfile.AppRow> rows;
        try
        {
            rows = new InputProfile.ProfileReader().GetApps();
        }
        catch
        {
            rows = new();
        }

        // The selected app's key is saved before the grid is cleared, so the same app can be
        // selected again after the rebuild.
        string previous = _appsGrid.CurrentRow?.Tag as string ?? "";
        // Filling the rows sets the combo cells, and this flag keeps that from writing category
        // overrides back to the store.
        _populatingCombos = true;
        _appsGrid.Rows.Clear();
        foreach (InputProfile.AppRow row in rows)
        {
            // An app without a name is shown as its category in parentheses.
            string name = !string.IsNullOrEmpty(row.Name) ? row.Name! : "(" + row.Category + ")";
            int index = _appsGrid.Rows.Add(new object[]
            {
                name,
                row.CategoryOverride ?? row.Category,
                row.CategoryOverride != null ? t.AppsSourceYou : t.AppsSourceTable,
                row.Windows,
                row.Keystrokes,
                row.LastSeen
            });
            _appsGrid.Rows[index].Tag = row.Key;
        }
        _populatingCombos = false;

        _appsGrid.Visible = rows.Count > 0;
        _appsEmptyLabel.Text = rows.Count > 0 ? "" : t.AppsEmpty;
        _appsResetButton.Enabled = rows.Count > 0;

        if (previous.Length > 0)
        {
            foreach (DataGridViewRow row in _appsGrid.Rows)
            {
                if (row.Tag as string == previous)
                {
                    _appsGrid.CurrentCell = row.Cells[0];
                    break;
                }
            }
        }

        RefreshAppTitles();
    }

    private void RefreshAppTitles()
    {
        if (_appsTitlesGrid == null)
            return;

        UiStrings t = _strings;
        // With no current row the key is empty and no query runs, so the titles list shows its
        // empty label.
        string appKey = _appsGrid.CurrentRow?.Tag as string ?? "";
        List<InputProfile.TitleQueueRow> rows;
        try
        {
            rows = appKey.Length == 0
                ? new()
                : new InputProfile.ProfileReader().GetTitleQueue(500)
                    .Where(r => string.Equals(r.AppKey, appKey, StringComparison.Ordinal))
                    .ToList();
        }
        catch
        {
            rows = new();
        }

        _appsTitlesGrid.Rows.Clear();
        foreach (InputProfile.TitleQueueRow row in rows)
        {
            _appsTitlesGrid.Rows.Add(new object[]
            {
                row.CapturedUtc,
                row.Title,
                row.Approved ? t.QueueStateOk : t.QueueStateNew
            });
        }
        _appsTitlesGrid.Visible = rows.Count > 0;
        _appsTitlesNoneLabel.Text = rows.Count > 0 ? "" : t.AppsTitlesNone;
    }

    private void ConfigureAppsGridColumns()
    {
        UiStrings t = _strings;
        _appsGrid.Columns.Clear();
        _appsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColApp, FillWeight = 26, ReadOnly = true });

        DataGridViewComboBoxColumn combo = new()
        {
            HeaderText = t.AppsColCategory,
            FillWeight = 20,
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox
        };
        foreach (string category in InputProfile.AppCategories.All)
            combo.Items.Add(category);
        _appsGrid.Columns.Add(combo);

        _appsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColSource, FillWeight = 16, ReadOnly = true });
        _appsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColWindows, FillWeight = 11, ReadOnly = true });
        _appsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColKeys, FillWeight = 13, ReadOnly = true });
        _appsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColSeen, FillWeight = 14, ReadOnly = true });

        _appsVocabGrid.Columns.Clear();
        _appsVocabGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsColCategory, FillWeight = 22, ReadOnly = true });
        _appsVocabGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.AppsVocabTitle, FillWeight = 78, ReadOnly = true });
        _appsVocabGrid.Rows.Clear();
        foreach (string category in InputProfile.AppCategories.All)
        {
            string meaning = t.CategoryHelp.TryGetValue(category, out string? text) ? text : "";
            _appsVocabGrid.Rows.Add(category, meaning);
        }

        _appsTitlesGrid.Columns.Clear();
        _appsTitlesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColWhen, FillWeight = 20, ReadOnly = true });
        _appsTitlesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColText, FillWeight = 62, ReadOnly = true });
        _appsTitlesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t.QueueColState, FillWeight = 18, ReadOnly = true });
    }

    private void RefreshPrivacyTab()
    {
        if (_privacyCollectState == null)
            return;

        UiStrings t = _strings;
        // The block below sets the toggle under the flag so its change handler ignores this
        // programmatic update.
        _privacyCollectState.Text = _profileCheck.Checked ? t.PrivacyCollectOn : t.PrivacyCollectOff;
        {
            bool saved = _populatingCombos;
            _populatingCombos = true;
            _privacyAppsToggle.Checked = _collectApps;
            _populatingCombos = saved;
        }

        List<InputProfile.AppRow> rows;
        try
        {
            rows = new InputProfile.ProfileReader().GetApps();
        }
        catch
        {
            rows = new();
        }

        _privacyAppsGrid.Rows.Clear();
        foreach (InputProfile.AppRow row in rows)
        {
            string name = !string.IsNullOrEmpty(row.Name) ? row.Name! : "(" + row.Category + ")";
            int index = _privacyAppsGrid.Rows.Add(new object[]
            {
                name,
                row.Category,
                row.LastSeen,
                row.ShareName,
                row.ShareTitle
            });
            _privacyAppsGrid.Rows[index].Tag = row.Key;
            // Apps already sharing titles are added to the known set, so ApplyAppSharing does not
            // ask for confirmation for them again.
            if (row.ShareTitle)
                _knownTitleApps.Add(row.Key);
        }
        _privacyAppsGrid.Visible = rows.Count > 0;
        _privacyAppsEmptyLabel.Visible = rows.Count == 0;
        _privacyAppsEmptyLabel.Text = t.PrivacyAppsEmpty;
        foreach (DataGridViewRow r in _privacyAppsGrid.Rows)
            r.Cells[4].ToolTipText = t.PrivacyTitlesWarning;

        RefreshTitleQueue();
    }
}
