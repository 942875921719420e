using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cafeina.Sync;

/// <summary>
/// The pseudonymous participation identity for research mode, kept on this
/// machine under LocalAppData/Cafeina/identity.json.
///
/// - ParticipantId: random. Reset makes a new one.
/// - DeletionSecret: random; its SHA-256 is exposed as DeletionSecretHash, which the
///   client can always recompute.
/// - AppSalt: random per install; derives the per-install app key:
///   HMAC-SHA256(key = salt bytes, msg = lowercase app name without ".exe"), first 16 bytes
///   as lowercase hex. Resetting the identity makes a fresh salt, so the shared app names
///   of an old install can never be correlated with the new one.
/// </summary>
internal sealed class ResearchIdentity
{
    public string ParticipantId { get; private init; } = "";
    public string DeletionSecret { get; private init; } = "";
    public string AppSalt { get; private init; } = "";

    public string DeletionSecretHash => Sha256Hex(DeletionSecret);

    public static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cafeina", "identity.json");

    public static ResearchIdentity LoadOrCreate() => LoadOrCreate(DefaultPath());

    public static ResearchIdentity LoadOrCreate(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
                // An empty id or deletion secret falls through to a fresh identity, just like a
                // missing or unreadable file.
                if (stored?.ParticipantId is { Length: > 0 } &&
                    stored.DeletionSecret is { Length: > 0 })
                {
                    var id = new ResearchIdentity
                    {
                        ParticipantId = stored.ParticipantId,
                        DeletionSecret = stored.DeletionSecret,
                        // Identities stored without a salt get one minted here rather than
                        // a new ID, so an upgrade keeps the participant's rows.
                        AppSalt = stored.AppSalt?.Length == 64 ? stored.AppSalt : RandomHex(32),
                    };
                    // The file is rewritten only when a salt was minted, so an ordinary load never
                    // touches the disk.
                    if (id.AppSalt != stored.AppSalt) id.Save(path);
                    return id;
                }
            }
        }
        // A file that exists but cannot be read now, e.g. locked by another process, is not replaced:
        // the error goes to the caller and the stored identity stays.
        catch (Exception e) when (e is not IOException) { /* an unparsable identity is replaced below */ }

        // A fresh identity is 16 random bytes of id, 32 of secret and 32 of salt, giving 32, 64
        // and 64 lowercase hex characters.
        var fresh = new ResearchIdentity
        {
            ParticipantId = RandomHex(16),
            DeletionSecret = RandomHex(32),
            AppSalt = RandomHex(32),
        };
        fresh.Save(path);
        return fresh;
    }

    /// <summary>
    /// Reset Identity: drops the stored secret (so a future identity is unlinkable) and
    /// creates a fresh participant ID.
    /// </summary>
    public static ResearchIdentity Reset() => Reset(DefaultPath());

    public static ResearchIdentity Reset(string path)
    {
        // A failed delete is ignored; LoadOrCreate then reads the old file back, so the reset only
        // takes effect if the delete succeeded.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        return LoadOrCreate(path);
    }

    /// <summary>
    /// Writes the password-style recovery file the participant can keep, so losing this
    /// machine later does not orphan their contributions from a future deletion request.
    /// </summary>
    public void WriteRecoveryFile(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, body, new UTF8Encoding(true));
    }

    /// <summary>
    /// Restores a participant identity from a recovery file, so rows uploaded before a
    /// lost or reset machine can still be reached. A file without a valid app salt gets
    /// a fresh one. Returns null when the file holds no valid id and deletion code.
    /// </summary>
    public static ResearchIdentity? RestoreFrom(string recoveryFile) =>
        RestoreFrom(recoveryFile, DefaultPath());

    /// <summary>Same as RestoreFrom with an explicit target path (testability).</summary>
    public static ResearchIdentity? RestoreFrom(string recoveryFile, string identityPath)
    {
        try
        {
            string? id = null, secret = null, salt = null;
            foreach (string line in File.ReadAllLines(recoveryFile))
            {
                int colon = line.IndexOf(':');
                // Lines without a colon, or starting with one, carry no key and are skipped.
                if (colon <= 0) continue;
                string key = line[..colon].Trim().ToLowerInvariant();
                string val = line[(colon + 1)..].Trim();
                // Keys are matched by suffix after lowercasing, so a prefixed label still matches;
                // a later line with the same key overwrites an earlier one.
                if (key.EndsWith("participant id", StringComparison.Ordinal) ||
                    key.EndsWith("participant_id", StringComparison.Ordinal))
                    id = val;
                else if (key.EndsWith("app salt", StringComparison.Ordinal) ||
                         key.EndsWith("app_salt", StringComparison.Ordinal) ||
                         key.EndsWith("chave de aplicativos", StringComparison.Ordinal))
                    salt = val;
                else if (key.EndsWith("deletion code", StringComparison.Ordinal) ||
                         key.EndsWith("deletion_secret", StringComparison.Ordinal) ||
                         key.EndsWith("codigo de exclusao", StringComparison.Ordinal))
                    secret = val;
            }
            // Id and secret must be exact-length lowercase hex; uppercase digits fail IsHex and
            // the whole restore returns null.
            if (!IsHex(id, 32) || !IsHex(secret, 64)) return null;
            var restored = new ResearchIdentity
            {
                ParticipantId = id!,
                DeletionSecret = secret!,
                AppSalt = IsHex(salt, 64) ? salt! : RandomHex(32),
            };
            // A successful restore overwrites the identity file at the target path, replacing
            // whatever identity was there.
            restored.Save(identityPath);
            return restored;
        }
        catch { return null; }
    }

    private static bool IsHex(string? value, int length) =>
        value is not null && value.Length == length &&
        value.All(c => char.IsAsciiHexDigitLower(c) || char.IsAsciiDigit(c));

    private void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string body = JsonSerializer.Serialize(
            new Stored { ParticipantId = ParticipantId, DeletionSecret = DeletionSecret, AppSalt = AppSalt });
        File.WriteAllText(path, body);
    }

    private static string RandomHex(int bytes) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Per-install keyed digest of a foreground app name.
    /// Empty when the name or salt is missing.
    /// </summary>
    public string AppKey(string? processName)
    {
        // The salt length is checked again so a malformed salt can never reach
        // Convert.FromHexString here.
        if (string.IsNullOrWhiteSpace(processName) || AppSalt.Length != 64) return "";
        string name = processName.Trim().ToLowerInvariant();
        // Names are trimmed, lowercased and stripped of a trailing ".exe", so "Code.EXE " and
        // "code" give the same key.
        if (name.EndsWith(".exe", StringComparison.Ordinal)) name = name[..^4];
        // Only the first 16 of the 32 HMAC bytes are kept, giving a 32-character hex key.
        return Convert.ToHexString(
                HMACSHA256.HashData(Convert.FromHexString(AppSalt), Encoding.UTF8.GetBytes(name)),
                0, 16)
            .ToLowerInvariant();
    }

    private sealed class Stored
    {
        public string ParticipantId { get; set; } = "";
        public string DeletionSecret { get; set; } = "";
        public string AppSalt { get; set; } = "";
    }
}
