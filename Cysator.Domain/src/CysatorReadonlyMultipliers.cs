/*
 * Holds one multipliers section as three stored number fields, all required to be non-null.
 * SectionIndex is the section's position in the observed section order.
 */
namespace Cysator.Domain;

public sealed class CysatorReadonlyMultipliers
{
    public CysatorReadonlyMultipliers(
        int sectionIndex,
        string sectionName,
        CysatorStoredNumberField labor,
        CysatorStoredNumberField material,
        CysatorStoredNumberField equipment)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(labor);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(equipment);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        // The three values come from keys wr, wm and ws in the interpreter, and each may carry a
        // Missing, Empty or parse status.
        Labor = labor;
        Material = material;
        Equipment = equipment;
    }

    public int SectionIndex { get; }
    public string SectionName { get; }
    public CysatorStoredNumberField Labor { get; }
    public CysatorStoredNumberField Material { get; }
    public CysatorStoredNumberField Equipment { get; }
}
