/*
 * Bundles the outcome of building the semantic estimate into one immutable object. The constructor
 * copies the record and diagnostic lists into new arrays, so later changes to the caller's lists
 * do not show through, and it rejects any negative counter. The three key occurrence counters are
 * optional and default to 0.
 */
namespace Cysator.Domain;

/// <summary>
/// Read-only result of building the semantic estimate: the POZYCJA records,
/// the build diagnostics and the key occurrence counters.
/// </summary>
public sealed class CysatorSemanticEstimate
{
    public CysatorSemanticEstimate(
        IReadOnlyList<CysatorPozycjaSemanticRecord> pozycjaRecords,
        IReadOnlyList<ImportDiagnostic> diagnostics,
        int tabDelimitedWarningCount,
        bool importFailed,
        int pendingKeyOccurrenceCount = 0,
        int outOfScopeKeyOccurrenceCount = 0,
        int unknownKeyOccurrenceCount = 0)
    {
        ArgumentNullException.ThrowIfNull(pozycjaRecords);
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Counters are occurrence totals, so 0 is the lowest valid value; any negative value
        // throws ArgumentOutOfRangeException naming that parameter.
        if (tabDelimitedWarningCount < 0)
            throw new ArgumentOutOfRangeException(
                nameof(tabDelimitedWarningCount));
        if (pendingKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(
                nameof(pendingKeyOccurrenceCount));
        if (outOfScopeKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(
                nameof(outOfScopeKeyOccurrenceCount));
        if (unknownKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(
                nameof(unknownKeyOccurrenceCount));

        PozycjaRecords = pozycjaRecords.ToArray();
        Diagnostics = diagnostics.ToArray();
        TabDelimitedWarningCount = tabDelimitedWarningCount;
        ImportFailed = importFailed;
        PendingKeyOccurrenceCount = pendingKeyOccurrenceCount;
        OutOfScopeKeyOccurrenceCount = outOfScopeKeyOccurrenceCount;
        UnknownKeyOccurrenceCount = unknownKeyOccurrenceCount;
    }

    public IReadOnlyList<CysatorPozycjaSemanticRecord> PozycjaRecords { get; }

    public IReadOnlyList<ImportDiagnostic> Diagnostics { get; }

    public int TabDelimitedWarningCount { get; }

    public int PendingKeyOccurrenceCount { get; }

    public int OutOfScopeKeyOccurrenceCount { get; }

    public int UnknownKeyOccurrenceCount { get; }

    public bool ImportFailed { get; }

    /// <summary>
    /// Shared instance with no records, no diagnostics, all counters at 0 and ImportFailed false.
    /// Its empty arrays hold nothing a caller could change.
    /// </summary>
    public static CysatorSemanticEstimate Empty { get; } = new(
        Array.Empty<CysatorPozycjaSemanticRecord>(),
        Array.Empty<ImportDiagnostic>(),
        0,
        false);
}
