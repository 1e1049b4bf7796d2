/*
 * Carries the outcome of listing the documents of one tender. That is either a successful list
 * reported as status 200, or a non-blank failure reason with an empty list and an optional HTTP
 * status. IsStopStatus flags 403 and 429; a failure with no status code never counts as a stop.
 */
namespace Cysator.Domain;

/// <summary>Wyniki próby listowania dokumentów (jeden ocid). Stop na 403/429.</summary>
public sealed class TenderDocumentListResult
{
    private TenderDocumentListResult(bool succeeded, IReadOnlyList<TenderEzamDocument> documents, string? failureReason, int? statusCode)
    {
        Succeeded = succeeded;
        Documents = documents;
        FailureReason = failureReason;
        StatusCode = statusCode;
    }

    public bool Succeeded { get; }

    public IReadOnlyList<TenderEzamDocument> Documents { get; }

    public string? FailureReason { get; }

    public int? StatusCode { get; }

    public bool IsStopStatus => StatusCode is (403 or 429);

    public static TenderDocumentListResult Ok(IReadOnlyList<TenderEzamDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        return new(true, documents, null, 200);
    }

    public static TenderDocumentListResult Failed(string reason, int? statusCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(false, [], reason, statusCode);
    }
}
