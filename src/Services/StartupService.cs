using Microsoft.Win32;

namespace Cafeina.Services;

/// <summary>
/// The "Open at login" entry under the current user's Run key.
/// </summary>
internal static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Cafeina";

    /// <summary>
    /// When the entry exists and names another executable than the running one (the program was
    /// moved or updated elsewhere), points it at the running executable. Nothing else changes.
    /// </summary>
    public static void HealIfStale()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key?.GetValue(ValueName) is not string stored)
            {
                return;
            }
            string running = Application.ExecutablePath;
            if (!string.Equals(stored.Trim().Trim('"'), running, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, "\"" + running + "\"");
            }
        }
        catch
        {
            // A registry that cannot be read or written leaves the entry as it was.
        }
    }
}
