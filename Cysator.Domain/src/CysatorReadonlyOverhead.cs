/*
 * Holds one overhead or tax section: its name and abbreviation, a rate, raw basis flags, a VAT
 * marker, and a stored value.
 */
namespace Cysator.Domain;

public sealed class CysatorReadonlyOverhead
{
    public CysatorReadonlyOverhead(
        int sectionIndex,
        string sectionName,
        string? name,
        string? abbreviation,
        CysatorStoredNumberField rate,
        string? basisFlagsRaw,
        bool isVat,
        CysatorStoredNumberField? storedValue = null)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(rate);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        Name = name;
        Abbreviation = abbreviation;
        Rate = rate;
        BasisFlagsRaw = basisFlagsRaw;
        IsVat = isVat;
        // Callers may leave storedValue out, so StoredValue is never null and reads Missing when
        // no value was given.
        StoredValue = storedValue ?? CysatorStoredNumberField.Missing();
    }

    public int SectionIndex { get; }
    public string SectionName { get; }
    public string? Name { get; }
    public string? Abbreviation { get; }
    public CysatorStoredNumberField Rate { get; }
    public string? BasisFlagsRaw { get; }
    public bool IsVat { get; }
    public CysatorStoredNumberField StoredValue { get; }
}
