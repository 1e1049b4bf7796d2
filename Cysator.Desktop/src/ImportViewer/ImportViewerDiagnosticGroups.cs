namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Desktop-only GROUPING of an already projected set of diagnostic rows
/// (Source ∪ Semantic DiagnosticDisplayRow, or one section-filtered subset).
/// Owns no file opening and no parser model: it only counts rows that are
/// already on screen, so every caller shares one summary wording.
/// </summary>
public static class ImportViewerDiagnosticGroups
{
    /// <summary>
    /// One ×-group per diagnostic Code, biggest group first (then Code order).
    /// Preserves row order INSIDE each group exactly as the caller passed them.
    /// Null diagnostics → rejected (never silently empty).
    /// </summary>
    public static IReadOnlyList<DiagnosticGroupDisplayRow> Group(
        IEnumerable<DiagnosticDisplayRow> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);

        // GroupBy/ToArray materializes each bucket once (same rows + order).
        return diagnostics
            .GroupBy(row => row.Code, StringComparer.Ordinal)
            .Select(g =>
            {
                // Each bucket becomes an array once, so Count and Items.Count cannot differ.
                var groupRows = g.ToArray();
                return new DiagnosticGroupDisplayRow(g.Key, groupRows.Length, groupRows);
            })
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Code, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// One-line summary: total item count, number of distinct codes, then the
    /// first five groups of the same breakdown Group uses.
    /// </summary>
    public static string FormatSummary(IEnumerable<DiagnosticDisplayRow> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        // Materialises a one-shot enumerable once so counting and grouping see the same rows.
        var rows = diagnostics as IReadOnlyList<DiagnosticDisplayRow>
                   ?? diagnostics.ToArray();
        var groups = Group(rows);
        if (rows.Count == 0)
            return "Diagnostyki: 0.";
        // Only the top five groups are named; the code count still covers all of them, e.g.
        // "Diagnostyki: 9 w 7 kodach." followed by five groups.
        var breakdown = string.Join("; ",
            groups.Take(5).Select(g => g.Code + " ×" + g.Count));
        return $"Diagnostyki: {rows.Count} w {groups.Count} kodach. {breakdown}";
    }
}

/// <summary>
/// ONE diagnostic Code with every item that carries it; the count belongs to
/// the group header only.
/// </summary>
public sealed class DiagnosticGroupDisplayRow
{
    public DiagnosticGroupDisplayRow(
        string code,
        int count,
        IReadOnlyList<DiagnosticDisplayRow> items)
    {
        // A blank code throws here, so grouping rows whose Code is blank fails rather than
        // producing an unnamed group.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentNullException.ThrowIfNull(items);
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        Code = code;
        Count = count;
        Items = items;
        Header = code + " · " + count;
    }

    /// <summary>Single Code for the whole group.</summary>
    public string Code { get; }

    /// <summary>Total items in this group (= Items.Count).</summary>
    public int Count { get; }

    /// <summary>Every diagnostic carrying this Code, in order.</summary>
    public IReadOnlyList<DiagnosticDisplayRow> Items { get; }

    /// <summary>Example "TJD-NUMBER-PROJECT-2 · 47" — Code + count, nothing else.</summary>
    public string Header { get; }
}
