namespace Cysator.Persistence;

/// <summary>
/// Result of encoding/decoding a logical `document.json`, reusing the codec-result/
/// stable-failure-key model from the Domain codec (no throw for domain
/// failures; `FailureCode` is the stable sentinel, `FailureReason` is the human diagnostic).
/// </summary>
public sealed class DocumentJsonCodecResult
{
    /// <summary>
    /// Exactly one shape per instance: Document on decode success, Utf8Json on encode success, or
    /// code plus reason on failure.
    /// </summary>
    private DocumentJsonCodecResult(
        DocumentEnvelope? document,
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
    /// Success is keyed on FailureCode alone, so a success leaves either Document or Utf8Json null
    /// depending on direction.
    /// </summary>
    public bool Succeeded => FailureCode is null;

    public DocumentEnvelope? Document { get; }

    public byte[]? Utf8Json { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static DocumentJsonCodecResult DecodeSuccess(DocumentEnvelope document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new DocumentJsonCodecResult(document, null, null, null);
    }

    public static DocumentJsonCodecResult EncodeSuccess(byte[] utf8Json)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        return new DocumentJsonCodecResult(null, utf8Json, null, null);
    }

    public static DocumentJsonCodecResult Failed(string failureCode, string failureReason)
    {
        // Code and reason must be non-blank, so a failure is never mistaken for success.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new DocumentJsonCodecResult(null, null, failureCode, failureReason);
    }
}
