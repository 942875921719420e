/*
 * Builds an alias from a chosen slug plus a six-character code hashed from the user key; SlugOf
 * cuts at the last hyphen to recover the slug.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cafeina.Sync;

// The participant picks a slug; the app appends six characters derived
// deterministically from the user key.
internal static class AliasBuilder
{
    private const int MaxSlug = 10;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static string Sanitize(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }
        var builder = new StringBuilder(MaxSlug);
        string lower = input.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            // Example: "My Team_1" lowers to "my team_1", becomes "my-team-" once the digit is
            // dropped, then trims to "my-team".
            if (c == ' ' || c == '_') c = '-';
            if ((c >= 'a' && c <= 'z') || c == '-')
            {
                builder.Append(c);
            }
            // The cap counts kept characters only, so dropped ones don't use up the ten; the final
            // trim can leave fewer.
            if (builder.Length >= MaxSlug) break;
        }
        return builder.ToString().Trim('-');
    }

    public static string Build(string slug, string userKey)
    {
        string safe = Sanitize(slug);
        if (safe.Length == 0)
        {
            return string.Empty;
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(userKey));
        var code = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
        {
            // A byte of 0 to 255 taken modulo 36; e.g. byte 200 gives 20, which is 'U'.
            code.Append(Alphabet[hash[i] % Alphabet.Length]);
        }
        return safe + "-" + code;
    }

    public static string SlugOf(string alias)
    {
        if (string.IsNullOrEmpty(alias))
        {
            return string.Empty;
        }
        int separator = alias.LastIndexOf('-');
        // No hyphen, or one only at index 0, returns the alias unchanged.
        return separator <= 0 ? alias : alias.Substring(0, separator);
    }
}
