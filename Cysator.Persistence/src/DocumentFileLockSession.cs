/*
 * Owns an open FileStream for one document id; disposing the session closes it, and IsHeld turns
 * false afterwards.
 */
namespace Cysator.Persistence;

internal sealed class DocumentFileLockSession : IDocumentLockSession
{
    private FileStream? _stream;

    public DocumentFileLockSession(Guid documentId, FileStream stream)
    {
        if (documentId == Guid.Empty)
        {
            throw new ArgumentException("documentId cannot be empty.", nameof(documentId));
        }

        ArgumentNullException.ThrowIfNull(stream);
        DocumentId = documentId;
        _stream = stream;
    }

    public Guid DocumentId { get; }

    public bool IsHeld => _stream is not null;

    public void Dispose()
    {
        // Only the first Dispose, even under concurrent calls, takes and closes the stream; later
        // calls find null and do nothing.
        Interlocked.Exchange(ref _stream, null)?.Dispose();
    }
}
