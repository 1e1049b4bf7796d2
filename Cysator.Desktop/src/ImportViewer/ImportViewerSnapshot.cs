/*
 * Captures the viewer's result for one analysed .cysator file as an immutable object and derives
 * its screen state once, when it is built. The constructor rejects a blank path, null required
 * lists and negative counters. It copies every list into a new array, so later changes to the
 * caller's collections are not seen, and turns omitted optional lists into empty ones.
 * ResolveScreenState runs last because it reads the copied properties.
 * ImportViewerDiagnosticSummaries formats banners and sentences from these fields.
 */
using System.Linq;

namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Wynik analizy pliku .cysator w viewerze. Bez formatowania polskiego w tym modelu.
/// </summary>
public sealed class ImportViewerSnapshot
{
    public ImportViewerSnapshot(
        string filePath,
        string sourceLabel,
        bool semanticImportFailed,
        IReadOnlyList<PozycjaDisplayRow> positions,
        IReadOnlyList<SkippedStructuralDisplayRow> skippedStructural,
        IReadOnlyList<DiagnosticDisplayRow> sourceDiagnostics,
        IReadOnlyList<DiagnosticDisplayRow> semanticDiagnostics,
        int tabDelimitedWarningCount = 0,
        int pendingKeyOccurrenceCount = 0,
        int outOfScopeKeyOccurrenceCount = 0,
        int unknownKeyOccurrenceCount = 0,
        int nonPozycjaSectionCount = 0,
        IReadOnlyList<NonPozycjaSectionDisplayRow>? nonPozycjaSections = null,
        IReadOnlyList<StoredValueTreeNode>? storedValueTree = null,
        IReadOnlyList<StoredOverheadDisplayRow>? storedOverheads = null,
        IReadOnlyList<StoredTotalDisplayRow>? storedTotals = null,
        IReadOnlyList<StoredEstimateGridRow>? storedGridRows = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(sourceLabel);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(skippedStructural);
        ArgumentNullException.ThrowIfNull(sourceDiagnostics);
        ArgumentNullException.ThrowIfNull(semanticDiagnostics);
        // All five counters must be zero or more; a negative value throws before any property is
        // set.
        if (tabDelimitedWarningCount < 0)
            throw new ArgumentOutOfRangeException(nameof(tabDelimitedWarningCount));
        if (pendingKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(nameof(pendingKeyOccurrenceCount));
        if (outOfScopeKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(nameof(outOfScopeKeyOccurrenceCount));
        if (unknownKeyOccurrenceCount < 0)
            throw new ArgumentOutOfRangeException(nameof(unknownKeyOccurrenceCount));
        if (nonPozycjaSectionCount < 0)
            throw new ArgumentOutOfRangeException(nameof(nonPozycjaSectionCount));

        FilePath = filePath;
        SourceLabel = sourceLabel;
        SemanticImportFailed = semanticImportFailed;
        Positions = positions.ToArray();
        SkippedStructural = skippedStructural.ToArray();
        SourceDiagnostics = sourceDiagnostics.ToArray();
        SemanticDiagnostics = semanticDiagnostics.ToArray();
        TabDelimitedWarningCount = tabDelimitedWarningCount;
        PendingKeyOccurrenceCount = pendingKeyOccurrenceCount;
        OutOfScopeKeyOccurrenceCount = outOfScopeKeyOccurrenceCount;
        UnknownKeyOccurrenceCount = unknownKeyOccurrenceCount;
        NonPozycjaSectionCount = nonPozycjaSectionCount;
        NonPozycjaSections = (nonPozycjaSections ?? Array.Empty<NonPozycjaSectionDisplayRow>()).ToArray();
        StoredValueTree = (storedValueTree ?? Array.Empty<StoredValueTreeNode>()).ToArray();
        StoredOverheads = (storedOverheads ?? Array.Empty<StoredOverheadDisplayRow>()).ToArray();
        StoredTotals = (storedTotals ?? Array.Empty<StoredTotalDisplayRow>()).ToArray();
        StoredGridRows = (storedGridRows ?? Array.Empty<StoredEstimateGridRow>()).ToArray();
        // This must stay after every assignment above, because ResolveScreenState reads
        // SemanticImportFailed, Positions and both diagnostic lists.
        ScreenState = ResolveScreenState();
    }

    public string FilePath { get; }
    public string SourceLabel { get; }
    public bool SemanticImportFailed { get; }
    public IReadOnlyList<PozycjaDisplayRow> Positions { get; }
    public IReadOnlyList<SkippedStructuralDisplayRow> SkippedStructural { get; }
    public IReadOnlyList<DiagnosticDisplayRow> SourceDiagnostics { get; }
    public IReadOnlyList<DiagnosticDisplayRow> SemanticDiagnostics { get; }
    public int TabDelimitedWarningCount { get; }
    public int PendingKeyOccurrenceCount { get; }
    /// <summary>
    /// ResolveScreenState reads neither this counter nor UnknownKeyOccurrenceCount.
    /// </summary>
    public int OutOfScopeKeyOccurrenceCount { get; }
    public int UnknownKeyOccurrenceCount { get; }
    /// <summary>
    /// This is kept apart from NonPozycjaSections; the banner text uses this counter, not the list
    /// length.
    /// </summary>
    public int NonPozycjaSectionCount { get; }
    /// <summary>Sekcje .cysator inne niż exact <c>POZYCJA</c> — nie interpretowane semantycznie.</summary>
    public IReadOnlyList<NonPozycjaSectionDisplayRow> NonPozycjaSections { get; }
    /// <summary>Lekko typowany podgląd grafu wartości store.</summary>
    public IReadOnlyList<StoredValueTreeNode> StoredValueTree { get; }
    /// <summary>Read-only podgląd definicji narzutów ze store.</summary>
    public IReadOnlyList<StoredOverheadDisplayRow> StoredOverheads { get; }
    /// <summary>Jawne wartości skumulowane ze store.</summary>
    public IReadOnlyList<StoredTotalDisplayRow> StoredTotals { get; }
    /// <summary>Siatka kosztorysu ze store.</summary>
    public IReadOnlyList<StoredEstimateGridRow> StoredGridRows { get; }
    public ImportViewerScreenState ScreenState { get; }

    /// <summary>
    /// Precedence runs: semantic failure, then no positions, then any partial position, then
    /// warnings, else Ready. TAB warnings, pending keys and skipped sections do not affect the
    /// result; FormatUserImportSentence checks those separately.
    /// </summary>
    private ImportViewerScreenState ResolveScreenState()
    {
        if (SemanticImportFailed)
            return ImportViewerScreenState.SemanticImportFailed;
        if (Positions.Count == 0)
            return ImportViewerScreenState.NoPositions;
        if (Positions.Any(p => p.IsPartial))
            return ImportViewerScreenState.PartialPositions;

        // Two source codes count as informational only. Three complete positions whose only source
        // diagnostic is CYSATOR_PARSE_NOT_IMPLEMENTED, with no semantic diagnostics, resolve to
        // Ready.
        var sourceWarnings = SourceDiagnostics.Any(d =>
            d.Code != "CYSATOR_PARSE_NOT_IMPLEMENTED"
            && d.Code != "CYSATOR_STRUCTURAL_SECTION_NO_SEMANTIC");

        // Any semantic diagnostic at all, whatever its code, is enough for ReadyWithWarnings.
        if (SemanticDiagnostics.Count > 0 || sourceWarnings)
            return ImportViewerScreenState.ReadyWithWarnings;

        return ImportViewerScreenState.Ready;
    }
}
