/*
 * Appends one JSON line per consent event to consent-log.jsonl under the local application data
 * folder and reads back the lines matching a participant. RecordLocalCollection stamps the event
 * name, versions and the current UTC time in round-trip format; ReadAll turns each matching line
 * into a ConsentRecordDto. Both swallow every exception, so a failed write is lost without notice
 * and a failed read returns whatever records were gathered before the failure.
 */
using System.IO;
using System.Text.Json;

namespace Cafeina.Sync;

// Keeps this machine's own record of consent: that consent was given, for which
// participant, against which documents, at what time. Best-effort, never fails
// onboarding.
internal static class ConsentLog
{
    public const string LocalCollectionEvent = "local_collection_enabled";

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cafeina",
        "consent-log.jsonl");

    public static void RecordLocalCollection(
        string? participantId,
        string consentVersion,
        string privacyNoticeVersion,
        string softwareVersion)
    {
        try
        {
            var record = new StoredConsent
            {
                Event = LocalCollectionEvent,
                ParticipantId = participantId,
                ConsentVersion = consentVersion,
                PrivacyNoticeVersion = privacyNoticeVersion,
                ConsentedAt = DateTimeOffset.UtcNow.ToString("o"),
                SoftwareVersion = softwareVersion,
            };
            string path = DefaultPath();
            // Creates the Cafeina folder on the first write, so the append below has somewhere to
            // go.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The newline after each record keeps one object per line, which ReadAll depends on
            // when it parses line by line.
            File.AppendAllText(path, JsonSerializer.Serialize(record) + Environment.NewLine);
        }
        catch
        {
        }
    }

    public static List<ConsentRecordDto> ReadAll(string? participantId)
    {
        var records = new List<ConsentRecordDto>();
        try
        {
            string path = DefaultPath();
            if (!File.Exists(path))
            {
                return records;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // Empty lines are passed over before any parse is attempted.
                if (line.Length == 0) continue;
                // A malformed line, such as one cut short by an interrupted append, is skipped alone.
                StoredConsent? stored;
                try { stored = JsonSerializer.Deserialize<StoredConsent>(line); }
                catch (JsonException) { continue; }
                // The match is exact and includes null: asking for null returns only records
                // written without a participant.
                if (stored != null && stored.ParticipantId == participantId)
                {
                    records.Add(new ConsentRecordDto(
                        stored.Event,
                        stored.ConsentVersion,
                        stored.PrivacyNoticeVersion,
                        stored.ConsentedAt,
                        stored.SoftwareVersion));
                }
            }
        }
        catch
        {
        }
        return records;
    }

    /// <summary>
    /// Mirrors the stored line format; with default serializer options the property names are
    /// written as declared, in PascalCase.
    /// </summary>
    private sealed class StoredConsent
    {
        public string Event { get; set; } = "";
        /// <summary>
        /// Defaults to an empty string rather than null, so a line lacking this property matches
        /// only an empty-string participant.
        /// </summary>
        public string? ParticipantId { get; set; } = "";
        public string ConsentVersion { get; set; } = "";
        public string PrivacyNoticeVersion { get; set; } = "";
        public string ConsentedAt { get; set; } = "";
        public string SoftwareVersion { get; set; } = "";
    }
}
