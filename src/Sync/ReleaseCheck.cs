using System.Reflection;
using System.Text.Json.Serialization;

namespace Cafeina.Sync;

/// <summary>The record of the newest published release, as /api/v1/release answers.</summary>
internal sealed class ReleaseInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>
/// Checks whether the server knows a newer Cafeina release than this one. The comparison
/// uses major.minor.build and ignores the revision: the check is a nudge toward a new
/// public release, not a patch updater. Every failure is silence.
/// </summary>
internal static class ReleaseCheck
{
    /// <summary>The running executable's major.minor.build.</summary>
    public static Version Current =>
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? new Version(v.Major, v.Minor, v.Build)
            : new Version(0, 0, 0);

    public static async Task<ReleaseInfo?> CheckForUpdateAsync(
        string? serverUrl, CancellationToken cancel = default)
    {
        // A missing server address means no check at all, not an error.
        if (string.IsNullOrWhiteSpace(serverUrl)) return null;
        try
        {
            string url = serverUrl.TrimEnd('/') + "/api/v1/release";
            var info = System.Text.Json.JsonSerializer.Deserialize<ReleaseInfo>(
                await s_http.GetStringAsync(url, cancel).ConfigureAwait(false));
            if (info is null || !Version.TryParse(info.Version, out Version? remote)) return null;
            // Version.TryParse leaves Build at -1 when the string has only major.minor, so it is
            // clamped to 0; "2.1" becomes 2.1.0 and compares equal to a running 2.1.0.
            var remoteVersion = new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build));
            // Only a strictly newer release is returned; an equal or older server version yields
            // null.
            return remoteVersion > Current ? info : null;
        }
        catch
        {
            // Network errors, timeouts, cancellation and malformed JSON all end here as null, so
            // the caller never sees an exception.
            return null;
        }
    }

    /// <summary>
    /// One shared client for every check; the eight-second timeout bounds how long a silent failure
    /// can take.
    /// </summary>
    private static readonly System.Net.Http.HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(8) };
}
