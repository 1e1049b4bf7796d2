/*
 * Pairs a document envelope with a lock session for the same DocumentId and owns that lock.
 * Disposing releases the lock once, while Document stays readable.
 */
namespace Cysator.Persistence;

// Envelope and its lock remain lifetime-linked: the caller cannot pair an envelope with an unrelated lock.
public sealed class OpenedDocument : IDisposable
{
    private IDocumentLockSession? _lockSession;

    public OpenedDocument(DocumentEnvelope document, IDocumentLockSession lockSession)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lockSession);
        if (document.DocumentId != lockSession.DocumentId)
        {
            throw new ArgumentException("Lock session documentId must match envelope documentId.");
        }

        Document = document;
        _lockSession = lockSession;
    }

    public DocumentEnvelope Document { get; }

    public IDocumentLockSession LockSession =>
        _lockSession ?? throw new ObjectDisposedException(nameof(OpenedDocument));

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first Dispose call, even a concurrent one, get and
        // dispose the session. After that, LockSession throws ObjectDisposedException.
        Interlocked.Exchange(ref _lockSession, null)?.Dispose();
    }
}
