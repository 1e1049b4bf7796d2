namespace Cysator.Licensing;

/// <summary>The vendor's licence-signing public key (SubjectPublicKeyInfo bytes).</summary>
public static class LicensePublicKey
{
    /// <summary>
    /// The vendor's key is not part of this source tree, so the bytes are empty and
    /// <see cref="LicenseEvaluator"/> refuses every token checked against them.
    /// </summary>
    public static byte[] EmbeddedBytes => [];
}
