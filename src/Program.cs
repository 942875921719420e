using Cafeina.Services;

namespace Cafeina;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so each signed-in user can run
    /// one instance.
    /// </summary>
    private const string SingleInstanceName = @"Local\Cafeina.Windows.KeepAwake";

    [STAThread]
    private static void Main()
    {
        // Heal a stale "Open at login" entry before the single-instance gate, so the
        // heal also runs when this launch exits as a duplicate instance.
        StartupService.HealIfStale();

        // The mutex must stay alive for the whole Application.Run; the using declaration releases
        // it only when Main returns.
        using var mutex = new Mutex(true, SingleInstanceName, out bool firstInstance);
        if (!firstInstance)
        {
            // No culture is known yet this early, so the message uses the normalized default.
            MessageBox.Show(
                Localization.For(Localization.NormalizeCulture(null)).AlreadyRunningBody,
                "Cafeina",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
