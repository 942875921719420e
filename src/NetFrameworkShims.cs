using System.Security.Cryptography;

namespace Cafeina;

/// <summary>
/// What the .NET SDK generates for Windows Forms projects on .NET 6+; net48 has no generator.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// HMACSHA256.HashData(key, source) as .NET 6+ has it; net48 lacks it.
/// </summary>
internal static class HmacShim
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }
}
