namespace Cysator.Reporting.Stored;

/// <summary>
/// One money cell: the formatted text the page prints, an optional numeric
/// value beside it, whether the value is a pending session edit, and the
/// raw CYSATOR spelling it came from.
/// </summary>
public sealed class StoredValueReportCell
{
    /// <summary>Cell with no text, no number and no raw spelling.</summary>
    public static readonly StoredValueReportCell Empty = new(string.Empty, null, false, null);

    /// <summary>Creates one money cell.</summary>
    /// <param name="text">Printed text; empty renders nothing.</param>
    /// <param name="number">Numeric value when the cell has one; null otherwise.</param>
    /// <param name="isEdited">True when the value is a session edit not yet written.</param>
    /// <param name="sourceRaw">Raw CYSATOR spelling beside the value, or null.</param>
    public StoredValueReportCell(
        string text,
        decimal? number = null,
        bool isEdited = false,
        string? sourceRaw = null)
    {
        // A null text is stored as empty so renderers never have to check it; number and raw
        // spelling stay nullable because null there means "absent".
        Text = text ?? string.Empty;
        Number = number;
        IsEdited = isEdited;
        SourceRaw = sourceRaw;
    }

    /// <summary>Printed text; empty renders nothing.</summary>
    public string Text { get; }

    /// <summary>Numeric value when the cell has one; null otherwise.</summary>
    public decimal? Number { get; }

    /// <summary>True when the value is a session edit not yet written.</summary>
    public bool IsEdited { get; }

    /// <summary>Raw CYSATOR spelling beside the value, or null.</summary>
    public string? SourceRaw { get; }
}
