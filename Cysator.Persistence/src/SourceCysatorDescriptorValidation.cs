namespace Cysator.Persistence;

/// <summary>
/// Чистая проверка формата relativePath/sha256 для envelope.sourceCysator.
/// Без source.cysator, FileStream и path/lock.
/// </summary>
public static class SourceCysatorDescriptorValidation
{
    public const string RequiredRelativePath = "source.cysator";
    public const int Sha256HexLength = 64;

    /// <summary>
    /// Returns null when both values pass; otherwise a failed codec result. Path is checked before
    /// hash, so a bad path reports CYSATOR_DOC_PATH_REJECTED even if the hash is also malformed.
    /// </summary>
    public static DocumentJsonCodecResult? TryValidateFormat(string relativePath, string sha256)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        ArgumentNullException.ThrowIfNull(sha256);

        if (!string.Equals(relativePath, RequiredRelativePath, StringComparison.Ordinal))
        {
            return DocumentJsonCodecResult.Failed(
                "CYSATOR_DOC_PATH_REJECTED",
                "sourceCysator.relativePath must be exactly 'source.cysator'.");
        }

        // Length is checked first so the character scan only runs on 64-character strings;
        // uppercase hex is rejected, not normalised.
        if (sha256.Length != Sha256HexLength || !IsLowerHex(sha256))
        {
            return DocumentJsonCodecResult.Failed(
                "CYSATOR_DOC_SOURCE_INTEGRITY",
                "sourceCysator.sha256 must be exactly 64 lowercase hexadecimal characters [0-9a-f].");
        }

        return null;
    }

    /// <summary>
    /// Empty input returns true; callers rely on the length check to exclude it.
    /// </summary>
    private static bool IsLowerHex(string value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            var digit = ch is >= '0' and <= '9';
            var lower = ch is >= 'a' and <= 'f';
            if (!digit && !lower) return false;
        }

        return true;
    }
}
