/*
 * Turns a snapshot's source and semantic diagnostic rows into one filtered view: CreateView either
 * passes both lists through whole or narrows each to one section with FilterBySection. It then
 * counts the rows and builds the status line, which the ImportViewerDiagnosticFilterView
 * constructor checks for blank text and negative counts. Global rows (null SectionIndex) are
 * always counted across the whole file, even when a section is selected.
 */
namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// PURE projection filter for diagnostic rows — owns no UI state and does not
/// re-run the parser. Filtering reads ONLY ImportViewerSnapshot.SourceDiagnostics /
/// SemanticDiagnostics; global diagnostics are those with SectionIndex null.
/// </summary>
public static class ImportViewerDiagnosticFilter
{
    /// <summary>
    /// Filtered rows (Source + Semantic) with their counts and the status line;
    /// callers read these counts instead of recounting.
    /// </summary>
    public static ImportViewerDiagnosticFilterView CreateView(
        ImportViewerSnapshot snapshot,
        int? selectedSectionIndex)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var source = snapshot.SourceDiagnostics;
        var semantic = snapshot.SemanticDiagnostics;
        // Global count is taken from the unfiltered lists before any branching, so section mode
        // can still report how many file-level rows are hidden.
        var globalCount = CountGlobal(source) + CountGlobal(semantic);

        // No section selected means "all" mode: the snapshot lists are returned as they are.
        // Example: 3 source rows (1 global) plus 2 semantic rows (1 global) give all 5, global 2,
        // assigned 3.
        if (selectedSectionIndex is null)
        {
            var all = source.Count + semantic.Count;
            return new ImportViewerDiagnosticFilterView(
                sourceDiagnostics: source,
                semanticDiagnostics: semantic,
                visibleCount: all,
                globalCount: globalCount,
                positionAssignedCount: all - globalCount,
                selectedSectionIndex: null,
                statusText:
                    $"Wszystkie diagnostyki: {all} (przypisane do pozycji: {all - globalCount}; " +
                    $"globalne/nieprzypisane: {globalCount}).");
        }

        // In section mode every visible row carries this index, so none is global and
        // positionAssignedCount equals visible.
        var sectionIndex = selectedSectionIndex.Value;
        var sectionSource = FilterBySection(source, sectionIndex);
        var sectionSemantic = FilterBySection(semantic, sectionIndex);
        var visible = sectionSource.Count + sectionSemantic.Count;

        var sourceRows = sectionSource.ToArray();
        var semanticRows = sectionSemantic.ToArray();
        // The pending breakdown is built from the section's semantic rows only; an empty result
        // adds no suffix.
        var pendingBreakdown = ImportViewerDiagnosticSummaries.FormatPendingKeyBreakdown(semanticRows);
        var pendingSuffix = string.IsNullOrEmpty(pendingBreakdown)
            ? string.Empty
            : " PENDING w widoku: " + pendingBreakdown + ".";

        // A section with zero rows gets an explicit note, so an empty grid is not mistaken for a
        // failed filter.
        var noPositionSuffix = visible == 0
            ? " Brak przypisanych diagnostyk dla tej pozycji."
            : string.Empty;

        return new ImportViewerDiagnosticFilterView(
            sourceDiagnostics: sourceRows,
            semanticDiagnostics: semanticRows,
            visibleCount: visible,
            globalCount: globalCount,
            positionAssignedCount: visible,
            selectedSectionIndex: sectionIndex,
            statusText:
                $"Filtr: sekcja {sectionIndex} — diagnostyki pozycji: {visible}." +
                $"{noPositionSuffix} " +
                $"Globalne/nieprzypisane w pliku: {globalCount} (widoczne w trybie Wszystkie).{pendingSuffix}");
    }

    /// <summary>ONLY rows with SectionIndex == requested section; order preserved.</summary>
    public static IReadOnlyList<DiagnosticDisplayRow> FilterBySection(
        IReadOnlyList<DiagnosticDisplayRow> diagnostics,
        int sectionIndex)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // SectionIndex is nullable, so rows with no section never match any requested index.
        return diagnostics.Where(d => d.SectionIndex == sectionIndex).ToArray();
    }

    /// <summary>"Cały plik" scope: diagnostics whose SectionIndex is null.</summary>
    public static IReadOnlyList<DiagnosticDisplayRow> FilterGlobal(
        IReadOnlyList<DiagnosticDisplayRow> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // These are exactly the rows CountGlobal counts, so the two always agree for the same
        // list.
        return diagnostics.Where(d => d.SectionIndex is null).ToArray();
    }

    private static int CountGlobal(IReadOnlyList<DiagnosticDisplayRow> diagnostics) =>
        diagnostics.Count(d => d.SectionIndex is null);
}

/// <summary>One view of snapshot diagnostics + filter status/count.</summary>
public sealed class ImportViewerDiagnosticFilterView
{
    public ImportViewerDiagnosticFilterView(
        IReadOnlyList<DiagnosticDisplayRow> sourceDiagnostics,
        IReadOnlyList<DiagnosticDisplayRow> semanticDiagnostics,
        int visibleCount,
        int globalCount,
        int positionAssignedCount,
        int? selectedSectionIndex,
        string statusText)
    {
        // Only sign and presence are checked here; whether the counts add up to the list lengths
        // is left to the caller (CreateView).
        ArgumentNullException.ThrowIfNull(sourceDiagnostics);
        ArgumentNullException.ThrowIfNull(semanticDiagnostics);
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);

        if (visibleCount < 0)
            throw new ArgumentOutOfRangeException(nameof(visibleCount));
        if (globalCount < 0)
            throw new ArgumentOutOfRangeException(nameof(globalCount));
        if (positionAssignedCount < 0)
            throw new ArgumentOutOfRangeException(nameof(positionAssignedCount));

        SourceDiagnostics = sourceDiagnostics;
        SemanticDiagnostics = semanticDiagnostics;
        VisibleCount = visibleCount;
        GlobalCount = globalCount;
        PositionAssignedCount = positionAssignedCount;
        SelectedSectionIndex = selectedSectionIndex;
        StatusText = statusText;
    }

    public IReadOnlyList<DiagnosticDisplayRow> SourceDiagnostics { get; }

    public IReadOnlyList<DiagnosticDisplayRow> SemanticDiagnostics { get; }

    public int VisibleCount { get; }

    public int GlobalCount { get; }

    public int PositionAssignedCount { get; }

    public int? SelectedSectionIndex { get; }

    public string StatusText { get; }
}
