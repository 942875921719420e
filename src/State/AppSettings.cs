using System.IO;
using System.Text.Json;
using Cafeina.Models;

namespace Cafeina.State;

/// <summary>
/// The window's persisted choices, one JSON file beside identity.json. A missing or unreadable
/// file gives the defaults.
/// </summary>
internal sealed class AppSettings
{
    public List<WindowRule> WindowRules { get; set; } = new();
    public string SyncApiKey { get; set; } = "";
    public bool SyncEnabled { get; set; }
    public bool SyncConsentGiven { get; set; }
    public bool SyncConsentAnyEvent { get; set; }
    public bool SyncConsentPublicResearch { get; set; }
    public bool SyncConsentIsMinor { get; set; }
    public string SyncAlias { get; set; } = "";
    public string LocalConsentAt { get; set; } = "";
    public int TitleRetentionDays { get; set; } = 7;
    public bool CollectApps { get; set; }
    public bool InputProfileEnabled { get; set; }
    public bool DriftWarningEnabled { get; set; }
    public decimal DriftSigma { get; set; } = 3m;
    public bool LockOnDivergence { get; set; }
    public int HistoryKeepDays { get; set; }
    public string ServerUrl { get; set; } = "";

    /// <summary>
    /// The file sits in Cafeina under the user's local application data folder, for example
    /// C:\Users\&lt;name&gt;\AppData\Local\Cafeina\settings.json.
    /// </summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cafeina",
        "settings.json");

    public static AppSettings Load()
    {
        try
        {
            string path = DefaultPath();
            if (File.Exists(path))
            {
                // A file holding only JSON null deserializes to null, and the ?? turns that into
                // defaults too, so Load never returns null.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
        }
        catch
        {
        }
        return new AppSettings();
    }

    /// <summary>
    /// Unlike Load, Save lets I/O and serialization errors reach the caller.
    /// </summary>
    public void Save()
    {
        string path = DefaultPath();
        // On the first save the Cafeina folder may not exist yet; creating one that already exists
        // does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
