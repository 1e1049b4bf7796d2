/*
 * Holds the outcome of a tender source store call. There is one success factory per payload kind:
 * settings, one document, documents, one run, runs, review items or manual links. Each fills only
 * its own slot and leaves the rest null. Failed fills only the code and reason. The private
 * constructor forces every result through these factories.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public sealed class TenderSourceStoreResult
{
    private TenderSourceStoreResult(
        TenderSettings? settings,
        TenderDocumentRecord? document,
        IReadOnlyList<TenderDocumentRecord>? documents,
        TenderRunSummary? run,
        IReadOnlyList<TenderRunSummary>? runs,
        IReadOnlyList<TenderReviewItem>? review,
        IReadOnlyList<TenderManualLink>? manual,
        string? failureCode,
        string? failureReason)
    {
        Settings = settings;
        Document = document;
        Documents = documents;
        Run = run;
        Runs = runs;
        Review = review;
        Manual = manual;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Success depends only on FailureCode, so the flag follows from which factory built the
    /// result.
    /// </summary>
    public bool Succeeded => FailureCode is null;

    public TenderSettings? Settings { get; }

    public TenderDocumentRecord? Document { get; }

    public IReadOnlyList<TenderDocumentRecord>? Documents { get; }

    public TenderRunSummary? Run { get; }

    public IReadOnlyList<TenderRunSummary>? Runs { get; }

    public IReadOnlyList<TenderReviewItem>? Review { get; }

    public IReadOnlyList<TenderManualLink>? Manual { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    /// <summary>
    /// The success factories here do not null-check their payload, unlike the other store results.
    /// </summary>
    public static TenderSourceStoreResult OkSettings(TenderSettings settings) =>
        new(settings, null, null, null, null, null, null, null, null);

    public static TenderSourceStoreResult OkDocument(TenderDocumentRecord document) =>
        new(null, document, null, null, null, null, null, null, null);

    public static TenderSourceStoreResult OkDocuments(IReadOnlyList<TenderDocumentRecord> documents) =>
        new(null, null, documents, null, null, null, null, null, null);

    public static TenderSourceStoreResult OkRun(TenderRunSummary run) =>
        new(null, null, null, run, null, null, null, null, null);

    public static TenderSourceStoreResult OkRuns(IReadOnlyList<TenderRunSummary> runs) =>
        new(null, null, null, null, runs, null, null, null, null);

    public static TenderSourceStoreResult OkReview(IReadOnlyList<TenderReviewItem> review) =>
        new(null, null, null, null, null, review, null, null, null);

    public static TenderSourceStoreResult OkManual(IReadOnlyList<TenderManualLink> manual) =>
        new(null, null, null, null, null, null, manual, null, null);

    /// <summary>
    /// Failed does not check its arguments, so the code and reason are stored exactly as passed.
    /// </summary>
    public static TenderSourceStoreResult Failed(string code, string reason) =>
        new(null, null, null, null, null, null, null, code, reason);
}
