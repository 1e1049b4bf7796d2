using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Abstrakcja persystencji dla ustawień, dokumentów, przebiegów,
/// przeglądu i ręcznych linków przetargów. Operacje zwracają
/// <see cref="TenderSourceStoreResult"/>.
/// </summary>
public interface ITenderSourceStore
{
    /// <summary>
    /// Every operation reports through TenderSourceStoreResult instead of a plain return value.
    /// </summary>
    TenderSourceStoreResult TryLoadSettings();
    TenderSourceStoreResult TrySaveSettings(TenderSettings settings);

    /// <summary>
    /// The document record and its raw bytes are passed together in one call.
    /// </summary>
    TenderSourceStoreResult TrySaveDocument(TenderDocumentRecord document, byte[] bytes);
    TenderSourceStoreResult TryListDocuments();

    TenderSourceStoreResult TrySaveRun(TenderRunSummary summary);
    TenderSourceStoreResult TryListRuns();

    /// <summary>
    /// Review items are passed as one whole list in a single call, not one item at a time.
    /// </summary>
    TenderSourceStoreResult TrySaveReview(IReadOnlyList<TenderReviewItem> items);
    TenderSourceStoreResult TryLoadReview();

    TenderSourceStoreResult TrySaveManual(IReadOnlyList<TenderManualLink> links);
    TenderSourceStoreResult TryLoadManual();
}
