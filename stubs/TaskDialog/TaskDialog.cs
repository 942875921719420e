// Stand-in for .NET's TaskDialog API (System.Windows.Forms, .NET 5+), which Mono's Windows Forms
// lacks. Compiled into the program on net48; it has only the members ShowLocalConsentDialog uses:
// a modal window with the page's caption, heading and text and one button per TaskDialogButton.

namespace System.Windows.Forms;

internal enum TaskDialogStartupLocation
{
    CenterScreen,
    CenterParent
}

internal sealed class TaskDialogIcon
{
    public static TaskDialogIcon Information { get; } = new();
}

internal sealed class TaskDialogButton
{
    public TaskDialogButton(string text, bool allowCloseDialog = true)
    {
        Text = text;
        AllowCloseDialog = allowCloseDialog;
    }

    public string Text { get; }

    public bool AllowCloseDialog { get; }
}

internal sealed class TaskDialogPage
{
    public string Caption { get; set; } = "";
    public string Heading { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// This stub keeps Icon but never draws it, unlike .NET's TaskDialog, which shows the page's
    /// icon.
    /// </summary>
    public TaskDialogIcon? Icon { get; set; }
    public bool AllowCancel { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    /// <summary>Returned when the dialog is closed without one of the page's buttons.</summary>
    private static readonly TaskDialogButton Closed = new("", true);

    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation)
    {
        // Closing by the title-bar button returns an empty-text button here, whereas .NET's
        // TaskDialog returns TaskDialogButton.Cancel.
        TaskDialogButton result = Closed;
        using var form = new Form
        {
            Text = page.Caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ControlBox = page.AllowCancel,
            ClientSize = new Size(520, 10),
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterParent
                ? FormStartPosition.CenterParent
                : FormStartPosition.CenterScreen
        };
        var heading = new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(490, 0), Font = new Font("Segoe UI Semibold", 11f), Location = new Point(15, 15) };
        var body = new Label { Text = page.Text, Font = new Font("Segoe UI", 9f) };
        body.Size = TextRenderer.MeasureText(page.Text, body.Font, new Size(490, int.MaxValue), TextFormatFlags.WordBreak) + new Size(0, 6);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 490 };
        form.Controls.AddRange(new Control[] { heading, body, buttons });
        foreach (var pageButton in page.Buttons.AsEnumerable().Reverse())
        {
            var button = new Button { Text = pageButton.Text, AutoSize = true, MinimumSize = new Size(90, 30) };
            button.Click += (_, _) =>
            {
                result = pageButton;
                if (pageButton.AllowCloseDialog)
                {
                    form.Close();
                }
            };
            buttons.Controls.Add(button);
            if (pageButton == page.DefaultButton)
            {
                form.AcceptButton = button;
            }
        }
        form.Load += (_, _) =>
        {
            body.Location = new Point(15, heading.Bottom + 10);
            buttons.Location = new Point(15, body.Bottom + 15);
            form.ClientSize = new Size(520, buttons.Bottom + 12);
        };
        form.ShowDialog(owner);
        return result;
    }
}
