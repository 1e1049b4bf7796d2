/*
 * A handle for a lock on one document, where IsHeld reports whether the lock is still held.
 */
namespace Cysator.Persistence;

public interface IDocumentLockSession : IDisposable
{
    Guid DocumentId { get; }
    bool IsHeld { get; }
}
