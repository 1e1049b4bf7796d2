namespace Cysator.Desktop;

/// <summary>
/// Wiersz edycji pozycji zestawienia: sekcja, nazwa, typ, jednostka i edytowalny
/// tekst ceny. <c>SourceText</c> przechowuje tekst źródłowy wiersza.
/// </summary>
public sealed class L2ZestEditRow
{
    /// <summary>
    /// Set only at construction; PriceText is the editable value and can differ from it after
    /// editing.
    /// </summary>
    public string SourceText { get; init; } = string.Empty;

    public L2ZestEditRow(int sectionIndex, string name, string type, string unit, string priceText)
    {
        SectionIndex = sectionIndex;
        Name = name;
        Type = type;
        Unit = unit;
        PriceText = priceText;
    }

    public int SectionIndex { get; }

    public string Name { get; }

    public string Type { get; }

    public string Unit { get; }

    /// <summary>
    /// Mutable so the grid can edit it; other columns are fixed identifying data.
    /// </summary>
    public string PriceText { get; set; }
}

/// <summary>
/// Wiersz edycji normy (nakładu) pod wybraną pozycją.
/// </summary>
public sealed class L2NormEditRow
{
    /// <summary>
    /// Set only at construction; NzText is the editable norm value and can differ from it after
    /// editing.
    /// </summary>
    public string SourceText { get; init; } = string.Empty;

    public L2NormEditRow(int sectionIndex, string positionName, string resourceName, string nzText)
    {
        SectionIndex = sectionIndex;
        PositionName = positionName;
        ResourceName = resourceName;
        NzText = nzText;
    }

    public int SectionIndex { get; }

    public string PositionName { get; }

    public string ResourceName { get; }

    public string NzText { get; set; }
}
