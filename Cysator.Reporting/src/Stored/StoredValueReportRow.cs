namespace Cysator.Reporting.Stored;

/// <summary>
/// One line of the four-column estimate body: an element header, a position,
/// a resource row, or a dział subtotal. Cells a resource or element carries
/// as an ordinary column; the Z1 overlay cells (calculated quantity and its
/// difference) are carried separately.
/// </summary>
/// <param name="Kind">Line kind.</param>
/// <param name="OutlineLevel">Tree level for the grouping column, 0 for the value root.</param>
/// <param name="Lp">Hierarchical catalogue index.</param>
/// <param name="FileId">File catalogue code or position number.</param>
/// <param name="Basis">Element/norm tail column; empty when the file has none.</param>
/// <param name="Description">Description cell.</param>
/// <param name="Unit">Unit cell.</param>
/// <param name="Quantity">Working quantity cell (session edit keeps its marking).</param>
/// <param name="UnitPrice">Unit price cell.</param>
/// <param name="Labor">KNR labor or subtotal labor cell.</param>
/// <param name="Material">KNR material or subtotal material cell.</param>
/// <param name="Equipment">KNR equipment or subtotal equipment cell.</param>
/// <param name="Value">Value cell.</param>
/// <param name="Calculated">Calculated quantity overlay cell; Empty when none.</param>
/// <param name="Difference">Working-vs-calculated difference overlay cell.</param>
/// <param name="Kp">KP narzut cell; Empty unless a subtotal carries one.</param>
/// <param name="Z">Z narzut cell; Empty unless a subtotal carries one.</param>
public sealed class StoredValueReportRow(
    StoredValueReportRowKind kind,
    int outlineLevel,
    string lp,
    string fileId,
    string basis,
    StoredValueReportCell description,
    StoredValueReportCell unit,
    StoredValueReportCell quantity,
    StoredValueReportCell unitPrice,
    StoredValueReportCell labor,
    StoredValueReportCell material,
    StoredValueReportCell equipment,
    StoredValueReportCell value,
    StoredValueReportCell? calculated = null,
    StoredValueReportCell? difference = null,
    StoredValueReportCell? kp = null,
    StoredValueReportCell? z = null)
{
    /// <summary>Line kind.</summary>
    public StoredValueReportRowKind Kind { get; } = kind;

    /// <summary>Tree level for the grouping column, 0 for the value root.</summary>
    public int OutlineLevel { get; } = outlineLevel;

    /// <summary>Hierarchical catalogue index.</summary>
    public string Lp { get; } = lp ?? string.Empty;

    /// <summary>File catalogue code or position number.</summary>
    public string FileId { get; } = fileId ?? string.Empty;

    /// <summary>Element/norm tail column; empty when the file has none.</summary>
    public string Basis { get; } = basis ?? string.Empty;

    /// <summary>Description cell.</summary>
    public StoredValueReportCell Description { get; } = description ?? StoredValueReportCell.Empty;

    /// <summary>Unit cell.</summary>
    public StoredValueReportCell Unit { get; } = unit ?? StoredValueReportCell.Empty;

    /// <summary>Working quantity cell.</summary>
    public StoredValueReportCell Quantity { get; } = quantity ?? StoredValueReportCell.Empty;

    /// <summary>Unit price cell.</summary>
    public StoredValueReportCell UnitPrice { get; } = unitPrice ?? StoredValueReportCell.Empty;

    /// <summary>KNR labor or subtotal labor cell.</summary>
    public StoredValueReportCell Labor { get; } = labor ?? StoredValueReportCell.Empty;

    /// <summary>KNR material or subtotal material cell.</summary>
    public StoredValueReportCell Material { get; } = material ?? StoredValueReportCell.Empty;

    /// <summary>KNR equipment or subtotal equipment cell.</summary>
    public StoredValueReportCell Equipment { get; } = equipment ?? StoredValueReportCell.Empty;

    /// <summary>Value cell.</summary>
    public StoredValueReportCell Value { get; } = value ?? StoredValueReportCell.Empty;

    /// <summary>Calculated quantity overlay cell; Empty when none.</summary>
    public StoredValueReportCell Calculated { get; } = calculated ?? StoredValueReportCell.Empty;

    /// <summary>Working-vs-calculated difference overlay cell.</summary>
    public StoredValueReportCell Difference { get; } = difference ?? StoredValueReportCell.Empty;

    /// <summary>KP narzut cell; Empty unless a subtotal carries one.</summary>
    public StoredValueReportCell Kp { get; } = kp ?? StoredValueReportCell.Empty;

    /// <summary>Z narzut cell; Empty unless a subtotal carries one.</summary>
    public StoredValueReportCell Z { get; } = z ?? StoredValueReportCell.Empty;
}
