/*
 * Holds one resource input row as an immutable value, built in a single constructor call, that
 * keeps the raw reference text next to whatever was resolved from a dictionary entry. Section
 * name, the Nz vector, the quantity and the Wa and Wb tab fields are required objects. The
 * resolved strings, index, price and OpRaw may be null, and the last three parameters default to
 * null so callers can leave them out.
 */
namespace Cysator.Domain;

/// <summary>
/// One readonly resource input row: the raw resource reference, the values
/// resolved from the matching dictionary entry (when any), and the stored
/// number and tab fields of the row.
/// </summary>
public sealed class CysatorReadonlyResourceInput
{
    public CysatorReadonlyResourceInput(
        int sectionIndex,
        string sectionName,
        string resourceRefRaw,
        int? resolvedDictionaryIndex,
        string resolvedType,
        string resolvedName,
        CysatorStoredNumberVector nz,
        CysatorStoredNumberField quantity,
        CysatorStoredTabField wa,
        CysatorStoredTabField wb,
        string npRaw,
        string resolvedUnit = null,
        CysatorStoredNumberField resolvedPrice = null,
        string opRaw = null)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(nz);
        ArgumentNullException.ThrowIfNull(quantity);
        ArgumentNullException.ThrowIfNull(wa);
        ArgumentNullException.ThrowIfNull(wb);

        SectionIndex = sectionIndex;
        SectionName = sectionName;
        ResourceRefRaw = resourceRefRaw;
        // Stored as given: nothing here ties the index to the resolved type, name, unit or price,
        // so keeping them consistent is up to the caller.
        ResolvedDictionaryIndex = resolvedDictionaryIndex;
        ResolvedType = resolvedType;
        ResolvedName = resolvedName;
        Nz = nz;
        Quantity = quantity;
        Wa = wa;
        Wb = wb;
        NpRaw = npRaw;
        ResolvedUnit = resolvedUnit;
        ResolvedPrice = resolvedPrice;
        OpRaw = opRaw;
    }

    public int SectionIndex { get; }

    public string SectionName { get; }

    public string ResourceRefRaw { get; }

    public int? ResolvedDictionaryIndex { get; }

    public string ResolvedType { get; }

    public string ResolvedName { get; }

    public CysatorStoredNumberVector Nz { get; }

    public CysatorStoredNumberField Quantity { get; }

    public CysatorStoredTabField Wa { get; }

    public CysatorStoredTabField Wb { get; }

    public string NpRaw { get; }

    public string ResolvedUnit { get; }

    public CysatorStoredNumberField ResolvedPrice { get; }

    public string OpRaw { get; }
}
