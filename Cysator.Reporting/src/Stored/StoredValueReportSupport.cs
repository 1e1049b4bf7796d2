namespace Cysator.Reporting.Stored;

/// <summary>One overhead row: CYSATOR name, index abbreviation, rate and basis.</summary>
public sealed class StoredValueReportOverhead
{
    /// <summary>Overhead with name, abbreviation, rate, basis and amount.</summary>
    public StoredValueReportOverhead(
        string name,
        string abbreviation,
        string rate,
        decimal? rateNumber,
        string basis,
        string amount,
        decimal? amountNumber)
    {
        // Every text field falls back to empty while the numbers stay nullable; a missing rate or
        // amount is therefore null, never zero.
        Name = name ?? string.Empty;
        Abbreviation = abbreviation ?? string.Empty;
        Rate = rate ?? string.Empty;
        RateNumber = rateNumber;
        Basis = basis ?? string.Empty;
        Amount = amount ?? string.Empty;
        AmountNumber = amountNumber;
    }

    /// <summary>CYSATOR overhead name.</summary>
    public string Name { get; }

    /// <summary>Polish index abbreviation; empty when unmapped.</summary>
    public string Abbreviation { get; }

    /// <summary>Formatted overhead rate.</summary>
    public string Rate { get; }

    /// <summary>Overhead rate percent; null when unavailable.</summary>
    public decimal? RateNumber { get; }

    /// <summary>Formatted narzut base.</summary>
    public string Basis { get; }

    /// <summary>Formatted overhead amount.</summary>
    public string Amount { get; }

    /// <summary>Overhead amount; null when unavailable.</summary>
    public decimal? AmountNumber { get; }
}

/// <summary>One dział subtotal row with an optional Z narzut carrier.</summary>
public sealed class StoredValueReportDzialTotal
{
    /// <summary>Subtotal cells by column.</summary>
    public StoredValueReportDzialTotal(
        string lp,
        string name,
        StoredValueReportCell labor,
        StoredValueReportCell material,
        StoredValueReportCell equipment,
        StoredValueReportCell narzuty,
        StoredValueReportCell value,
        StoredValueReportCell? z = null)
    {
        // Null cells become the shared Empty cell, so a subtotal without a Z carrier still exposes
        // a non-null Z.
        Lp = lp ?? string.Empty;
        Name = name ?? string.Empty;
        Labor = labor ?? StoredValueReportCell.Empty;
        Material = material ?? StoredValueReportCell.Empty;
        Equipment = equipment ?? StoredValueReportCell.Empty;
        Narzuty = narzuty ?? StoredValueReportCell.Empty;
        Value = value ?? StoredValueReportCell.Empty;
        Z = z ?? StoredValueReportCell.Empty;
    }

    /// <summary>Hierarchical dział catalogue index.</summary>
    public string Lp { get; }

    /// <summary>Dział name.</summary>
    public string Name { get; }

    /// <summary>Dział labor subtotal.</summary>
    public StoredValueReportCell Labor { get; }

    /// <summary>Dział material subtotal.</summary>
    public StoredValueReportCell Material { get; }

    /// <summary>Dział equipment subtotal.</summary>
    public StoredValueReportCell Equipment { get; }

    /// <summary>Dział narzut subtotal.</summary>
    public StoredValueReportCell Narzuty { get; }

    /// <summary>Dział value subtotal.</summary>
    public StoredValueReportCell Value { get; }

    /// <summary>Z narzut carrier; Empty when none is given.</summary>
    public StoredValueReportCell Z { get; }
}

/// <summary>Working multipliers as a Norm-4.0.1.2 echo line.</summary>
public sealed class StoredValueReportMultiplier
{
    /// <summary>Formatted working multipliers.</summary>
    public StoredValueReportMultiplier(
        string labor,
        string material,
        string equipment,
        decimal? laborNumber,
        decimal? materialNumber,
        decimal? equipmentNumber)
    {
        // The formatted text and the number are kept separately, so a multiplier can print text
        // while its number is null.
        Labor = labor ?? string.Empty;
        Material = material ?? string.Empty;
        Equipment = equipment ?? string.Empty;
        LaborNumber = laborNumber;
        MaterialNumber = materialNumber;
        EquipmentNumber = equipmentNumber;
    }

    /// <summary>Formatted labor multiplier.</summary>
    public string Labor { get; }

    /// <summary>Formatted material multiplier.</summary>
    public string Material { get; }

    /// <summary>Formatted equipment multiplier.</summary>
    public string Equipment { get; }

    /// <summary>Labor multiplier number.</summary>
    public decimal? LaborNumber { get; }

    /// <summary>Material multiplier number.</summary>
    public decimal? MaterialNumber { get; }

    /// <summary>Equipment multiplier number.</summary>
    public decimal? EquipmentNumber { get; }
}

/// <summary>Final total block: netto, stawka VAT and brutto.</summary>
public sealed class StoredValueReportSummary
{
    /// <summary>Formatted netto and VAT lines.</summary>
    public StoredValueReportSummary(
        decimal? netto,
        string nettoText,
        decimal? vatAmount,
        string vatRateText,
        decimal? brutto,
        string vatNote)
    {
        // Netto, VAT and brutto are stored exactly as given; nothing here derives brutto from
        // netto and the rate, so the caller must keep the three consistent.
        Netto = netto;
        NettoText = nettoText ?? string.Empty;
        VatAmount = vatAmount;
        VatRateText = vatRateText ?? string.Empty;
        Brutto = brutto;
        VatNote = vatNote ?? string.Empty;
    }

    /// <summary>Netto; null when the aggregate is unavailable.</summary>
    public decimal? Netto { get; }

    /// <summary>Formatted netto.</summary>
    public string NettoText { get; }

    /// <summary>VAT amount; null when unavailable.</summary>
    public decimal? VatAmount { get; }

    /// <summary>Formatted VAT rate.</summary>
    public string VatRateText { get; }

    /// <summary>Brutto; null when unavailable.</summary>
    public decimal? Brutto { get; }

    /// <summary>Note printed beside the brutto line; empty when none.</summary>
    public string VatNote { get; }
}

/// <summary>One resource in the estimate's dictionaries with both price figures.</summary>
public sealed class StoredValueReportResource
{
    /// <summary>Resource with type, name and both price texts and numbers.</summary>
    public StoredValueReportResource(
        string type,
        string sourceId,
        string name,
        string unit,
        string purchasePrice,
        decimal? purchasePriceNumber,
        string catalogPrice,
        decimal? catalogPriceNumber)
    {
        // Prices that are absent or unparsable come in as null numbers beside possibly empty text;
        // the text is never parsed again here.
        Type = type ?? string.Empty;
        SourceId = sourceId ?? string.Empty;
        Name = name ?? string.Empty;
        Unit = unit ?? string.Empty;
        PurchasePrice = purchasePrice ?? string.Empty;
        PurchasePriceNumber = purchasePriceNumber;
        CatalogPrice = catalogPrice ?? string.Empty;
        CatalogPriceNumber = catalogPriceNumber;
    }

    /// <summary>Resource type phrase such as "robocizna" or "sprzęt".</summary>
    public string Type { get; }

    /// <summary>Index code from the resource definition; empty when absent.</summary>
    public string SourceId { get; }

    /// <summary>Resource name.</summary>
    public string Name { get; }

    /// <summary>Unit text or empty.</summary>
    public string Unit { get; }

    /// <summary>Formatted purchase price or empty.</summary>
    public string PurchasePrice { get; }

    /// <summary>Purchase price number; null when absent or invalid.</summary>
    public decimal? PurchasePriceNumber { get; }

    /// <summary>Formatted catalogue price or empty.</summary>
    public string CatalogPrice { get; }

    /// <summary>Catalogue price number; null when absent or invalid.</summary>
    public decimal? CatalogPriceNumber { get; }
}
