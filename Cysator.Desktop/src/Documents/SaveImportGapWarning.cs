/*
 * Decides whether a manual save should first warn about import gaps. It counts semantic PENDING
 * key diagnostics and parse-not-implemented markers, taken from an import viewer snapshot or, when
 * there is none, from a working estimate. Assess returns the shared NotRequired instance when both
 * counts are zero. Otherwise it builds a per-key breakdown and a single-line message and wraps
 * them in a SaveImportGapAssessment. BuildMessage and the assessment constructor each check their
 * own inputs, so they reject negative counts and null strings wherever they are called from.
 */
using Cysator.Domain;
using Cysator.Desktop.ImportViewer;

namespace Cysator.Desktop.Documents;

/// <summary>
/// Bezpieczna prezentacja luk importu przy ręcznym zapisie (session snapshot lub working import path).
/// Nie odgaduje semantyki CYSATOR; tłumaczy obecny stan PENDING / parse marker.
/// </summary>
public static class SaveImportGapWarning
{
    public static SaveImportGapAssessment Assess(
        ImportViewerSnapshot? snapshot,
        WorkingEstimate? working = null)
    {
        IReadOnlyList<string> sourceCodes;
        IReadOnlyList<(string Code, string? KeyName)> semanticRows;

        // The snapshot takes precedence even when a working estimate is also passed; working is
        // read only when snapshot is null, and with both null no warning is needed.
        if (snapshot is not null)
        {
            // ToArray fixes the code lists once, so both counts and the breakdown read the same
            // rows instead of re-running the query.
            sourceCodes = snapshot.SourceDiagnostics.Select(static d => d.Code).ToArray();
            semanticRows = snapshot.SemanticDiagnostics
                .Select(static d => (d.Code, d.KeyName))
                .ToArray();
        }
        else if (working is not null)
        {
            sourceCodes = working.SourceDiagnostics.Select(static d => d.Code).ToArray();
            semanticRows = working.SemanticDiagnostics
                .Select(static d => (d.Code, d.KeyName))
                .ToArray();
        }
        else
        {
            return SaveImportGapAssessment.NotRequired;
        }

        // Codes match by exact, case-sensitive string equality, and every matching row counts, so
        // one key reported three times adds 3.
        var pendingCount = semanticRows.Count(static r =>
            r.Code == "CYSATOR_SEMANTIC_PENDING_KEY");
        var parseCount = sourceCodes.Count(static c =>
            c == "CYSATOR_PARSE_NOT_IMPLEMENTED");

        if (pendingCount == 0 && parseCount == 0)
        {
            return SaveImportGapAssessment.NotRequired;
        }

        // The breakdown can be empty when no pending row has a key name, and BuildMessage then
        // switches to its generic PENDING wording.
        var breakdown = FormatPendingBreakdown(semanticRows);
        var message = BuildMessage(pendingCount, breakdown, parseCount);
        return new SaveImportGapAssessment(
            true,
            pendingCount,
            parseCount,
            breakdown,
            message);
    }

    /// <summary>MVP export/save message contract.</summary>
    public static string BuildMessage(
        int pendingCount,
        string pendingBreakdown,
        int parseCount)
    {
        if (pendingCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pendingCount));
        }

        if (parseCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parseCount));
        }

        ArgumentNullException.ThrowIfNull(pendingBreakdown);

        // Every message opens with these two fixed sentences, whatever the counts.
        var lines = new List<string>
        {
            "Zapis dokumentu zachowa kopię roboczą jako JSON V1 wraz z sidecar source.cysator.",
            "To nie jest eksport do formatu CYSATOR ani potwierdzenie pełnego rozpoznania semantyki CYSATOR.",
        };
        if (pendingCount > 0)
        {
            // Example: pendingCount 3 with breakdown "A×2, B×1" produces "Wykryto 3 diagnostyk
            // PENDING (A×2, B×1) — bez awansu do Mapped."
            lines.Add(string.IsNullOrEmpty(pendingBreakdown)
                ? $"Wykryto {pendingCount} diagnostyk PENDING (klucze bez mapowania MVP — bez awansu do Mapped)."
                : $"Wykryto {pendingCount} diagnostyk PENDING ({pendingBreakdown}) — bez awansu do Mapped.");
        }

        if (parseCount > 0)
        {
            lines.Add(
                "Obecny marker CYSATOR_PARSE_NOT_IMPLEMENTED " +
                $"({parseCount}×): brak mapowania finansowego/kalkulacji (nie oznacza braku skanu POZYCJA).");
        }

        lines.Add("Kontynuować zapis mimo tych luk importu?");
        // Joining with spaces yields a single line that ends with the confirmation question.
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Keeps only PENDING rows with a non-empty key name, groups them by key using ordinal
    /// comparison, and sorts the groups ordinally as "key×count". Example: keys B, A, B give "A×1,
    /// B×2". Rows without a key still count in pendingCount but are left out here, so the listed
    /// counts can add up to less than pendingCount.
    /// </summary>
    private static string FormatPendingBreakdown(IReadOnlyList<(string Code, string? KeyName)> semanticRows)
    {
        var parts = semanticRows
            .Where(static r => r.Code == "CYSATOR_SEMANTIC_PENDING_KEY" && !string.IsNullOrEmpty(r.KeyName))
            .GroupBy(static r => r.KeyName!, StringComparer.Ordinal)
            .OrderBy(static g => g.Key, StringComparer.Ordinal)
            .Select(static g => $"{g.Key}×{g.Count()}")
            .ToArray();
        return parts.Length == 0 ? string.Empty : string.Join(", ", parts);
    }
}

/// <summary>
/// Immutable result of Assess: the flag, both counts, the breakdown and the text shown to the user.
/// </summary>
public sealed class SaveImportGapAssessment
{
    public SaveImportGapAssessment(
        bool isRequired,
        int pendingCount,
        int parseNotImplementedCount,
        string pendingKeyBreakdown,
        string message)
    {
        if (pendingCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pendingCount));
        }

        if (parseNotImplementedCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parseNotImplementedCount));
        }

        ArgumentNullException.ThrowIfNull(pendingKeyBreakdown);
        ArgumentNullException.ThrowIfNull(message);
        // A required assessment must carry visible text, while a non-required one may have an
        // empty message, as NotRequired does.
        if (isRequired && string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Required assessment must include a message.", nameof(message));
        }

        IsRequired = isRequired;
        PendingCount = pendingCount;
        ParseNotImplementedCount = parseNotImplementedCount;
        PendingKeyBreakdown = pendingKeyBreakdown;
        Message = message;
    }

    /// <summary>
    /// Shared instance returned whenever no warning is needed, so callers get the same object for
    /// every gap-free case.
    /// </summary>
    public static SaveImportGapAssessment NotRequired { get; } = new(false, 0, 0, string.Empty, string.Empty);

    public bool IsRequired { get; }

    /// <summary>Liczba wierszy SEMANTIC_PENDING_KEY (suma po kluczach).</summary>
    public int PendingCount { get; }

    /// <summary>Legacy counter name: parse marker count, not semantic PENDING.</summary>
    public int ParseNotImplementedCount { get; }

    public string PendingKeyBreakdown { get; }

    public string Message { get; }
}
