using System.ComponentModel;
using Cafeina.Controls;
using Cafeina.InputProfile;
using Cafeina.Models;
using Cafeina.Services;
using Cafeina.State;
using Cafeina.Sync;

namespace Cafeina;

internal sealed partial class MainForm : Form
{
    /// <summary>Width of the consent check boxes; SizeConsentCheck grows them downward.</summary>
    private const int ConsentCheckWidth = 760;
    /// <summary>Seconds the lock warning counts down before the screen locks.</summary>
    private const int LockGraceSeconds = 15;
    private const string ConsentVersion = "1.0";
    private const string PrivacyNoticeVersion = "1.0";
    /// <summary>Offered history retention periods, in days; 0 keeps everything.</summary>
    private static readonly int[] HistoryKeepChoices = { 0, 7, 30, 90 };

    private readonly IContainer components = new Container();
    private readonly UiStrings _strings;
    private ResearchIdentity _identity;

    // Settings, read from AppSettings in the constructor and written back by SaveSettings.
    private readonly List<WindowRule> _windowRules;
    private string _syncApiKey;
    private bool _syncEnabled;
    private bool _syncConsentGiven;
    private bool _syncConsentAnyEvent;
    private bool _syncConsentPublicResearch;
    private bool _syncConsentIsMinor;
    private string _syncAlias;
    private string _localConsentAt;
    private int _titleRetentionDays;
    private bool _collectApps;
    private bool _inputProfileEnabled;
    private int _historyKeepDays;
    private readonly string _serverUrl;

    private bool _populatingCombos;
    private readonly HashSet<string> _knownTitleApps = new(StringComparer.Ordinal);
    private DriftScore? _lastDrift;
    private int _consecutiveDriftWindows;
    private DateTimeOffset _lastDriftToastAt = DateTimeOffset.MinValue;
    private Form? _syncPopup;

    private readonly TabControl _tabControl = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f), Padding = new Point(14, 6) };
    private readonly TabPage _trackerTab = new();
    private readonly TabPage _mouseTab = new();
    private readonly TabPage _motorTab = new();
    private readonly TabPage _privacyTab = new();
    private readonly TabPage _appsTab = new();
    private readonly TabPage _arrangeTab = new();
    private readonly TabPage _syncTab = new();
    private Label _brandLabel = null!;
    private Label _subtitleLabel = null!;
    private LinkLabel _updateLink = null!;

    // Tracker tab.
    private CheckBox _profileCheck = null!;
    private Label _profileDescLabel = null!;
    private CheckBox _driftWarningCheck = null!;
    private Label _driftDescLabel = null!;
    private NumericUpDown _driftSigmaInput = null!;
    private Label _driftBaselineLabel = null!;
    private CheckBox _lockOnDivergenceCheck = null!;
    private Label _lockDescLabel = null!;
    private RoundedButton _lockTestButton = null!;

    // Mouse data tab.
    private Label _monitorLabel = null!;
    private ComboBox _monitorCombo = null!;
    private HeatmapView _heatmapView = null!;
    private RoundedButton _captureButton = null!;
    private Label _mouseStatusLabel = null!;

    // Movement tab.
    private DataGridView _motorGrid = null!;
    private Label _motorStatusLabel = null!;
    private ComboBox _motorPeriodCombo = null!;
    private MotorHistogramView _speedHistogram = null!;
    private MotorHistogramView _accelHistogram = null!;
    private Label _motorParamsLabel = null!;

    // Privacy tab.
    private Label _privacyIntroLabel = null!;
    private Label _privacyCollectTitle = null!;
    private Label _privacyCollectState = null!;
    private RoundedButton _privacyGoTrackerButton = null!;
    private Label _privacyAppsTitleLabel = null!;
    private Label _privacyAppsDescLabel = null!;
    private CheckBox _privacyAppsToggle = null!;
    private DataGridView _privacyAppsGrid = null!;
    private Label _privacyAppsEmptyLabel = null!;
    private Label _queueTitleLabel = null!;
    private Label _queueDescLabel = null!;
    private DataGridView _queueGrid = null!;
    private Label _queueStatusLabel = null!;
    private RoundedButton _queueApproveButton = null!;
    private RoundedButton _queueDeleteButton = null!;
    private RoundedButton _queueDeleteAllButton = null!;
    private Label _queueKeepLabel = null!;
    private ComboBox _queueKeepCombo = null!;
    private Label _privacySendTitle = null!;
    private Label _privacySendDesc = null!;
    private RoundedButton _privacyGoSyncButton = null!;
    private Control _privacySecretRow = null!;
    private Control _privacyDangerRow = null!;

    // Applications tab.
    private Label _appsIntroLabel = null!;
    private DataGridView _appsGrid = null!;
    private Label _appsEmptyLabel = null!;
    private RoundedButton _appsResetButton = null!;
    private Label _appsVocabTitle = null!;
    private Label _appsVocabDesc = null!;
    private DataGridView _appsVocabGrid = null!;
    private Label _appsTitlesTitle = null!;
    private Label _appsTitlesDesc = null!;
    private DataGridView _appsTitlesGrid = null!;
    private Label _appsTitlesNoneLabel = null!;
    private RoundedButton _appsGoPrivacyButton = null!;

    // Windows tab.
    private Label _arrangeTitleLabel = null!;
    private Label _arrangeDescLabel = null!;
    private Label _arrangeAppCaption = null!;
    private ComboBox _arrangeAppCombo = null!;
    private RoundedButton _arrangeRefreshButton = null!;
    private RadioButton _arrangeLeftRadio = null!;
    private RadioButton _arrangeRightRadio = null!;
    private RoundedButton _arrangeAddButton = null!;
    private ListView _arrangeList = null!;
    private RoundedButton _arrangeRemoveButton = null!;
    private RoundedButton _arrangeNowButton = null!;
    private RoundedButton _arrangeMaximizeButton = null!;
    private Label _arrangeStatusLabel = null!;

    // Sync tab.
    private Label _syncIdTitleLabel = null!;
    private TextBox _syncIdBox = null!;
    private RoundedButton _syncIdCopyButton = null!;
    private Label _syncAliasTitleLabel = null!;
    private TextBox _syncAliasBox = null!;
    private RoundedButton _syncAliasGenButton = null!;
    private Label _syncAliasResultLabel = null!;
    private Label _syncAliasWarnLabel = null!;
    private Label _syncKeyCaption = null!;
    private TextBox _syncKeyBox = null!;
    private Label _syncDisclosureLabel = null!;
    private LinkLabel _syncNoticeLink = null!;
    private CheckBox _syncConsentShare = null!;
    private CheckBox _syncConsentNoSeq = null!;
    private CheckBox _syncConsentPublic = null!;
    private CheckBox _syncConsentAge = null!;
    private Label _syncVoluntaryLabel = null!;
    private RoundedButton _syncButton = null!;
    private RoundedButton _syncExportButton = null!;
    private Label _syncExportHint = null!;
    private Label _syncStatusLabel = null!;
    private Label _historyTitleLabel = null!;
    private Label _historyDescLabel = null!;
    private ComboBox _historyKeepCombo = null!;
    private RoundedButton _historyFreeButton = null!;
    private Label _historyStatusLabel = null!;
    private Label _syncDangerCaption = null!;
    private Label _syncSecretCaption = null!;
    private TextBox _syncSecretBox = null!;
    private RoundedButton _syncSecretShowButton = null!;
    private RoundedButton _syncSecretCopyButton = null!;
    private RoundedButton _syncSecretSaveButton = null!;
    private RoundedButton _syncSecretRestoreButton = null!;
    private RoundedButton _syncWithdrawButton = null!;
    private RoundedButton _syncDeleteButton = null!;
    private RoundedButton _syncResetIdButton = null!;

    public MainForm()
    {
        var settings = AppSettings.Load();
        _windowRules = settings.WindowRules;
        _syncApiKey = settings.SyncApiKey;
        _syncEnabled = settings.SyncEnabled;
        _syncConsentGiven = settings.SyncConsentGiven;
        _syncConsentAnyEvent = settings.SyncConsentAnyEvent;
        _syncConsentPublicResearch = settings.SyncConsentPublicResearch;
        _syncConsentIsMinor = settings.SyncConsentIsMinor;
        _syncAlias = settings.SyncAlias;
        _localConsentAt = settings.LocalConsentAt;
        _titleRetentionDays = settings.TitleRetentionDays;
        _collectApps = settings.CollectApps;
        _inputProfileEnabled = settings.InputProfileEnabled;
        _historyKeepDays = settings.HistoryKeepDays;
        _serverUrl = settings.ServerUrl;

        _identity = ResearchIdentity.LoadOrCreate();
        _strings = Localization.For(Localization.NormalizeCulture(null!));

        try
        {
            // The database exists from the first start on, so the reader finds its schema.
            using var store = new ProfileStore(ProfileStore.DefaultPath());
            store.Initialize();
        }
        catch
        {
            // The tabs show their empty texts when the profile cannot be opened.
        }

        SuspendLayout();
        Icon = LoadApplicationIcon();
        Text = "Cafeina";
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(250, 247, 244);
        ClientSize = new Size(1000, 760);
        MinimumSize = new Size(820, 600);
        StartPosition = FormStartPosition.CenterScreen;

        _tabControl.TabPages.AddRange(new[] { _trackerTab, _mouseTab, _motorTab, _privacyTab, _appsTab, _arrangeTab, _syncTab });
        foreach (TabPage page in _tabControl.TabPages)
        {
            page.BackColor = BackColor;
            page.Padding = new Padding(12);
        }

        BuildTrackerTab();
        BuildMouseTab();
        BuildArrangeTab();
        BuildMotorTab();
        BuildSyncTab();
        BuildAppsTab();
        BuildPrivacyTab();

        Controls.Add(_tabControl);
        Controls.Add(BuildHeader());
        ResumeLayout();

        LoadControlsFromSettings(settings);
        ApplyTexts(_strings);
        StartBackgroundWork();
    }

    private Control BuildHeader()
    {
        _brandLabel = new Label
        {
            Text = "Cafeina",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 16f),
            ForeColor = Accent,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 12, 0)
        };
        _brandLabel.Click += (_, _) => OpenSite();
        _subtitleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(116, 106, 99),
            Margin = new Padding(0, 9, 12, 0)
        };
        _updateLink = new LinkLabel
        {
            AutoSize = true,
            Visible = false,
            Font = new Font("Segoe UI Semibold", 9f),
            LinkColor = Accent,
            Margin = new Padding(0, 9, 0, 0)
        };
        _updateLink.LinkClicked += (_, _) =>
        {
            if (_updateLink.Tag is string url)
            {
                OpenUrl(url);
            }
        };
        var header = HRow([_brandLabel, _subtitleLabel, _updateLink]);
        header.Dock = DockStyle.Top;
        header.AutoSize = false;
        header.Height = 48;
        header.Padding = new Padding(14, 8, 14, 0);
        return header;
    }

    private void BuildTrackerTab()
    {
        var heading = Color.FromArgb(48, 41, 37);
        var muted = Color.FromArgb(116, 106, 99);
        CheckBox Toggle() => new()
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10.5f),
            ForeColor = heading,
            BackColor = Color.Transparent
        };

        _profileCheck = Toggle();
        _profileDescLabel = SyncNote(muted);
        _driftWarningCheck = Toggle();
        _driftDescLabel = SyncNote(muted);
        _driftSigmaInput = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 10,
            DecimalPlaces = 1,
            Increment = 0.5m,
            Width = 70,
            Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(0, 0, 6, 0)
        };
        _driftBaselineLabel = SyncNote(muted);
        _driftBaselineLabel.Margin = new Padding(10, 5, 0, 0);
        _lockOnDivergenceCheck = Toggle();
        _lockDescLabel = SyncNote(muted);
        _lockTestButton = SyncMiniButton();

        _trackerTab.Controls.Add(TabColumn(
            (_profileCheck, 2),
            (_profileDescLabel, 4),
            (_driftWarningCheck, 24),
            (_driftDescLabel, 4),
            (HRow([_driftSigmaInput, new Label { Text = "σ", AutoSize = true, Margin = new Padding(0, 5, 0, 0) }, _driftBaselineLabel]), 6),
            (_lockOnDivergenceCheck, 24),
            (_lockDescLabel, 4),
            (_lockTestButton, 8)));

        _profileCheck.CheckedChanged += (_, _) =>
        {
            if (_populatingCombos)
            {
                return;
            }
            // Turning collection on asks for the local research consent once; a declined consent
            // leaves the box unticked.
            if (_profileCheck.Checked && !EnsureLocalResearchConsent(false))
            {
                _populatingCombos = true;
                _profileCheck.Checked = false;
                _populatingCombos = false;
            }
            _inputProfileEnabled = _profileCheck.Checked;
            SaveSettings();
            RefreshPrivacyTab();
        };
        _driftWarningCheck.CheckedChanged += (_, _) =>
        {
            if (!_populatingCombos)
            {
                SaveSettings();
            }
        };
        _driftSigmaInput.ValueChanged += (_, _) =>
        {
            if (!_populatingCombos)
            {
                SaveSettings();
            }
        };
        _lockOnDivergenceCheck.CheckedChanged += (_, _) =>
        {
            if (!_populatingCombos)
            {
                SaveSettings();
            }
        };
        _lockTestButton.Click += (_, _) => RequestSecurityLock(_strings.LockTestReason, testMode: true);
    }

    private void BuildMouseTab()
    {
        _monitorLabel = StatusLabel();
        _monitorLabel.Margin = new Padding(0, 6, 6, 0);
        _monitorCombo = FilterCombo(260);
        _captureButton = SyncMiniButton();
        _captureButton.Width = 140;
        _mouseStatusLabel = StatusLabel();
        _heatmapView = new HeatmapView { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f) };
        _mouseTab.Controls.Add(BuildProfileLayout(_mouseStatusLabel, _heatmapView, [_monitorLabel, _monitorCombo, _captureButton]));
    }

    private void BuildPrivacyTab()
    {
        var heading = Color.FromArgb(48, 41, 37);
        var muted = Color.FromArgb(116, 106, 99);

        _privacyIntroLabel = SyncNote(muted);
        _privacyIntroLabel.Font = new Font("Segoe UI", 9.5f);
        _privacyCollectTitle = SyncCaption(heading);
        _privacyCollectState = SyncNote(muted);
        _privacyGoTrackerButton = SyncMiniButton();
        _privacyGoTrackerButton.Width = 200;
        _privacyAppsTitleLabel = SyncCaption(heading);
        _privacyAppsDescLabel = SyncNote(muted);
        _privacyAppsToggle = new CheckBox { AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = heading };
        _privacyAppsGrid = BuildStyledGrid();
        _privacyAppsGrid.Size = new Size(820, 200);
        _privacyAppsEmptyLabel = SyncNote(muted);
        _queueTitleLabel = SyncCaption(heading);
        _queueDescLabel = SyncNote(muted);
        _queueGrid = BuildStyledGrid();
        _queueGrid.Size = new Size(820, 200);
        _queueStatusLabel = SyncNote(muted);
        _queueApproveButton = SyncMiniButton();
        _queueApproveButton.Width = 160;
        _queueDeleteButton = SyncMiniButton();
        _queueDeleteButton.Width = 160;
        _queueDeleteAllButton = SyncDangerButton();
        _queueKeepLabel = SyncNote(muted);
        _queueKeepLabel.Margin = new Padding(16, 8, 6, 0);
        _queueKeepCombo = FilterCombo(140);
        _privacySendTitle = SyncCaption(heading);
        _privacySendDesc = SyncNote(muted);
        _privacyGoSyncButton = SyncMiniButton();
        _privacyGoSyncButton.Width = 200;

        _privacyTab.Controls.Add(TabColumn(
            (_privacyIntroLabel, 2),
            (_privacyCollectTitle, 18),
            (_privacyCollectState, 4),
            (_privacyGoTrackerButton, 6),
            (_privacyAppsTitleLabel, 22),
            (_privacyAppsDescLabel, 4),
            (_privacyAppsToggle, 8),
            (_privacyAppsGrid, 6),
            (_privacyAppsEmptyLabel, 4),
            (_queueTitleLabel, 22),
            (_queueDescLabel, 4),
            (_queueGrid, 8),
            (_queueStatusLabel, 4),
            (HRow([_queueApproveButton, _queueDeleteButton, _queueDeleteAllButton, _queueKeepLabel, _queueKeepCombo]), 6),
            (_privacySendTitle, 22),
            (_privacySendDesc, 4),
            (_privacyGoSyncButton, 6),
            (_historyTitleLabel, 22),
            (_historyDescLabel, 4),
            (HRow([_historyKeepCombo, _historyFreeButton]), 6),
            (_historyStatusLabel, 4),
            (_syncDangerCaption, 22),
            (_syncSecretCaption, 4),
            (_privacySecretRow, 6),
            (_privacyDangerRow, 10)));

        // The name and title columns are read-only, so a click on one of their cells flips the
        // value here and hands the row on.
        _privacyAppsGrid.CellContentClick += (_, e) =>
        {
            if (e.RowIndex < 0 || (e.ColumnIndex != 3 && e.ColumnIndex != 4))
            {
                return;
            }
            var cell = _privacyAppsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            cell.Value = cell.Value is not true;
            ApplyAppSharing(e.RowIndex);
        };
        _queueApproveButton.Click += (_, _) => ActOnSelectedTitles(true);
        _queueDeleteButton.Click += (_, _) => ActOnSelectedTitles(false);
        _queueDeleteAllButton.Click += (_, _) => DeleteAllTitles();
        _queueKeepCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_populatingCombos || _queueKeepCombo.SelectedIndex < 0)
            {
                return;
            }
            _titleRetentionDays = TitleRetentionChoices[_queueKeepCombo.SelectedIndex];
            SaveSettings();
            PruneTitlesNow();
        };
        _privacyAppsToggle.CheckedChanged += (_, _) =>
        {
            if (_populatingCombos)
            {
                return;
            }
            _collectApps = _privacyAppsToggle.Checked;
            SaveSettings();
        };
        _privacyGoTrackerButton.Click += (_, _) => _tabControl.SelectedTab = _trackerTab;
        _privacyGoSyncButton.Click += (_, _) => _tabControl.SelectedTab = _syncTab;
        _privacyTab.Enter += (_, _) => RefreshPrivacyTab();
        // Not on Enter: focus comes back to the tab while the grid moves its current cell out of an edit.
        _tabControl.SelectedIndexChanged += (_, _) =>
        {
            if (_tabControl.SelectedTab == _appsTab)
            {
                RefreshAppsTab();
            }
        };
    }

    /// <summary>Puts the stored choices into the controls without treating them as user changes.</summary>
    private void LoadControlsFromSettings(AppSettings settings)
    {
        _populatingCombos = true;
        _profileCheck.Checked = _inputProfileEnabled;
        _driftWarningCheck.Checked = settings.DriftWarningEnabled;
        _driftSigmaInput.Value = Math.Min(_driftSigmaInput.Maximum, Math.Max(_driftSigmaInput.Minimum, settings.DriftSigma));
        _lockOnDivergenceCheck.Checked = settings.LockOnDivergence;
        _populatingCombos = false;

        _syncConsentShare.Checked = _syncConsentGiven;
        _syncConsentNoSeq.Checked = _syncConsentAnyEvent;
        _syncConsentPublic.Checked = _syncConsentPublicResearch;
        _syncConsentAge.Checked = _syncConsentIsMinor;
        _syncKeyBox.Text = _syncApiKey;
        _syncAliasBox.Text = AliasBuilder.SlugOf(_syncAlias);
        _syncAliasResultLabel.Text = _syncAlias;
    }

    private void SaveSettings()
    {
        var settings = new AppSettings
        {
            WindowRules = _windowRules,
            SyncApiKey = _syncApiKey,
            SyncEnabled = _syncEnabled,
            SyncConsentGiven = _syncConsentGiven,
            SyncConsentAnyEvent = _syncConsentAnyEvent,
            SyncConsentPublicResearch = _syncConsentPublicResearch,
            SyncConsentIsMinor = _syncConsentIsMinor,
            SyncAlias = _syncAlias,
            LocalConsentAt = _localConsentAt,
            TitleRetentionDays = _titleRetentionDays,
            CollectApps = _collectApps,
            InputProfileEnabled = _inputProfileEnabled,
            DriftWarningEnabled = _driftWarningCheck.Checked,
            DriftSigma = _driftSigmaInput.Value,
            LockOnDivergence = _lockOnDivergenceCheck.Checked,
            HistoryKeepDays = _historyKeepDays,
            ServerUrl = _serverUrl
        };
        try
        {
            settings.Save();
        }
        catch
        {
            // A settings file that cannot be written must not break the window.
        }
    }

    private void ApplyTexts(UiStrings s)
    {
        _subtitleLabel.Text = s.BrandSubtitle;
        _trackerTab.Text = s.TrackerTab;
        _mouseTab.Text = s.MouseTab;
        _motorTab.Text = s.MotorTab;
        _privacyTab.Text = s.PrivacyTab;
        _appsTab.Text = s.AppsTab;
        _arrangeTab.Text = s.ArrangeTab;
        _syncTab.Text = s.SyncTab;

        _profileCheck.Text = s.ProfileTitle;
        _profileDescLabel.Text = s.ProfileDesc;
        _driftWarningCheck.Text = s.DriftTitle;
        _driftDescLabel.Text = s.DriftDescription;
        _lockOnDivergenceCheck.Text = s.LockTitle;
        _lockDescLabel.Text = s.LockDescription;
        _lockTestButton.Text = s.LockTest;
        ShowDriftBaseline();

        _monitorLabel.Text = s.MonitorLabel;
        _captureButton.Text = s.CaptureBackground;
        _heatmapView.EmptyText = s.ProfileEmptyHint;

        _motorGrid.Columns["colFeature"].HeaderText = s.ColFeature;
        _motorGrid.Columns["colSamples"].HeaderText = s.ColSamples;
        _motorGrid.Columns["colMean"].HeaderText = s.ColMean;
        _motorGrid.Columns["colSd"].HeaderText = s.ColSd;
        _motorGrid.Columns["colMin"].HeaderText = s.ColMin;
        _motorGrid.Columns["colMax"].HeaderText = s.ColMax;
        _populatingCombos = true;
        _motorPeriodCombo.Items.Clear();
        _motorPeriodCombo.Items.AddRange(new object[] { s.PeriodAll, s.PeriodToday, s.Period7Days, s.Period30Days });
        _motorPeriodCombo.SelectedIndex = 0;
        _populatingCombos = false;
        _speedHistogram.Title = s.MotorSpeedChart;
        _speedHistogram.EmptyText = s.ProfileEmptyHint;
        _accelHistogram.Title = s.MotorAccelChart;
        _accelHistogram.EmptyText = s.ProfileEmptyHint;

        _privacyIntroLabel.Text = s.PrivacyIntro;
        _privacyCollectTitle.Text = s.PrivacyCollectTitle;
        _privacyGoTrackerButton.Text = s.PrivacyGoTracker;
        _privacyAppsTitleLabel.Text = s.PrivacyAppsTitle;
        _privacyAppsDescLabel.Text = s.PrivacyAppsDesc;
        _privacyAppsToggle.Text = s.PrivacyAppsToggle;
        _queueTitleLabel.Text = s.QueueTitle;
        _queueDescLabel.Text = s.QueueDesc;
        _queueApproveButton.Text = s.QueueApprove;
        _queueDeleteButton.Text = s.QueueDelete;
        _queueDeleteAllButton.Text = s.QueueDeleteAll;
        _queueKeepLabel.Text = s.QueueKeepFor;
        _privacySendTitle.Text = s.PrivacySendTitle;
        _privacySendDesc.Text = s.PrivacySendDesc;
        _privacyGoSyncButton.Text = s.PrivacyGoSync;
        ConfigurePrivacyGridColumns();
        ConfigureQueueColumns();
        ConfigureAppsGridColumns();

        ApplyArrangeTexts(s);

        _syncIdTitleLabel.Text = s.SyncIdCaption;
        _syncIdCopyButton.Text = s.SyncCopy;
        _syncAliasTitleLabel.Text = s.SyncAliasCaption;
        _syncAliasGenButton.Text = s.SyncGenerate;
        _syncAliasWarnLabel.Text = s.SyncAliasWarn;
        _syncKeyCaption.Text = s.SyncKeyCaption;
        _syncDisclosureLabel.Text = s.SyncDisclosure;
        _syncNoticeLink.Text = s.SyncNoticeLink;
        _syncConsentShare.Text = s.SyncConsentShare;
        SizeConsentCheck(_syncConsentShare);
        _syncConsentNoSeq.Text = s.SyncConsentNoSeq;
        SizeConsentCheck(_syncConsentNoSeq);
        _syncConsentPublic.Text = s.SyncConsentPublic;
        SizeConsentCheck(_syncConsentPublic);
        _syncConsentAge.Text = s.SyncConsentAge;
        SizeConsentCheck(_syncConsentAge);
        _syncVoluntaryLabel.Text = s.SyncVoluntary;
        _syncButton.Text = s.SyncNow;
        _syncExportButton.Text = s.ExportPackage;
        _syncExportHint.Text = s.ExportHint;
        _historyTitleLabel.Text = s.HistoryTitle;
        _historyDescLabel.Text = s.HistoryDesc;
        _historyFreeButton.Text = s.HistoryFree;
        _populatingCombos = true;
        _historyKeepCombo.Items.Clear();
        foreach (int days in HistoryKeepChoices)
        {
            _historyKeepCombo.Items.Add(days == 0 ? s.HistoryKeepAll : string.Format(s.HistoryKeepDays, days));
        }
        int keep = Array.IndexOf(HistoryKeepChoices, _historyKeepDays);
        _historyKeepCombo.SelectedIndex = keep >= 0 ? keep : 0;
        _populatingCombos = false;
        _syncDangerCaption.Text = s.SyncDangerTitle;
        _syncSecretCaption.Text = s.SyncSecretCaption;
        _syncSecretShowButton.Text = _syncSecretBox.UseSystemPasswordChar ? s.SyncSecretShow : s.SyncSecretHide;
        _syncSecretCopyButton.Text = s.SyncCopy;
        _syncSecretSaveButton.Text = s.SyncSecretSave;
        _syncSecretRestoreButton.Text = s.SyncSecretRestore;
        _syncWithdrawButton.Text = s.SyncWithdraw;
        _syncDeleteButton.Text = s.SyncDelete;
        _syncResetIdButton.Text = s.SyncResetId;
        RecheckAliasVisibility();

        RefreshPrivacyTab();
        RefreshAppsTab();
        RefreshSyncStatus();
    }

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    private static DataGridView BuildStyledGrid() => new()
    {
        ReadOnly = true,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = Color.FromArgb(255, 254, 252),
        BorderStyle = BorderStyle.FixedSingle,
        GridColor = Color.FromArgb(229, 223, 217),
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        EnableHeadersVisualStyles = false,
        ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(247, 241, 236),
            ForeColor = Color.FromArgb(91, 58, 41),
            Font = new Font("Segoe UI Semibold", 9f)
        },
        DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(255, 254, 252),
            ForeColor = Color.FromArgb(48, 41, 37),
            SelectionBackColor = Color.FromArgb(238, 229, 222),
            SelectionForeColor = Color.FromArgb(48, 41, 37),
            Font = new Font("Segoe UI", 9f)
        },
        Dock = DockStyle.None
    };

    /// <summary>A scrolling top-to-bottom column; each control gets only its gap above.</summary>
    private static FlowLayoutPanel TabColumn(params (Control Control, int TopGap)[] items)
    {
        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent,
            Padding = new Padding(6, 4, 6, 6)
        };
        foreach (var (control, topGap) in items)
        {
            control.Margin = new Padding(0, topGap, 0, 0);
            col.Controls.Add(control);
        }
        return col;
    }

    private static FlowLayoutPanel HRow(Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label StatusLabel() => new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 9f),
        ForeColor = Color.FromArgb(116, 106, 99),
        Margin = new Padding(12, 6, 0, 0)
    };

    private static ComboBox FilterCombo(int width) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 9.5f),
        Width = width,
        Margin = new Padding(0, 0, 8, 0)
    };

    /// <summary>A tab laid out as one row of filters and a status line above the content.</summary>
    private static Control BuildProfileLayout(Label status, Control content, Control[] filters)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(HRow([.. filters, status]), 0, 0);
        content.Margin = new Padding(0, 8, 0, 0);
        layout.Controls.Add(content, 0, 1);
        return layout;
    }

    private static RoundedButton SyncDangerButton() => new()
    {
        Size = new Size(170, 30),
        Font = new Font("Segoe UI Semibold", 8.5f),
        CornerRadius = 9,
        ButtonColor = Color.FromArgb(255, 250, 249),
        HoverColor = Color.FromArgb(250, 236, 234),
        PressedColor = Color.FromArgb(242, 222, 219),
        BorderColor = Danger,
        ForeColor = Danger,
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
        Margin = new Padding(0, 0, 8, 0)
    };
}
