using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Cafeina.Models;
using Cafeina.Services;
using static Cafeina.Tests.TestSupport;

namespace Cafeina.Tests;

/// <summary>The Windows tab against the user32 stand-in and an xclock window the test opens.</summary>
public sealed class WindowsTabTests : IDisposable
{
    private readonly Process _clock;
    private readonly MainForm _form;

    public WindowsTabTests()
    {
        _form = NewForm();
        _clock = Process.Start(new ProcessStartInfo("xclock", "-geometry 200x150+300+300") { UseShellExecute = false })!;
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!WindowArranger.ListAppWindows().Any(w => w.ProcessName == "xclock") && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }
        Field<TabControl>(_form, "_tabControl").SelectedTab = Field<TabPage>(_form, "_arrangeTab");
        Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();
        _clock.Kill();
        _clock.WaitForExit();
    }

    private static (int X, int Width) ClockGeometry()
    {
        string info = Run("xwininfo", "-name xclock");
        return (int.Parse(Regex.Match(info, @"Absolute upper-left X:\s+(-?\d+)").Groups[1].Value),
            int.Parse(Regex.Match(info, @"Width:\s+(\d+)").Groups[1].Value));
    }

    private void AddRule(bool right)
    {
        var combo = Field<ComboBox>(_form, "_arrangeAppCombo");
        combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("xclock"));
        Field<RadioButton>(_form, right ? "_arrangeRightRadio" : "_arrangeLeftRadio").Checked = true;
        Field<Button>(_form, "_arrangeAddButton").PerformClick();
    }

    [Fact]
    public void Entering_the_tab_lists_the_other_programs_windows()
    {
        var items = Field<ComboBox>(_form, "_arrangeAppCombo").Items.Cast<object>().Select(i => i.ToString());
        Assert.Contains("xclock  —  xclock", items);
    }

    [Fact]
    public void A_rule_is_kept_once_per_process_across_a_restart_and_removed()
    {
        AddRule(right: false);
        AddRule(right: true);
        using (var again = NewForm(clean: false))
        {
            var list = Field<ListView>(again, "_arrangeList");
            var item = Assert.Single(list.Items.Cast<ListViewItem>());
            Assert.Equal("xclock", item.Text);
            Assert.Equal(Localization.EnUs.ArrangeRight, item.SubItems[1].Text);
        }
        var rules = Field<ListView>(_form, "_arrangeList");
        rules.Items[0].Selected = true;
        Field<Button>(_form, "_arrangeRemoveButton").PerformClick();
        Assert.Empty(rules.Items);
        Assert.DoesNotContain("xclock", File.ReadAllText(State.AppSettings.DefaultPath()));
    }

    [Fact]
    public void Split_now_puts_the_window_on_its_half_of_the_screen()
    {
        var status = Field<Label>(_form, "_arrangeStatusLabel");
        Call(_form, "ArrangeWindows");
        Assert.Equal(Localization.EnUs.ArrangeNoRules, status.Text);

        int screen = Screen.PrimaryScreen!.Bounds.Width;
        AddRule(right: false);
        Field<Button>(_form, "_arrangeNowButton").PerformClick();
        Assert.Equal(string.Format(Localization.EnUs.ArrangeMoved, 1), status.Text);
        Assert.Equal((0, screen / 2), ClockGeometry());

        AddRule(right: true);
        Field<Button>(_form, "_arrangeNowButton").PerformClick();
        Assert.Equal((screen / 2, screen - screen / 2), ClockGeometry());
    }

    [Fact]
    public void Maximize_all_fills_the_screen_with_every_listed_window()
    {
        Field<Button>(_form, "_arrangeMaximizeButton").PerformClick();
        int count = WindowArranger.ListAppWindows().Count;
        Assert.Equal(string.Format(Localization.EnUs.ArrangeMaximized, count), Field<Label>(_form, "_arrangeStatusLabel").Text);
        Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, ClockGeometry().Width);
    }
}

public class WindowRuleTests
{
    [Fact]
    public void Halves_split_the_work_area_and_the_right_takes_the_odd_pixel()
    {
        var work = new Rectangle(100, 20, 1281, 700);
        Assert.Equal(new Rectangle(100, 20, 640, 700), WindowArranger.HalfOf(work, WindowSide.Left));
        Assert.Equal(new Rectangle(740, 20, 641, 700), WindowArranger.HalfOf(work, WindowSide.Right));
    }

    [Fact]
    public void A_rule_matches_its_process_ignoring_case()
    {
        var rules = new[] { new WindowRule { Process = "Code", Side = WindowSide.Right } };
        Assert.Same(rules[0], WindowArranger.FindRule(rules, "code"));
        Assert.Null(WindowArranger.FindRule(rules, "coder"));
    }
}
