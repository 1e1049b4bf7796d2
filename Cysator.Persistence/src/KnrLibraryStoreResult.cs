/*
 * Holds the outcome of a KNR library store call. A success carries either a decoded document or
 * encoded UTF-8 JSON bytes, and a failure carries a code and a reason. The private constructor
 * means each result is built through one of the three factories.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public sealed class KnrLibraryStoreResult
{
    private KnrLibraryStoreResult(
        KnrLibraryDocument? document,
        byte[]? utf8Json,
        string? failureCode,
        string? failureReason)
    {
        Document = document;
        Utf8Json = utf8Json;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Success depends only on FailureCode. Each Ok factory fills exactly one payload, and the
    /// other stays null.
    /// </summary>
    public bool Succeeded => FailureCode is null;

    public KnrLibraryDocument? Document { get; }

    public byte[]? Utf8Json { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static KnrLibraryStoreResult Ok(KnrLibraryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new KnrLibraryStoreResult(document, null, null, null);
    }

    public static KnrLibraryStoreResult OkEncoded(byte[] utf8Json)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        return new KnrLibraryStoreResult(null, utf8Json, null, null);
    }

    public static KnrLibraryStoreResult Failed(string failureCode, string failureReason)
    {
        // Both arguments must be non-blank, so a Failed result can never report Succeeded.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new KnrLibraryStoreResult(null, null, failureCode, failureReason);
    }
}
