/*
 * Holds one dictionary row as an immutable value: the constructor stores every argument unchanged
 * in a get-only property, so an entry does not change after creation. Section name and the three
 * stored number fields must not be null, while type, name, source id, unit and the two raw
 * trailing strings may be null.
 */
namespace Cysator.Domain;

/// <summary>
/// One row of readonly resource dictionary data: section, type, name,
/// source id, unit, three stored numbers and two raw trailing slots.
/// </summary>
public sealed class CysatorReadonlyResourceDictionaryEntry
{
    /// <summary>
    /// Throws ArgumentNullException for a null section name or number field. The numbers keep their
    /// own parse status, so a missing or unparsed price is still passed as an object and not as
    /// null.
    /// </summary>
    public CysatorReadonlyResourceDictionaryEntry(
        int sectionIndex,
        string sectionName,
        string type,
        string name,
        string sourceId,
        string unit,
        CysatorStoredNumberField purchasePrice,
        CysatorStoredNumberField catalogPrice,
        CysatorStoredNumberField quantity,
        string kzRaw,
        string prRaw)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(purchasePrice);
        ArgumentNullException.ThrowIfNull(catalogPrice);
        ArgumentNullException.ThrowIfNull(quantity);

        SectionIndex = sectionIndex;
        SectionName = sectionName;
        Type = type;
        Name = name;
        SourceId = sourceId;
        Unit = unit;
        PurchasePrice = purchasePrice;
        CatalogPrice = catalogPrice;
        Quantity = quantity;
        KzRaw = kzRaw;
        PrRaw = prRaw;
    }

    public int SectionIndex { get; }

    public string SectionName { get; }

    public string Type { get; }

    public string Name { get; }

    public string SourceId { get; }

    public string Unit { get; }

    public CysatorStoredNumberField PurchasePrice { get; }

    public CysatorStoredNumberField CatalogPrice { get; }

    public CysatorStoredNumberField Quantity { get; }

    public string KzRaw { get; }

    public string PrRaw { get; }
}
