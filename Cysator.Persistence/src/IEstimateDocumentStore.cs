/*
 * Stores whole estimate documents. Save takes a writer lock session with the envelope, so a caller
 * must acquire that lock before saving.
 */
namespace Cysator.Persistence;

public interface IEstimateDocumentStore
{
    DocumentStoreOperationResult TryAcquireWriterLock(Guid documentId);

    DocumentStoreOperationResult Save(DocumentEnvelope document, IDocumentLockSession writerLock);

    DocumentOpenResult TryOpen(Guid documentId);

    DocumentListResult ListSummaries();
}
