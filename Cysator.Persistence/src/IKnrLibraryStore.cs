/*
 * Loads and saves one KNR library document, reporting both outcomes through KnrLibraryStoreResult.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public interface IKnrLibraryStore
{
    KnrLibraryStoreResult TryLoad();

    KnrLibraryStoreResult TrySave(KnrLibraryDocument document);
}
