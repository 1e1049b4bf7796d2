namespace Cysator.Persistence;

/// <summary>
/// Result of a simple store operation (Save/Delete/Move/Copy) reusing the codec-result/
/// stable-failure-key model. `Save` returns its lock
/// session here on success; `TryOpen` returns a dedicated `DocumentOpenResult` below.
/// </summary>
public sealed class DocumentStoreOperationResult
{
    /// <summary>
    /// Succeeded is stored separately because a success may carry no lock session (Success) or one
    /// (LockAcquired).
    /// </summary>
    private DocumentStoreOperationResult(bool succeeded, IDocumentLockSession? lockSession, string? failureCode, string? failureReason)
    {
        Succeeded = succeeded;
        LockSession = lockSession;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    public bool Succeeded { get; }

    public IDocumentLockSession? LockSession { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static DocumentStoreOperationResult Success() => new(true, null, null, null);

    /// <summary>
    /// The result carries the session; the receiver owns it and must dispose it to release the
    /// document lock.
    /// </summary>
    public static DocumentStoreOperationResult LockAcquired(IDocumentLockSession lockSession)
    {
        ArgumentNullException.ThrowIfNull(lockSession);
        return new DocumentStoreOperationResult(true, lockSession, null, null);
    }

    /// <summary>
    /// A failure never carries a lock session, so there is nothing to dispose.
    /// </summary>
    public static DocumentStoreOperationResult Failed(string failureCode, string failureReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new DocumentStoreOperationResult(false, null, failureCode, failureReason);
    }
}

/// <summary>
/// Result of `TryOpen`: `Succeeded` ⇔ `Opened` is set; a failed
/// open reports `FailureCode`/`FailureReason` and never returns an editable open state.
/// </summary>
public sealed class DocumentOpenResult
{
    /// <summary>
    /// Success is derived from Opened, so a failure can never expose a partially opened document.
    /// </summary>
    private DocumentOpenResult(OpenedDocument? opened, string? failureCode, string? failureReason)
    {
        Opened = opened;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>`true` ⇔ `Opened` is set.</summary>
    public bool Succeeded => Opened is not null;

    /// <summary>Present only when the open is <see cref="Succeeded"/>; otherwise null (no editable state).</summary>
    public OpenedDocument? Opened { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static DocumentOpenResult Success(OpenedDocument opened)
    {
        ArgumentNullException.ThrowIfNull(opened);
        return new DocumentOpenResult(opened, null, null);
    }

    /// <summary>
    /// Non-blank code and reason are required on every failure.
    /// </summary>
    public static DocumentOpenResult Failed(string failureCode, string failureReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new DocumentOpenResult(null, failureCode, failureReason);
    }
}

/// <summary>Result of `ListDocuments`: valid summaries plus skipped (corrupt/missing) directories.</summary>
public sealed class DocumentListResult
{
    /// <summary>
    /// Both lists are required, even when empty; a listing with only skipped entries is still a
    /// valid result.
    /// </summary>
    public DocumentListResult(IReadOnlyList<DocumentSummary> summaries, IReadOnlyList<DocumentListSkip> skipped)
    {
        ArgumentNullException.ThrowIfNull(summaries);
        ArgumentNullException.ThrowIfNull(skipped);
        Summaries = summaries;
        Skipped = skipped;
    }

    public IReadOnlyList<DocumentSummary> Summaries { get; }

    public IReadOnlyList<DocumentListSkip> Skipped { get; }
}

public sealed class DocumentListSkip
{
    /// <summary>
    /// documentId may be null, but code and reason are always non-blank.
    /// </summary>
    public DocumentListSkip(Guid? documentId, string failureCode, string failureReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        DocumentId = documentId;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>Null when the skipped directory name does not parse as a document id (e.g. `<guid>.corrupt-…`).</summary>
    public Guid? DocumentId { get; }

    public string FailureCode { get; }

    public string FailureReason { get; }
}
