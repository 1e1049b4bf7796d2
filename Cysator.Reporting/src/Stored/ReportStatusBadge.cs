namespace Cysator.Reporting.Stored;

/// <summary>Status a stored-value report file carries when it has no page count.</summary>
public enum ReportStatusBadge
{
    /// <summary>Values are the file's own, not recalculated: the reader must review them.</summary>
    NeedsReview
}
