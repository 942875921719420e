namespace Cafeina.Controls;

/// <summary>
/// Warns that the screen is about to lock and counts down once a second. Cancel returns
/// DialogResult.Cancel; Lock now, or the countdown reaching zero, returns DialogResult.OK.
/// </summary>
internal sealed class LockWarningForm : Form
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Label _countdown;
    private readonly string _countdownFormat;
    private int _remaining;

    public LockWarningForm(string title, string reason, string countdownFormat, string cancelText, string lockNowText, int seconds)
    {
        _countdownFormat = countdownFormat;
        _remaining = seconds;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        TopMost = true;
        ClientSize = new Size(440, 170);
        Controls.Add(new Label
        {
            Text = reason,
            Font = new Font("Segoe UI", 9.5f),
            Location = new Point(16, 14),
            Size = new Size(408, 60)
        });
        _countdown = new Label
        {
            Font = new Font("Segoe UI Semibold", 12f),
            Location = new Point(16, 78),
            Size = new Size(408, 28)
        };
        Controls.Add(_countdown);
        var cancel = new Button { Text = cancelText, DialogResult = DialogResult.Cancel, Location = new Point(16, 120), Size = new Size(200, 34) };
        var lockNow = new Button { Text = lockNowText, DialogResult = DialogResult.OK, Location = new Point(224, 120), Size = new Size(200, 34) };
        Controls.Add(cancel);
        Controls.Add(lockNow);
        CancelButton = cancel;
        ShowRemaining();
        _timer.Tick += (_, _) =>
        {
            _remaining--;
            ShowRemaining();
            if (_remaining <= 0)
            {
                _timer.Stop();
                DialogResult = DialogResult.OK;
            }
        };
        Shown += (_, _) => _timer.Start();
    }

    private void ShowRemaining() => _countdown.Text = string.Format(_countdownFormat, Math.Max(0, _remaining));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
