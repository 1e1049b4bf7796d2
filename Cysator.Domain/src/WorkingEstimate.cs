namespace Cysator.Domain;

public sealed class WorkingEstimate
{
    public string Title { get; set; }
    public IReadOnlyList<WorkingLine> Lines { get; }
    public IReadOnlyList<SkippedSectionNote> SkippedSections { get; }
    public IReadOnlyList<ImportDiagnostic> SourceDiagnostics { get; }
    public IReadOnlyList<ImportDiagnostic> SemanticDiagnostics { get; }

    /// <summary>
    /// Raw, full-precision resource attachment edit bands.
    ///
    /// Keys are the absolute zero-based section indices inside the Cysator subset,
    /// not independent ZESTAWIENIE ordinals. Values are RAW attachment band
    /// text, never decimal-formatted working prices.
    /// </summary>
    public WorkingResourceEdits ResourceEdits { get; } = new();

    private WorkingEstimate(
        string title,
        IReadOnlyList<WorkingLine> lines,
        IReadOnlyList<SkippedSectionNote> skippedSections,
        IReadOnlyList<ImportDiagnostic> sourceDiagnostics,
        IReadOnlyList<ImportDiagnostic> semanticDiagnostics)
    {
        // Lists are copied, so later changes to the caller's lists do not reach this estimate; the
        // line objects themselves are shared.
        Title = title ?? throw new ArgumentNullException(nameof(title));
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(skippedSections);
        ArgumentNullException.ThrowIfNull(sourceDiagnostics);
        ArgumentNullException.ThrowIfNull(semanticDiagnostics);
        Lines = lines.ToArray();
        SkippedSections = skippedSections.ToArray();
        SourceDiagnostics = sourceDiagnostics.ToArray();
        SemanticDiagnostics = semanticDiagnostics.ToArray();
    }

    /// <summary>
    /// Creates an empty Working model titled after the label of an imported
    /// <see cref="SourceEstimate"/>. No lines, skipped sections, or diagnostics
    /// are copied.
    /// </summary>
    public static WorkingEstimate FromSource(SourceEstimate source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new WorkingEstimate(
            source.Label,
            Array.Empty<WorkingLine>(),
            Array.Empty<SkippedSectionNote>(),
            Array.Empty<ImportDiagnostic>(),
            Array.Empty<ImportDiagnostic>());
    }

    /// <summary>
    /// Converts only successfully imported semantic records into the independent
    /// Working model. Mapped/Partial records become editable lines; Skipped
    /// structural records become immutable <see cref="SkippedSectionNote"/>s.
    /// Source diagnostics and semantic diagnostics are copied by reference order.
    /// </summary>
    public static WorkingEstimateCreateResult TryCreateFromSemantic(SourceEstimate source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var semantic = source.SemanticEstimate;
        // A failed semantic import yields a failure result instead of an estimate with partial
        // lines.
        if (semantic.ImportFailed)
        {
            return WorkingEstimateCreateResult.Failed(
                WorkingEstimateCreateResult.SemanticImportFailedCode,
                "Cannot create WorkingEstimate when SemanticEstimate.ImportFailed is true.");
        }

        var lines = new List<WorkingLine>();
        var skipped = new List<SkippedSectionNote>();
        foreach (var record in semantic.PozycjaRecords)
        {
            switch (record.Status)
            {
                case CysatorPozycjaSemanticStatus.Mapped:
                case CysatorPozycjaSemanticStatus.Partial:
                    lines.Add(WorkingLine.FromSemanticRecord(record));
                    break;
                case CysatorPozycjaSemanticStatus.SkippedStructural:
                    skipped.Add(new SkippedSectionNote(
                        record.SectionIndex,
                        record.StructuralStatus));
                    break;
                // Any status beyond the three handled ones throws rather than being silently
                // dropped.
                default:
                    throw new InvalidOperationException(
                        $"Unexpected semantic status '{record.Status}' at section index {record.SectionIndex}.");
            }
        }

        // The title comes from the source label; diagnostics lists are copied in their existing
        // order.
        return WorkingEstimateCreateResult.Success(new WorkingEstimate(
            source.Label,
            lines,
            skipped,
            source.Diagnostics,
            semantic.Diagnostics));
    }

    /// <summary>
    /// Rehydrates persisted Working state. Caller owns <see cref="WorkingRawField"/>
    /// values; lines and their raw fields are shared by reference until edited.
    /// Line ids must be unique.
    /// </summary>
    public static WorkingEstimate FromPersisted(
        string title,
        IReadOnlyList<WorkingLine> lines,
        IReadOnlyList<SkippedSectionNote> skippedSections,
        IReadOnlyList<ImportDiagnostic> sourceDiagnostics,
        IReadOnlyList<ImportDiagnostic> semanticDiagnostics)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(skippedSections);
        ArgumentNullException.ThrowIfNull(sourceDiagnostics);
        ArgumentNullException.ThrowIfNull(semanticDiagnostics);

        // Duplicate ids would make line lookup ambiguous, since TryFindLine returns the first
        // match.
        var seenIds = new HashSet<Guid>();
        foreach (var line in lines)
        {
            ArgumentNullException.ThrowIfNull(line);
            if (!seenIds.Add(line.LineId))
            {
                throw new ArgumentException(
                    $"Duplicate WorkingLine.LineId '{line.LineId}'.",
                    nameof(lines));
            }
        }

        return new WorkingEstimate(title, lines, skippedSections, sourceDiagnostics, semanticDiagnostics);
    }

    /// <summary>
    /// Updates raw bytes for one cell on one line through <see cref="WorkingRawField.CurrentRaw"/>.
    /// Returns a failure result when the line is unknown or when null text is
    /// supplied for an Empty/Value field.
    /// </summary>
    public WorkingLineRawFieldUpdateResult TryUpdateLineRawField(
        Guid lineId,
        WorkingEditableRawField field,
        string currentRaw)
    {
        if (!TryFindLine(lineId, out var line) || line is null)
        {
            return WorkingLineRawFieldUpdateResult.Failed(
                WorkingLineRawFieldUpdateResult.LineNotFoundCode,
                $"No Working line with LineId '{lineId}'.");
        }

        // An unsupported field value throws ArgumentOutOfRangeException here instead of returning
        // a failure result.
        return TryAssignCurrentRaw(GetEditableRawField(line, field), currentRaw);
    }

    /// <summary>
    /// Atomically replaces the raw bytes on several cells of one Working line.
    /// Either every supplied field updates, or every previously supplied field is
    /// restored to its prior CurrentRaw and the failure is returned to the caller.
    /// </summary>
    public WorkingLineRawFieldUpdateResult TryUpdateLineRawFields(
        Guid lineId,
        IReadOnlyList<(WorkingEditableRawField Field, string CurrentRaw)> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        // An empty update list succeeds without checking that the line exists.
        if (updates.Count == 0)
        {
            return WorkingLineRawFieldUpdateResult.Updated();
        }

        if (!TryFindLine(lineId, out var line) || line is null)
        {
            return WorkingLineRawFieldUpdateResult.Failed(
                WorkingLineRawFieldUpdateResult.LineNotFoundCode,
                $"No Working line with LineId '{lineId}'.");
        }

        // All old values are captured before any write, so a failure can restore every earlier
        // field; an unsupported field throws here before anything changes.
        var undo = new (WorkingRawField Field, string OldRaw)[updates.Count];
        for (var index = 0; index < updates.Count; index++)
        {
            var rawField = GetEditableRawField(line, updates[index].Field);
            undo[index] = (rawField, rawField.CurrentRaw);
        }

        for (var index = 0; index < updates.Count; index++)
        {
            var result = TryAssignCurrentRaw(undo[index].Field, updates[index].CurrentRaw);
            if (!result.Succeeded)
            {
                // Only fields before the failing one are restored; the failing one was never
                // changed because the setter throws before assigning.
                for (var restore = index - 1; restore >= 0; restore--)
                {
                    // If the same field appears twice, restoring in reverse order leaves its value
                    // from before the call.
                    undo[restore].Field.CurrentRaw = undo[restore].OldRaw;
                }

                return result;
            }
        }

        return WorkingLineRawFieldUpdateResult.Updated();
    }

    private bool TryFindLine(Guid lineId, out WorkingLine? line)
    {
        // Linear search; with unique ids the first match is the only one.
        foreach (var candidate in Lines)
        {
            if (candidate.LineId == lineId)
            {
                line = candidate;
                return true;
            }
        }

        line = null;
        return false;
    }

    private static WorkingRawField GetEditableRawField(WorkingLine line, WorkingEditableRawField field)
        => field switch
        {
            WorkingEditableRawField.Name => line.Name,
            WorkingEditableRawField.Unit => line.Unit,
            WorkingEditableRawField.Quantity => line.Quantity,
            WorkingEditableRawField.UnitPrice => line.UnitPrice,
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Unsupported editable Working field."),
        };

    private static WorkingLineRawFieldUpdateResult TryAssignCurrentRaw(WorkingRawField rawField, string currentRaw)
    {
        try
        {
            // Null for an Empty/Value field is rejected by WorkingRawField.CurrentRaw.
            rawField.CurrentRaw = currentRaw;
            return WorkingLineRawFieldUpdateResult.Updated();
        }
        catch (ArgumentNullException exception)
        {
            return WorkingLineRawFieldUpdateResult.Failed(
                WorkingLineRawFieldUpdateResult.InvalidValueCode,
                exception.Message);
        }
    }
}
