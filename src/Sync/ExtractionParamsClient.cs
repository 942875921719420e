using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cafeina.InputProfile;

namespace Cafeina.Sync;

// Extraction-parameter distribution. The client fetches the versioned parameter manifest
// from /api/v1/params and caches it locally; the extractor reads the cached copy. An absent
// or invalid cache falls back to the built-in defaults.
internal static class ExtractionParamsClient
{
    /// <summary>
    /// A single shared client is reused for every refresh; each request gives up after ten seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string CachePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cafeina",
        "extraction-params.json");

    // The extraction-relevant subset of the server manifest.
    private sealed class ParamsDocument
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("params")]
        public ParamsBody? Params { get; set; }

        public MotorParams? ToMotorParams()
        {
            // A missing or non-positive version, or no params object, means the document is not a
            // usable manifest.
            if (Version <= 0 || Params == null)
            {
                return null;
            }
            // A manifest newer than this build understands is refused as a whole rather
            // than applied only in part.
            if (Version > MotorParams.Default.Version)
            {
                return null;
            }
            return new MotorParams(
                Version,
                Params.MovementPauseMs,
                Params.MicroCorrectionDeg,
                Params.ClickVelocityWindowMs,
                Params.MovementOnsetMaxMs,
                Params.MinSampleMs,
                Params.MinCurvatureDistance,
                Params.MaxSpeed);
        }
    }

    // An older manifest simply omits newer keys; the initialisers supply the defaults then.
    private sealed class ParamsBody
    {
        [JsonPropertyName("movement_pause_ms")]
        public double MovementPauseMs { get; set; } = 150;

        [JsonPropertyName("micro_correction_deg")]
        public double MicroCorrectionDeg { get; set; } = 135;

        [JsonPropertyName("click_velocity_window_ms")]
        public double ClickVelocityWindowMs { get; set; } = 200;

        [JsonPropertyName("movement_onset_max_ms")]
        public double MovementOnsetMaxMs { get; set; } = 1500;

        [JsonPropertyName("min_sample_ms")]
        public double MinSampleMs { get; set; } = 2;

        [JsonPropertyName("min_curvature_distance")]
        public double MinCurvatureDistance { get; set; } = 0.002;

        [JsonPropertyName("max_speed")]
        public double MaxSpeed { get; set; } = 50;
    }

    // The manifest actually being used: the cached fetch when valid, else the defaults.
    public static MotorParams LoadCached()
    {
        try
        {
            string path = CachePath();
            if (File.Exists(path))
            {
                ParamsDocument? doc = JsonSerializer.Deserialize<ParamsDocument>(File.ReadAllText(path));
                MotorParams? applied = doc?.ToMotorParams();
                if (applied != null)
                {
                    // Cached values pass through Sanitized before use, since the cache file may
                    // hold anything.
                    return applied.Sanitized();
                }
            }
        }
        catch
        {
            // A damaged cache must never affect extraction; it falls through to defaults.
        }
        // Reached when the file is missing, unreadable, unparsable or refused by version.
        return MotorParams.Default;
    }

    public static async Task RefreshAsync(string? serverUrl, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }
        try
        {
            string url = serverUrl.TrimEnd('/') + "/api/v1/params";
            string json = await Http.GetStringAsync(url, cancel).ConfigureAwait(false);
            ParamsDocument? doc = JsonSerializer.Deserialize<ParamsDocument>(json);
            // Validating before writing means a bad response never replaces a good cache.
            if (doc?.ToMotorParams() == null)
            {
                return; // malformed / empty manifest: keep the current cache or defaults
            }
            string path = CachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The raw response text is cached, not a re-serialized copy, so LoadCached parses
            // exactly what the server sent.
            File.WriteAllText(path, json);
        }
        catch
        {
            // Network/parse failure: silently keep the cache or defaults.
        }
    }
}
