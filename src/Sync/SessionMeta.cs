namespace Cafeina.Sync;

/// <summary>One keyboard session as stored for upload.</summary>
internal sealed record SessionMeta(
    string StartedUtc,
    string? EndedUtc,
    string? KeyboardId,
    string? OsLocale,
    long KeystrokeCount,
    long MouseSamples,
    long ClickCount,
    double TravelPx,
    double? DwellMeanMs,
    double? DwellStdMs,
    double? FlightMeanMs,
    double? FlightStdMs,
    string? DeviceId);

/// <summary>One aggregated dwell row; Hist is the histogram as text.</summary>
internal sealed record DwellRow(
    string Key,
    long N,
    double SumMs,
    double SumsqMs,
    double? MinMs,
    double? MaxMs,
    string Hist);
