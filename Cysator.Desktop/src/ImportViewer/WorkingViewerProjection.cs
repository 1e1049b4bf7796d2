/*
 * Builds read-only display rows for the lines of a WorkingEstimate. ProjectLines can map section
 * indexes to catalog and element labels taken from a structural observation. ToRow formats each
 * field with FormatWorkingField, which turns missing or empty raw values into placeholders.
 */
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Id and UnitPrice carry only display text. Name, Quantity and Unit also keep their presence and
/// raw value, the same pair that WorkingRawFieldEditState.ResetFromWorkingField takes to reload an
/// editor.
/// </summary>
public sealed class WorkingLineDisplayRow
{
    public WorkingLineDisplayRow(
        Guid lineId,
        int sourceSectionIndex,
        string id,
        string name,
        WorkingFieldPresence namePresence,
        string? nameCurrentRaw,
        string quantity,
        WorkingFieldPresence quantityPresence,
        string? quantityCurrentRaw,
        string unitPrice,
        string unit,
        WorkingFieldPresence unitPresence,
        string? unitCurrentRaw,
        string initialSemanticStatus,
        bool isPartial,
        string catalog = "",
        string element = "")
    {
        LineId = lineId;
        SourceSectionIndex = sourceSectionIndex;
        Id = id;
        Element = element;
        Catalog = catalog;
        Name = name;
        NamePresence = namePresence;
        NameCurrentRaw = nameCurrentRaw;
        Quantity = quantity;
        QuantityPresence = quantityPresence;
        QuantityCurrentRaw = quantityCurrentRaw;
        UnitPrice = unitPrice;
        Unit = unit;
        UnitPresence = unitPresence;
        UnitCurrentRaw = unitCurrentRaw;
        InitialSemanticStatus = initialSemanticStatus;
        IsPartial = isPartial;
    }

    public Guid LineId { get; }
    public int SourceSectionIndex { get; }
    public string Id { get; }
    public string Element { get; }
    public string Catalog { get; }
    public string Name { get; }
    public WorkingFieldPresence NamePresence { get; }
    public string? NameCurrentRaw { get; }
    public string Quantity { get; }
    public WorkingFieldPresence QuantityPresence { get; }
    public string? QuantityCurrentRaw { get; }
    public string UnitPrice { get; }
    public string Unit { get; }
    public WorkingFieldPresence UnitPresence { get; }
    public string? UnitCurrentRaw { get; }
    public string InitialSemanticStatus { get; }
    public bool IsPartial { get; }
}

public static class WorkingViewerProjection
{
    public static IReadOnlyList<WorkingLineDisplayRow> ProjectLines(
        WorkingEstimate working,
        CysatorStructuralObservation? observation = null)
    {
        ArgumentNullException.ThrowIfNull(working);
        // Without an observation, both maps stay null and every row gets empty catalog and element
        // labels.
        var catalogs = observation is null ? null : PositionCatalogLabel.Map(observation);
        var elements = observation is null ? null : ElementGroupLabel.Map(observation);
        // One row per line, in the order of working.Lines.
        return [.. working.Lines.Select(line => ToRow(line, catalogs, elements))];
    }

    public static string FormatWorkingField(WorkingRawField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Arms are tried in order, and the when clause covers both Empty and Present. Missing with
        // a null raw gives "(brak)", Empty or Present with "" gives "(puste)", and any other null
        // raw gives "(brak)". Everything else, including Missing with a non-null raw or Empty with
        // text, goes to FormatLiteralRaw.
        return field.Presence switch
        {
            WorkingFieldPresence.Missing when field.CurrentRaw is null => "(brak)",
            WorkingFieldPresence.Empty or WorkingFieldPresence.Present when field.CurrentRaw is "" => "(puste)",
            _ when field.CurrentRaw is null => "(brak)",
            _ => ImportViewerProjection.FormatLiteralRaw(field.CurrentRaw),
        };
    }

    static WorkingLineDisplayRow ToRow(
        WorkingLine line,
        IReadOnlyDictionary<int, string>? catalogs,
        IReadOnlyDictionary<int, string>? elements)
    {
        // A section index missing from a map gives an empty label rather than failing.
        var catalog = catalogs is not null && catalogs.TryGetValue(line.SourceSectionIndex, out var c)
            ? c
            : string.Empty;
        var element = elements is not null && elements.TryGetValue(line.SourceSectionIndex, out var e)
            ? e
            : string.Empty;
        // IsPartial is true only for the Partial status, and InitialSemanticStatus holds the enum
        // member's name as text.
        return new WorkingLineDisplayRow(
            line.LineId,
            line.SourceSectionIndex,
            FormatWorkingField(line.Id),
            FormatWorkingField(line.Name),
            line.Name.Presence,
            line.Name.CurrentRaw,
            FormatWorkingField(line.Quantity),
            line.Quantity.Presence,
            line.Quantity.CurrentRaw,
            FormatWorkingField(line.UnitPrice),
            FormatWorkingField(line.Unit),
            line.Unit.Presence,
            line.Unit.CurrentRaw,
            line.InitialSemanticStatus.ToString(),
            line.InitialSemanticStatus == CysatorPozycjaSemanticStatus.Partial,
            catalog,
            element);
    }
}
