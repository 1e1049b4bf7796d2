using System.Security.Cryptography;

namespace Cysator.Persistence;

/// <summary>
/// Чистая сверка sourceCysator дескриптора с байтами <c>source.cysator</c>.
/// Не читает и не пишет файлы.
/// </summary>
public static class SourceCysatorIntegrity
{
    /// <summary>SHA-256 байт документа, hex строчными ASCII.</summary>
    public static string ComputeSha256HexLower(ReadOnlySpan<byte> bytes)
    {
        // SHA-256 output is always 32 bytes, so a stack buffer avoids a heap allocation.
        Span<byte> hashBytes = stackalloc byte[32];
        SHA256.HashData(bytes, hashBytes);
        // Lowercased to match the lowercase-only format the validator demands; Convert.ToHexString
        // emits uppercase.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Сначала формат sha256 и relativePath, затем длина, затем хэш.
    /// Всё совпало — null.
    /// </summary>
    public static DocumentJsonCodecResult? TryVerifyAgainstBytes(
        SourceCysatorDescriptor descriptor,
        ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var format = SourceCysatorDescriptorValidation.TryValidateFormat(descriptor.RelativePath, descriptor.Sha256);
        if (format is not null)
        {
            return format;
        }

        // The cheap length check runs before hashing, so a mismatched size fails without reading
        // every byte through SHA-256.
        if (descriptor.ByteLength != bytes.Length)
        {
            return DocumentJsonCodecResult.Failed(
                "CYSATOR_DOC_SOURCE_INTEGRITY",
                $"sourceCysator.byteLength {descriptor.ByteLength} does not match actual byte length {bytes.Length}.");
        }

        var actual = ComputeSha256HexLower(bytes);
        // Ordinal comparison is enough because both sides are already lowercase hex.
        if (!string.Equals(actual, descriptor.Sha256, StringComparison.Ordinal))
        {
            return DocumentJsonCodecResult.Failed(
                "CYSATOR_DOC_SOURCE_INTEGRITY",
                "sourceCysator.sha256 does not match SHA-256 of source.cysator bytes.");
        }

        return null;
    }
}
