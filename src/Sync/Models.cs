namespace Cafeina.Sync;

/// <summary>One cursor top-cell row of the sync payload.</summary>
internal sealed record CursorRow(string Monitor, int Cx, int Cy, double Dwell, double Flow, double Click);

/// <summary>One frontier-memory transition edge row of the sync payload.</summary>
internal sealed record EdgeRow(string Monitor, int FromRegion, int ToRegion, double Weight);

/// <summary>One monitor description row of the sync payload.</summary>
internal sealed record MonitorRow(string MonitorId, string DeviceName, int Width, int Height, int Dpi);

/// <summary>One per-monitor active-sample total of the sync payload.</summary>
internal sealed record UsageRow(string Monitor, long ActiveSamples);

/// <summary>
/// One attached input device row of the sync payload. The record declares no constraints, so any of
/// DeviceId, Name and Kind may be null or empty unless the caller checks them, and value equality
/// treats rows with matching fields as duplicates.
/// </summary>
internal sealed record DeviceRow(string DeviceId, string Name, string Kind);

/// <summary>
/// The consent block attached to a sync request.
/// </summary>
internal sealed record ConsentInfo(string Version, string ConsentedAt, string PrivacyNoticeVersion);

/// <summary>
/// One locally recorded consent decision.
/// </summary>
internal sealed record ConsentRecordDto(
    string Event,
    string ConsentVersion,
    string PrivacyNoticeVersion,
    string ConsentedAt,
    string SoftwareVersion);
