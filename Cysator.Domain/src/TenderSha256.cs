using System.Security.Cryptography;

namespace Cysator.Domain;

/// <summary>Skrót SHA-256 zawartości pliku, zapisany małymi cyframi szesnastkowymi.</summary>
public static class TenderSha256
{
    public static string Of(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
