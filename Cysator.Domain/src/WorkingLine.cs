namespace Cysator.Domain;

public sealed class WorkingLine
{
    /// <summary>
    /// Stable identity for persisting/matching. Unlike
    /// <see cref="CysatorPozycjaSemanticRecord.SectionIndex"/>, this id stays attached
    /// to the line after reordering or edits and is never reassigned.
    /// </summary>
    public Guid LineId { get; }
    public int SourceSectionIndex { get; }
    public CysatorPozycjaSemanticStatus InitialSemanticStatus { get; }
    public WorkingRawField Id { get; }
    public WorkingRawField Name { get; }
    public WorkingRawField Quantity { get; }
    public WorkingRawField UnitPrice { get; }
    public WorkingRawField Unit { get; }

    /// <summary>
    /// Creates a line from a Mapped or Partial semantic record. The section index
    /// must not be negative and every raw field must be supplied.
    /// </summary>
    public WorkingLine(
        Guid lineId,
        int sourceSectionIndex,
        CysatorPozycjaSemanticStatus initialSemanticStatus,
        WorkingRawField id,
        WorkingRawField name,
        WorkingRawField quantity,
        WorkingRawField unitPrice,
        WorkingRawField unit)
    {
        // Section indices are zero-based, so zero is valid.
        if (sourceSectionIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceSectionIndex));
        }

        // SkippedStructural records become notes on the estimate, never lines.
        if (initialSemanticStatus is not
            (CysatorPozycjaSemanticStatus.Mapped or CysatorPozycjaSemanticStatus.Partial))
        {
            throw new ArgumentOutOfRangeException(
                nameof(initialSemanticStatus),
                initialSemanticStatus,
                "Working lines are created only from Mapped or Partial semantic records.");
        }

        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(quantity);
        ArgumentNullException.ThrowIfNull(unitPrice);
        ArgumentNullException.ThrowIfNull(unit);

        LineId = lineId;
        SourceSectionIndex = sourceSectionIndex;
        InitialSemanticStatus = initialSemanticStatus;
        Id = id;
        Name = name;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Unit = unit;
    }

    /// <summary>
    /// Copies semantic mapping status, raw snapshots, and cell provenance. The
    /// line starts with CurrentRaw equal to SourceRaw for Empty/Value fields.
    /// <paramref name="lineId"/> is optional; without it a fresh id is generated.
    /// Pass an existing id when round-tripping persisted Working state.
    /// </summary>
    public static WorkingLine FromSemanticRecord(
        CysatorPozycjaSemanticRecord record,
        Guid? lineId = null)
    {
        ArgumentNullException.ThrowIfNull(record);

        return new WorkingLine(
            lineId ?? Guid.NewGuid(),
            record.SectionIndex,
            record.Status,
            WorkingRawField.FromMapped(record.Id),
            WorkingRawField.FromMapped(record.Name),
            WorkingRawField.FromMapped(record.Quantity),
            WorkingRawField.FromMapped(record.UnitPrice),
            WorkingRawField.FromMapped(record.Unit));
    }
}
