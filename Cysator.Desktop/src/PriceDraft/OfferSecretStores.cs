/*
 * Protects stored API keys for the current Windows user and keeps them in a small file format: the
 * ASCII marker KTKEY1 followed by the protector's output. The protector is passed in, so the same
 * file logic works with DPAPI or with one that throws on unsupported platforms. Read converts a
 * key file without the marker into the protected format the first time it reads it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Cysator.Desktop.PriceDraft;

/// <summary>
/// Every call throws. Read catches this and returns null, so even a legacy plaintext file yields
/// null, because the migrating Save throws.
/// </summary>
internal sealed class UnsupportedSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext) => throw new PlatformNotSupportedException();
    public byte[] Unprotect(byte[] ciphertext) => throw new PlatformNotSupportedException();
}

[SupportedOSPlatform("windows")]
internal sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// With fixed entropy and CurrentUser scope, data written by another user or with other entropy
    /// fails to unprotect, and Read returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KT.Kosztorysy.PriceSearch.v1");
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(
        plaintext, Entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] ciphertext) => ProtectedData.Unprotect(
        ciphertext, Entropy, DataProtectionScope.CurrentUser);
}

internal static class ProtectedKeyFile
{
    internal const string Magic = "KTKEY1";

    internal static string? Read(string path, ISecretProtector protector)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            if (IsProtected(bytes))
            {
                var plain = protector.Unprotect(bytes[Magic.Length..]);
                var key = Encoding.UTF8.GetString(plain).Trim();
                return key.Length == 0 ? null : key;
            }
            // Legacy plaintext file: migrate on read.
            var legacy = Encoding.UTF8.GetString(bytes).Trim();
            // A key shorter than 8 characters counts as no key, the same limit Save enforces.
            if (legacy.Length < 8) return null;
            Save(path, legacy, protector);
            return legacy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    internal static void Save(string path, string key, ISecretProtector protector)
    {
        var trimmed = key.Trim();
        // A key that is too short is dropped silently, and any existing file is left unchanged.
        if (trimmed.Length < 8) return;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var ciphertext = protector.Protect(Encoding.UTF8.GetBytes(trimmed));
        var blob = Encoding.ASCII.GetBytes(Magic).Concat(ciphertext).ToArray();
        File.WriteAllBytes(path, blob);
    }

    /// <summary>
    /// The file must be longer than the marker. A file holding just KTKEY1 is therefore read as
    /// legacy text, falls under the 8-character limit and returns null.
    /// </summary>
    internal static bool IsProtected(ReadOnlySpan<byte> bytes) =>
        bytes.Length > Magic.Length
        && Encoding.ASCII.GetString(bytes[..Magic.Length]) == Magic;
}
