/*
 * Holds one read-only estimate position, keeping most fields as raw strings next to parsed vectors
 * and number fields. Its measurements and resource inputs are copied at construction.
 */
namespace Cysator.Domain;

public sealed class CysatorReadonlyPosition
{
    public CysatorReadonlyPosition(
        int sectionIndex,
        string sectionName,
        string? sourceId,
        string? name,
        string? quantityRaw,
        string? unit,
        string? unitPriceRaw,
        CysatorStoredCatalogBasis catalogBasis,
        CysatorStoredNumberVector kj,
        CysatorStoredNumberVector wn,
        CysatorStoredNumberField wa,
        string? opRaw,
        IReadOnlyList<CysatorReadonlyMeasurement> measurements,
        IReadOnlyList<CysatorReadonlyResourceInput> resourceInputs,
        string? cjwRaw = null,
        CysatorStoredNumberField? krn = null,
        string? nuRaw = null,
        string? mpnRaw = null,
        string? uwRaw = null,
        string? opnRaw = null,
        string? prnRaw = null)
    {
        // The section name, catalog basis, kj, wn and wa are required. The optional raw strings
        // may be null and are stored unchanged.
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(catalogBasis);
        ArgumentNullException.ThrowIfNull(kj);
        ArgumentNullException.ThrowIfNull(wn);
        ArgumentNullException.ThrowIfNull(wa);
        ArgumentNullException.ThrowIfNull(measurements);
        ArgumentNullException.ThrowIfNull(resourceInputs);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        SourceId = sourceId;
        Name = name;
        QuantityRaw = quantityRaw;
        Unit = unit;
        UnitPriceRaw = unitPriceRaw;
        CatalogBasis = catalogBasis;
        Kj = kj;
        Wn = wn;
        Wa = wa;
        OpRaw = opRaw;
        // Both lists are copied to arrays, so the draft lists the interpreter passes in can be
        // changed later without affecting this object.
        Measurements = measurements.ToArray();
        ResourceInputs = resourceInputs.ToArray();
        CjwRaw = cjwRaw;
        // krn is optional. A null value is stored as Missing, so Krn is never null for readers.
        Krn = krn ?? CysatorStoredNumberField.Missing();
        NuRaw = nuRaw;
        MpnRaw = mpnRaw;
        UwRaw = uwRaw;
        OpnRaw = opnRaw;
        PrnRaw = prnRaw;
    }

    public int SectionIndex { get; }
    public string SectionName { get; }
    public string? SourceId { get; }
    public string? Name { get; }
    public string? QuantityRaw { get; }

    public string? Unit { get; }
    public string? UnitPriceRaw { get; }

    public CysatorStoredCatalogBasis CatalogBasis { get; }
    /// <summary>
    /// kj and wn come from the interpreter as 3-slot vectors, and wn is split on whitespace as
    /// well.
    /// </summary>
    public CysatorStoredNumberVector Kj { get; }
    public CysatorStoredNumberVector Wn { get; }

    public CysatorStoredNumberField Wa { get; }

    public string? OpRaw { get; }
    /// <summary>
    /// The measurements are in the order their sections appeared while this position was open.
    /// </summary>
    public IReadOnlyList<CysatorReadonlyMeasurement> Measurements { get; }
    /// <summary>
    /// Each input has already been resolved against the dictionary. Its dictionary index is null
    /// when no id, suffix or ordinal matched.
    /// </summary>
    public IReadOnlyList<CysatorReadonlyResourceInput> ResourceInputs { get; }

    public string? CjwRaw { get; }
    public CysatorStoredNumberField Krn { get; }
    public string? NuRaw { get; }
    public string? MpnRaw { get; }
    public string? UwRaw { get; }
    public string? OpnRaw { get; }
    public string? PrnRaw { get; }
}
