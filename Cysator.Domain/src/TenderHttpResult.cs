/*
 * Holds the do-nothing tender document source and run log, along with the result type for tender
 * HTTP calls. NullTenderDocumentSource returns no config and an empty document list, and fails
 * every download without a status code. NullTenderRunLog drops every line. A TenderHttpResult
 * comes only from its factories and carries text, bytes with content headers, or a failure reason,
 * plus an optional status code.
 */
using System.Text.Json.Serialization;

namespace Cysator.Domain;

public sealed class NullTenderDocumentSource : ITenderDocumentSource
{
    /// <summary>
    /// Keeps no state, so one shared instance serves every caller.
    /// </summary>
    public static NullTenderDocumentSource Instance { get; } = new();
    public TenderEzamowieniaConfig? TryLoadConfig() => null;
    public TenderDocumentListResult ListDocuments(string ocid) => TenderDocumentListResult.Ok(Array.Empty<TenderEzamDocument>());
    /// <summary>
    /// No status code is given, so IsStopStatus is false for this failure.
    /// </summary>
    public TenderHttpResult Download(string ocid, string documentId) => TenderHttpResult.Failed("brak źródła dokumentów e-Zamówień");
}

public sealed class TenderHttpResult
{
    private TenderHttpResult(
        bool succeeded,
        string? text,
        byte[]? bytes,
        string? failureReason,
        string? contentType,
        string? contentDisposition,
        int? statusCode)
    {
        Succeeded = succeeded;
        Text = text;
        Bytes = bytes;
        FailureReason = failureReason;
        ContentType = contentType;
        ContentDisposition = contentDisposition;
        StatusCode = statusCode;
    }

    public bool Succeeded { get; }
    public string? Text { get; }
    /// <summary>
    /// The array is stored as passed, and OkBytes accepts an empty one.
    /// </summary>
    public byte[]? Bytes { get; }
    public string? FailureReason { get; }
    public string? ContentType { get; }
    public string? ContentDisposition { get; }
    public int? StatusCode { get; }
    /// <summary>
    /// Covers HTTP 403 Forbidden and 429 Too Many Requests. It applies to any result built with
    /// those codes, successful ones included.
    /// </summary>
    public bool IsStopStatus => StatusCode is 403 or 429;

    public static TenderHttpResult OkText(string text, int? statusCode = 200)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return new TenderHttpResult(true, text, null, null, null, null, statusCode);
    }
    public static TenderHttpResult OkBytes(byte[] bytes, string? contentType = null, string? contentDisposition = null, int? statusCode = 200)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return new TenderHttpResult(true, null, bytes, null, contentType, contentDisposition, statusCode);
    }
    public static TenderHttpResult Failed(string reason, int? statusCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new TenderHttpResult(false, null, null, reason, null, null, statusCode);
    }
}

public sealed class NullTenderRunLog : ITenderRunLog
{
    /// <summary>
    /// Keeps no state, so one shared instance serves every caller.
    /// </summary>
    public static NullTenderRunLog Instance { get; } = new();
    public void Line(string message) { }
}
