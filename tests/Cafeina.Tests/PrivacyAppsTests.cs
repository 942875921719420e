using System.IO;
using System.Reflection;
using Cafeina.InputProfile;
using Cafeina.Services;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

public class PrivacyAppsTests
{
    private const string Excel = "cf0ee1fe487262be8a30d78ecb231bde";
    private const string Outlook = "7bb451006e81270667c34f8de6b5f44f";
    private const string Code = "c188815aeb13d07cd9d409c027563e3f";

    private static MainForm SeededForm(string tab)
    {
        var form = NewForm();
        Seed();
        var tabs = Field<TabControl>(form, "_tabControl");
        tabs.SelectedTab = Field<TabPage>(form, tab);
        // Seed ran after the form was built, so the tab is refreshed here to load the seeded rows.
        Call(form, tab == "_privacyTab" ? "RefreshPrivacyTab" : "RefreshAppsTab");
        Application.DoEvents();
        return form;
    }

    private static void ClickShareCell(DataGridView grid, string appKey, int column)
    {
        int row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == appKey).Index;
        // OnCellContentClick is protected. Invoking it raises CellContentClick as a real click on
        // that cell would.
        typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
    }

    private static AppRow App(string key) => new ProfileReader().GetApps().Single(a => a.Key == key);

    [Fact]
    public void Sending_titles_of_a_new_app_asks_first_and_keeps_the_answer()
    {
        using var form = SeededForm("_privacyTab");
        var grid = Field<DataGridView>(form, "_privacyAppsGrid");

        // The answer is registered before the click, because the confirmation is modal and the
        // click returns only once it closes.
        AnswerNextDialog(d => Click(d, "No"));
        // Column 4 holds title sharing and column 3 holds name sharing.
        ClickShareCell(grid, Outlook, 4);
        Assert.False(App(Outlook).ShareTitle);

        AnswerNextDialog(d => Click(d, "Yes"));
        ClickShareCell(grid, Excel, 4);
        Assert.True(App(Excel).ShareTitle);
        // Agreeing to send titles also turns on sending the name.
        Assert.True(App(Excel).ShareName);

        // The name column asks nothing.
        ClickShareCell(grid, Outlook, 3);
        Assert.True(App(Outlook).ShareName);
    }

    [Fact]
    public void Approve_and_delete_act_on_the_selected_titles_only()
    {
        using var form = SeededForm("_privacyTab");
        var grid = Field<DataGridView>(form, "_queueGrid");
        var reader = new ProfileReader();
        int pending = reader.PendingTitleCount();
        // Two rows in the new state are selected. The pending count must fall by exactly two, not
        // by the whole queue.
        var waiting = grid.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[3].Value == Localization.EnUs.QueueStateNew).Take(2).ToList();
        grid.ClearSelection();
        waiting.ForEach(r => r.Selected = true);
        Field<Button>(form, "_queueApproveButton").PerformClick();
        Assert.Equal(pending - 2, reader.PendingTitleCount());
        Assert.Equal(string.Format(Localization.EnUs.QueuePending, pending - 2), Field<Label>(form, "_queueStatusLabel").Text);

        // 500 is a limit above the seeded queue size, so the count covers the whole queue.
        int total = reader.GetTitleQueue(500).Count;
        grid.ClearSelection();
        grid.Rows[0].Selected = true;
        // The row's Tag holds the title's id.
        long deleted = (long)grid.Rows[0].Tag;
        Field<Button>(form, "_queueDeleteButton").PerformClick();
        var left = reader.GetTitleQueue(500);
        Assert.Equal(total - 1, left.Count);
        Assert.DoesNotContain(left, t => t.Id == deleted);
    }

    [Fact]
    public void Delete_everything_asks_then_empties_the_queue()
    {
        using var form = SeededForm("_privacyTab");
        AnswerNextDialog(d => Click(d, "Yes"));
        Field<Button>(form, "_queueDeleteAllButton").PerformClick();
        Assert.Empty(new ProfileReader().GetTitleQueue(500));
        Assert.Equal(Localization.EnUs.QueueEmpty, Field<Label>(form, "_queueStatusLabel").Text);
    }

    [Fact]
    public void Keeping_titles_one_day_removes_the_older_ones_and_is_saved()
    {
        using var form = SeededForm("_privacyTab");
        // Index 0 keeps one day. Choosing it prunes at once and saves TitleRetentionDays, and two
        // seeded titles are newer than a day.
        Field<ComboBox>(form, "_queueKeepCombo").SelectedIndex = 0;
        var left = new ProfileReader().GetTitleQueue(500);
        Assert.Equal(2, left.Count);
        Assert.Contains("\"TitleRetentionDays\": 1", File.ReadAllText(State.AppSettings.DefaultPath()));
    }

    [Fact]
    public void Picking_a_category_overrides_it_and_undo_restores_the_table()
    {
        using var form = SeededForm("_appsTab");
        var grid = Field<DataGridView>(form, "_appsGrid");
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == Excel);
        // Pick the item in the open list, then go on to the next row with the Down key.
        grid.CurrentCell = row.Cells[1];
        grid.BeginEdit(true);
        ((ComboBox)grid.EditingControl).SelectedItem = "game";
        // ProcessDownKey is protected. Calling it commits the open combo edit and moves down, as
        // pressing Down would.
        Call(grid, "ProcessDownKey", Keys.Down);
        Application.DoEvents();
        Assert.Equal("game", App(Excel).CategoryOverride);
        row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == Excel);
        Assert.Equal(Localization.EnUs.AppsSourceYou, row.Cells[2].Value);
        // The rebuild keeps the row the Down key moved to as the current row.
        Assert.Same(grid.Rows[row.Index + 1], grid.CurrentRow);

        // Reset asks first, with an OK button.
        AnswerNextDialog(d => Click(d, "OK"));
        Field<Button>(form, "_appsResetButton").PerformClick();
        Assert.All(new ProfileReader().GetApps(), a => Assert.Null(a.CategoryOverride));
        Assert.NotEqual(1, Field<Label>(form, "_appsIntroLabel").Height);
    }
}

public class ProfileStoreRuleTests
{
    private static ProfileStore NewStore(out ProfileReader reader, out string path)
    {
        path = Path.Combine(CleanData(), "profile.db");
        var store = new ProfileStore(path);
        store.Initialize();
        reader = new ProfileReader(path);
        return store;
    }

    private static void AddTitle(string path, DateTime capturedUtc, bool approved)
    {
        // The row is inserted directly so the test can set captured_utc to any age.
        using var connection = ProfileStore.Open(path, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite);
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO title_queue(captured_utc, app_key, title, approved) VALUES($at, 'k', 't', $ok)";
        // "o" writes the round-trip ISO 8601 form, ending in Z for a UTC time.
        command.Parameters.AddWithValue("$at", capturedUtc.ToString("o"));
        command.Parameters.AddWithValue("$ok", approved ? 1 : 0);
        command.ExecuteNonQuery();
    }

    [Fact]
    public void Title_queue_deletes_one_id_or_all_with_zero_prunes_by_age_and_counts_pending()
    {
        using var store = NewStore(out var reader, out string path);
        AddTitle(path, DateTime.UtcNow.AddDays(-10), false);
        AddTitle(path, DateTime.UtcNow.AddDays(-3), true);
        AddTitle(path, DateTime.UtcNow.AddHours(-1), false);
        Assert.Equal(2, reader.PendingTitleCount());

        // Seven days removes only the ten-day-old title.
        store.PruneTitles(7);
        Assert.Equal(2, reader.GetTitleQueue(10).Count);
        // Only the one-hour-old title is still pending. Approving index 0 clearing the count shows
        // the queue lists newest first.
        var newest = reader.GetTitleQueue(10)[0];
        store.ApproveTitle(newest.Id);
        Assert.Equal(0, reader.PendingTitleCount());

        store.DeleteTitles(newest.Id);
        Assert.Single(reader.GetTitleQueue(10));
        AddTitle(path, DateTime.UtcNow, false);
        // Id 0 deletes every title rather than one.
        store.DeleteTitles(0);
        Assert.Empty(reader.GetTitleQueue(10));
    }

    [Fact]
    public void Override_null_drops_it_reset_drops_all_and_sharing_keeps_a_stored_name()
    {
        using var store = NewStore(out var reader, out _);
        store.SetAppSharing("a", true, false, "excel.exe");
        store.SetAppSharing("b", false, false, null);
        // A null name keeps the stored "excel.exe", while both sharing flags are replaced.
        store.SetAppSharing("a", false, true, null);
        var a = reader.GetApps().Single(x => x.Key == "a");
        Assert.Equal("excel.exe", a.Name);
        Assert.False(a.ShareName);
        Assert.True(a.ShareTitle);

        store.SetAppCategoryOverride("a", "game");
        store.SetAppCategoryOverride("b", "chat");
        // Null removes the override of "a" only; "b" keeps "chat".
        store.SetAppCategoryOverride("a", null);
        Assert.Null(reader.GetApps().Single(x => x.Key == "a").CategoryOverride);
        Assert.Equal("chat", reader.GetApps().Single(x => x.Key == "b").CategoryOverride);
        store.ResetAppCategories();
        Assert.All(reader.GetApps(), x => Assert.Null(x.CategoryOverride));
    }
}
