/*
 * Holds the outcome of a price list store call. Each success factory fills exactly one slot: a
 * document list, a single document, settings, or encoded UTF-8 JSON. The other slots stay null, so
 * callers read the slot that matches the operation they called. A failure fills only a code and a
 * reason. The private constructor means each result is built through these factories.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public sealed class PriceListStoreResult
{
    private PriceListStoreResult(
        IReadOnlyList<PriceListDocument>? documents,
        PriceListDocument? document,
        PriceListSettings? settings,
        byte[]? utf8Json,
        string? failureCode,
        string? failureReason)
    {
        Documents = documents;
        Document = document;
        Settings = settings;
        Utf8Json = utf8Json;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Success is decided by FailureCode alone, not by checking whether any payload is present.
    /// </summary>
    public bool Succeeded => FailureCode is null;

    public IReadOnlyList<PriceListDocument>? Documents { get; }

    public PriceListDocument? Document { get; }

    public PriceListSettings? Settings { get; }

    public byte[]? Utf8Json { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    /// <summary>
    /// The list may be empty, but it must not be null.
    /// </summary>
    public static PriceListStoreResult OkList(IReadOnlyList<PriceListDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        return new PriceListStoreResult(documents, null, null, null, null, null);
    }

    public static PriceListStoreResult Ok(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new PriceListStoreResult(null, document, null, null, null, null);
    }

    public static PriceListStoreResult OkSettings(PriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new PriceListStoreResult(null, null, settings, null, null, null);
    }

    /// <summary>
    /// The bytes are stored as given, so the result holds the same array the caller passed in.
    /// </summary>
    public static PriceListStoreResult OkEncoded(byte[] utf8Json)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        return new PriceListStoreResult(null, null, null, utf8Json, null, null);
    }

    public static PriceListStoreResult Failed(string failureCode, string failureReason)
    {
        // Both arguments must be non-blank, so a Failed result can never report Succeeded.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new PriceListStoreResult(null, null, null, null, failureCode, failureReason);
    }
}
