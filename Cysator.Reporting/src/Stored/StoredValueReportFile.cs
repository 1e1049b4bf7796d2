namespace Cysator.Reporting.Stored;

/// <summary>
/// Single-file result of a transition to the production report hierarchy:
/// requested format, render bytes, page count and the message whose final
/// sentence is the mandated not-Norm disclaimer.
/// </summary>
/// <param name="content">Render bytes in memory.</param>
/// <param name="pageCount">Rendered page count at the projected scale.</param>
/// <param name="message">Render message including the not-Norm disclaimer.</param>
/// <param name="document">Projected content for traceability.</param>
public sealed class StoredValueReportFile(
    byte[] content,
    int pageCount,
    string message,
    StoredValueReportDocument document)
{
    /// <summary>Creates an unpaginated file (a workbook): the review status stands where a page count would.</summary>
    public StoredValueReportFile(byte[] content, ReportStatusBadge status, string message, StoredValueReportDocument document)
        : this(content, 0, message, document) => Status = status;

    /// <summary>Review status of an unpaginated file; null for a paginated one.</summary>
    public ReportStatusBadge? Status { get; }

    /// <summary>Render bytes.</summary>
    public byte[] Content { get; } = content ?? throw new ArgumentNullException(nameof(content));

    /// <summary>Rendered page count at the projected scale.</summary>
    public int PageCount { get; } = pageCount;

    /// <summary>Render message including the not-Norm disclaimer.</summary>
    public string Message { get; } = message ?? throw new ArgumentNullException(nameof(message));

    /// <summary>Projected content for traceability.</summary>
    public StoredValueReportDocument Document { get; } = document ?? throw new ArgumentNullException(nameof(document));
}
