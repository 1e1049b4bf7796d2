namespace Cysator.Persistence;

/// <summary>
/// Readable document listing projection for the file-mode library,
/// built from valid `document.json` directories only. Writing/backup leftovers and corrupt
/// directories are reported as `DocumentListSkip` rather than surfaced here.
/// </summary>
public sealed class DocumentSummary
{
    public DocumentSummary(Guid documentId, string title, DateTimeOffset createdUtc, DateTimeOffset modifiedUtc, string? sourceFileName)
    {
        // Same non-empty id rule as DocumentEnvelope, so a summary always names a real document
        // directory.
        if (documentId == Guid.Empty)
        {
            throw new ArgumentException("documentId cannot be empty.", nameof(documentId));
        }

        // An empty title is allowed; only null is rejected.
        ArgumentNullException.ThrowIfNull(title);

        DocumentId = documentId;
        Title = title;
        // Normalized to UTC like the envelope, so sorting summaries by time does not depend on the
        // offset.
        CreatedUtc = createdUtc.ToUniversalTime();
        ModifiedUtc = modifiedUtc.ToUniversalTime();
        SourceFileName = sourceFileName; // may be null
    }

    public Guid DocumentId { get; }

    public string Title { get; }

    public DateTimeOffset CreatedUtc { get; }

    public DateTimeOffset ModifiedUtc { get; }

    public string? SourceFileName { get; }
}
