/*
 * Immutable record shapes for sync payloads: consent records under a user key, one session's data
 * with its row lists, and an envelope grouping several sessions.
 */
using System.Collections.Generic;

namespace Cafeina.Sync;

/// <summary>
/// Record equality compares Records by list reference, not by contents.
/// </summary>
internal sealed record ConsentUpload(string UserKey, List<ConsentRecordDto> Records);

/// <summary>
/// Holds the same identity fields as PackageEnvelope plus one session's metadata and rows.
/// </summary>
internal sealed record SessionUpload(
    string UserKey,
    string DisplayLabel,
    string DeletionSecretHash,
    ConsentInfo Consent,
    long ClientSessionId,
    int SchemaVersion,
    string AppVersion,
    int ParamsVersion,
    SessionMeta Session,
    List<DwellRow> Dwell,
    List<MotorFeatureRow> Motor,
    List<BigramFlightRow> Bigrams,
    List<TrigramRow> Trigrams,
    List<CursorRow> Cursor,
    List<EdgeRow> Edges,
    List<MonitorRow> Monitors,
    List<UsageRow> MonitorUsage,
    List<DeviceRow> Devices,
    List<WindowRow> Windows,
    List<AppInfoRow> Apps,
    List<TitleRow> Titles);

/// <summary>
/// Chunk and Chunks are plain integers, and nothing here checks their range.
/// </summary>
internal sealed record PackageEnvelope(
    string Format,
    int FormatVersion,
    string UserKey,
    string DisplayLabel,
    string DeletionSecretHash,
    string AppVersion,
    string ExportedUtc,
    int Chunk,
    int Chunks,
    List<SessionUpload> Sessions);
