/*
 * Converts an imported SourceEstimate into the immutable snapshot the import viewer shows, and
 * does no calculation. Each semantic POZYCJA record becomes either a display row or, if structural
 * parsing skipped it, a skipped-structural row. Source and semantic diagnostics become rows tagged
 * with their origin and, when their line number lies in exactly one structural section, with that
 * section's index. Sections that have no semantic interpreter are listed as well. The tree,
 * overhead, totals and estimate grids come from projections of the readonly estimate, and field
 * cells go through FormatField.
 */
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Pure, headless projection from Domain <see cref="SourceEstimate"/> into
/// <see cref="ImportViewerSnapshot"/>. No Avalonia, no file IO here.
/// </summary>
public static class ImportViewerProjection
{
    /// <summary>
    /// Shown by FormatField when a field reference is null; FormatLiteralRaw quotes raw text that
    /// happens to equal this or EmptyFieldDisplay.
    /// </summary>
    public const string MissingFieldDisplay = "(brak)";
    public const string EmptyFieldDisplay = "(puste)";

    /// <summary>
    /// Visible display of RAW substrings: surrounding spaces are never trimmed.
    /// Absent field = <see cref="MissingFieldDisplay"/>; empty field
    /// = <see cref="EmptyFieldDisplay"/>; otherwise literal RAW text from parsed field only.
    /// </summary>
    public static string FormatLiteralRaw(string rawValue)
    {
        // A null raw value throws instead of becoming the missing sentinel, so callers must handle
        // absent fields first, as FormatField does.
        ArgumentNullException.ThrowIfNull(rawValue);
        // Raw text equal to a sentinel is quoted so it stays distinguishable from it.
        return rawValue switch
        {
            MissingFieldDisplay or EmptyFieldDisplay => $"\"{rawValue}\"",
            _ => rawValue,
        };
    }

    /// <summary>
    /// Rows keep the order of PozycjaRecords; a null source or a blank path throws, and filePath is
    /// stored on the snapshot as given.
    /// </summary>
    public static ImportViewerSnapshot Project(SourceEstimate source, string filePath)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var rows = new List<PozycjaDisplayRow>();
        var skippedStructural = new List<SkippedStructuralDisplayRow>();
        // Records with no group label for their section index get an empty string.
        var elementGroupByIndex = ElementGroupLabel.Map(source.StructuralObservation);

        foreach (var record in source.SemanticEstimate.PozycjaRecords)
        {
            // Skipped records carry only their section index and structural status name and are
            // excluded from the position rows.
            if (record.Status == CysatorPozycjaSemanticStatus.SkippedByStructuralFailure)
            {
                skippedStructural.Add(new SkippedStructuralDisplayRow(
                    record.SectionIndex,
                    record.StructuralStatus.ToString()));
                continue;
            }

            // The Partial flag is set only for the Partial status; the catalog label comes from
            // the section's first "pd" entry.
            rows.Add(new PozycjaDisplayRow(
                record.SectionIndex,
                FormatField(record.Id),
                FormatField(record.Name),
                FormatField(record.Quantity),
                FormatField(record.UnitPrice),
                FormatField(record.Unit),
                record.Status.ToString(),
                record.Status == CysatorPozycjaSemanticStatus.Partial,
                CatalogLabel(source, record.SectionIndex),
                elementGroupByIndex.TryGetValue(record.SectionIndex, out var groupLabel)
                    ? groupLabel
                    : string.Empty));
        }

        // Diagnostic line numbers are mapped to a section only when the line is unique.
        var lineToSection = BuildUniqueLineToSectionIndexMap(source.StructuralObservation);

        // Source and semantic diagnostics use the same line-to-section map; only the origin tag
        // tells them apart.
        var importDiagnostics = source.Diagnostics
            .Select(d => ToDiagnosticRow(d, DiagnosticOrigin.Source, lineToSection))
            .ToArray();

        var semanticDiagnostics = source.SemanticEstimate.Diagnostics
            .Select(d => ToDiagnosticRow(d, DiagnosticOrigin.Semantic, lineToSection))
            .ToArray();

        var inventory = source.StructuralSectionInventory;
        // Only notes recognised as NoSemanticInterpreter are listed; the matching count is taken
        // from the inventory separately.
        var nonPozycjaSections = inventory.Notes
            .Where(n => n.Recognition == CysatorStructuralSectionRecognition.NoSemanticInterpreter)
            .Select(n => new NonPozycjaSectionDisplayRow(n.SectionIndex, n.Name, n.EntryCount))
            .ToArray();

        var semantic = source.SemanticEstimate;
        var readonlyEstimate = source.ReadonlyEstimate;

        var treeRows = ReadonlyEstimateProjection.ProjectTree(readonlyEstimate);
        var overheadRows = StoredEstimateGridProjection.ProjectOverheads(readonlyEstimate);
        var totalsRows = StoredEstimateGridProjection.ProjectTotals(readonlyEstimate);
        var estimateRows = StoredEstimateGridProjection.Project(readonlyEstimate, null, null);

        return new ImportViewerSnapshot(
            filePath,
            source.Label,
            semantic.ImportFailed,
            rows,
            skippedStructural,
            importDiagnostics,
            semanticDiagnostics,
            semantic.TabDelimitedWarningCount,
            semantic.PendingKeyOccurrenceCount,
            semantic.OutOfScopeKeyOccurrenceCount,
            semantic.UnknownKeyOccurrenceCount,
            inventory.NoSemanticInterpreterSectionCount,
            nonPozycjaSections,
            treeRows,
            overheadRows,
            totalsRows,
            estimateRows);
    }

    /// <summary>
    /// Checks run in order: a null field gives "(brak)", an empty field gives "(puste)", and
    /// anything else is the raw text, where a raw "(puste)" becomes "\"(puste)\"".
    /// </summary>
    public static string FormatField(CysatorSemanticMappedField field)
    {
        if (field is null)
        {
            return MissingFieldDisplay;
        }

        if (field.IsEmpty)
        {
            return EmptyFieldDisplay;
        }

        return FormatLiteralRaw(field.RawValue);
    }

    private static DiagnosticDisplayRow ToDiagnosticRow(
        ImportDiagnostic diagnostic,
        DiagnosticOrigin origin,
        IReadOnlyDictionary<int, int> uniqueLineToSectionIndex)
    {
        int? sectionIndex = null;
        // A diagnostic with no line number, or whose line is shared or unknown, keeps a null
        // section index.
        if (diagnostic.LineNumber is int line
            && uniqueLineToSectionIndex.TryGetValue(line, out var mapped))
        {
            sectionIndex = mapped;
        }

        return new DiagnosticDisplayRow(
            origin,
            diagnostic.Code,
            diagnostic.Message,
            diagnostic.SectionName,
            diagnostic.KeyName,
            diagnostic.LineNumber,
            sectionIndex);
    }

    public static IReadOnlyDictionary<int, int> BuildUniqueLineToSectionIndexMap(CysatorStructuralObservation? observation)
    {
        if (observation is null)
        {
            return new Dictionary<int, int>();
        }

        var sectionsByLine = new Dictionary<int, List<int>>();

        for (var sectionIndex = 0; sectionIndex < observation.Sections.Count; sectionIndex++)
        {
            foreach (var entry in observation.Sections[sectionIndex].Entries)
            {
                if (entry.LineNumber is not int line)
                {
                    continue;
                }

                if (!sectionsByLine.TryGetValue(line, out var sections))
                {
                    sections = new List<int>(1);
                    sectionsByLine[line] = sections;
                }

                // Prevents a line that repeats inside one section from counting as two sections
                // and being dropped.
                if (!sections.Contains(sectionIndex))
                {
                    sections.Add(sectionIndex);
                }
            }
        }

        var map = new Dictionary<int, int>();
        foreach (var (line, sections) in sectionsByLine)
        {
            if (sections.Count == 1)
            {
                map[line] = sections[0];
            }
        }

        return map;
    }

    /// <summary>
    /// An index outside the sections list gives an empty label, and so does a null result from
    /// PositionCatalogLabel.Read, for example when no "pd" entry exists. The key is matched with
    /// ordinal, case-sensitive equality.
    /// </summary>
    private static string CatalogLabel(SourceEstimate source, int sectionIndex)
    {
        var sections = source.StructuralObservation.Sections;
        if (sectionIndex < 0 || sectionIndex >= sections.Count)
        {
            return string.Empty;
        }

        string? pdRaw = null;
        foreach (var entry in sections[sectionIndex].Entries)
        {
            if (entry.Key == "pd")
            {
                pdRaw = entry.RawValue;
                break;
            }
        }

        return PositionCatalogLabel.Read(pdRaw) ?? string.Empty;
    }
}
