/*
 * Builds the Polish status texts the import viewer shows for a loaded snapshot: a one-sentence
 * user summary, a longer warnings banner and two compact "name×count" breakdowns.
 * FormatReadyWithWarningsBanner collects sentence parts in a list. It hands the skipped-section
 * and non-POZYCJA parts to AppendSkippedAndNonPozycja and the pending-key part to
 * FormatPendingKeyBreakdown, then joins the parts with spaces. FormatWorkingOkWithImportWarnings
 * puts a working-session message in front of that banner, and FormatUserImportSentence uses
 * FormatPositionCount for noun agreement. Every method is static and reads only its arguments.
 */
using System.Linq;

namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Compactowe podsumowania diagnostyk importu. Bez Avalonii.
/// </summary>
public static class ImportViewerDiagnosticSummaries
{
    /// <summary>
    /// Counts pending-key diagnostics per key name, sorted ordinally, so keys b, a, b give "a×1,
    /// b×2". Diagnostics with another code, or with a null or empty KeyName, are left out, so a
    /// non-zero pending counter can still yield an empty string.
    /// </summary>
    public static string FormatPendingKeyBreakdown(IEnumerable<DiagnosticDisplayRow> semanticDiagnostics)
    {
        ArgumentNullException.ThrowIfNull(semanticDiagnostics);
        var parts = semanticDiagnostics
            .Where(d => d.Code == "CYSATOR_SEMANTIC_PENDING_KEY" && !string.IsNullOrEmpty(d.KeyName))
            .GroupBy(d => d.KeyName!, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}×{g.Count()}")
            .ToArray();
        return parts.Length == 0 ? string.Empty : string.Join(", ", parts);
    }

    /// <summary>
    /// Uses the same "status×count" format as the pending breakdown, but over every skipped row
    /// grouped by StructuralStatus, with no filter.
    /// </summary>
    public static string FormatSkippedStructuralBreakdown(
        IEnumerable<SkippedStructuralDisplayRow> skippedStructural)
    {
        ArgumentNullException.ThrowIfNull(skippedStructural);
        var parts = skippedStructural
            .GroupBy(s => s.StructuralStatus, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}×{g.Count()}")
            .ToArray();
        return parts.Length == 0 ? string.Empty : string.Join(", ", parts);
    }

    public static string FormatUserImportSentence(
        ImportViewerSnapshot? snapshot,
        ImportViewerScreenState screenState,
        bool hasWorking)
    {
        // Checks run in priority order: a read error first, then a missing snapshot or the
        // NoFile/Loading states, then a failed semantic import, then an empty position list. The
        // position count is phrased only after all of these.
        if (screenState == ImportViewerScreenState.FileReadError)
            return "Nie udało się odczytać pliku.";
        // A null snapshot ends here for every screen state except FileReadError, so the checks
        // below can read snapshot without a null test.
        if (snapshot is null || screenState is ImportViewerScreenState.NoFile or ImportViewerScreenState.Loading)
            return "Wybierz plik .cysator, aby otworzyć kosztorys.";

        if (snapshot.SemanticImportFailed || screenState is ImportViewerScreenState.SemanticImportFailed)
            return "Import nie utworzył kopii roboczej. Szczegóły techniczne są w diagnostyce.";

        var n = snapshot.Positions.Count;
        if (n == 0)
            return "Plik nie zawiera pozycji do podglądu. Szczegóły techniczne są w diagnostyce.";

        var countPart = FormatPositionCount(n);
        // Warnings come from the passed screen state or from the snapshot's own counters. A Ready
        // state still gets the warning wording when pending keys, TAB warnings or skipped sections
        // exist; NonPozycjaSectionCount plays no part here.
        var hasWarnings = screenState is ImportViewerScreenState.ReadyWithWarnings or ImportViewerScreenState.PartialPositions
            || snapshot.PendingKeyOccurrenceCount > 0
            || snapshot.TabDelimitedWarningCount > 0
            || snapshot.SkippedStructural.Count > 0;

        if (hasWarnings)
        {
            // hasWorking only chooses whether the working-copy clause is added; it does not change
            // the warning decision.
            if (!hasWorking)
                return $"Wczytano {countPart} z ostrzeżeniami. Szczegóły techniczne są w diagnostyce.";
            return $"Wczytano {countPart} z ostrzeżeniami. Kopia robocza jest gotowa — szczegóły techniczne w diagnostyce.";
        }

        if (!hasWorking)
            return $"Wczytano {countPart}.";
        return $"Wczytano {countPart}. Kopia robocza jest gotowa do edycji.";
    }

    /// <summary>
    /// Picks the Polish plural form. 1 gives "pozycję"; a last digit of 2–4 outside 12–14 gives
    /// "pozycje" (2, 23, 104); everything else, including 0, 5, 12–14 and 21, gives "pozycji".
    /// Negative counts throw.
    /// </summary>
    internal static string FormatPositionCount(int count)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        string noun;
        if (count == 1)
        {
            noun = "pozycję";
        }
        else
        {
            var lastDigit = count % 10;
            var lastTwo = count % 100;
            // Patterns bind tighter than &&, so this reads (last digit 2..4) && (last two digits
            // <12 or >14): 22 gives "pozycje", 12 gives "pozycji".
            noun = lastDigit is >= 2 and <= 4 && lastTwo is < 12 or > 14
                ? "pozycje"
                : "pozycji";
        }

        return $"{count} {noun}";
    }

    /// <summary>
    /// Parts are appended in a fixed order: the headline with the position count, then skipped
    /// sections, non-POZYCJA sections, pending keys and TAB warnings. A zero counter adds nothing.
    /// </summary>
    public static string FormatReadyWithWarningsBanner(ImportViewerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var parts = new List<string>
        {
            $"Wczytano {snapshot.Positions.Count} pozycji z ostrzeżeniami (brak mapowania finansowego/calc).",
        };
        AppendSkippedAndNonPozycja(parts, snapshot);
        if (snapshot.PendingKeyOccurrenceCount > 0)
        {
            var pendingBreakdown = FormatPendingKeyBreakdown(snapshot.SemanticDiagnostics);
            // The count shown is the snapshot counter, not the sum of the breakdown. When no
            // matching diagnostic carries a key name, the count-only wording is used.
            parts.Add(string.IsNullOrEmpty(pendingBreakdown)
                ? $"PENDING: {snapshot.PendingKeyOccurrenceCount} wystąpień (bez awansu do Mapped)."
                : $"PENDING: {snapshot.PendingKeyOccurrenceCount} ({pendingBreakdown}) — bez awansu do Mapped.");
        }

        if (snapshot.TabDelimitedWarningCount > 0)
            parts.Add($"TAB nierozdzielone: {snapshot.TabDelimitedWarningCount}.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Dopisuje fragmenty o sekcjach strukturalnie pominiętych i sekcjach ≠ exact POZYCJA.
    /// </summary>
    public static void AppendSkippedAndNonPozycja(
        ICollection<string> parts,
        ImportViewerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(snapshot);

        // The skipped-sections part is added only for a non-empty list, and the non-POZYCJA part
        // only for a positive counter. The caller's collection is changed in place.
        if (snapshot.SkippedStructural.Count > 0)
        {
            var skippedBreakdown = FormatSkippedStructuralBreakdown(snapshot.SkippedStructural);
            parts.Add(string.IsNullOrEmpty(skippedBreakdown)
                ? $"POZYCJA pominięte strukturalnie: {snapshot.SkippedStructural.Count}."
                : $"POZYCJA pominięte strukturalnie: {snapshot.SkippedStructural.Count} ({skippedBreakdown}).");
        }

        if (snapshot.NonPozycjaSectionCount > 0)
            parts.Add($"Sekcje ≠ exact POZYCJA (bez interpretera): {snapshot.NonPozycjaSectionCount}.");
    }

    /// <summary>Komunikat WorkingSession po udanej sesji przy ostrzeżeniach importu.</summary>
    public static string FormatWorkingOkWithImportWarnings(
        string workingStatusMessage,
        ImportViewerSnapshot snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingStatusMessage);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The message is trimmed so exactly one space separates it from the banner.
        return workingStatusMessage.Trim() + " " + FormatReadyWithWarningsBanner(snapshot);
    }
}
