/*
 * Pairs a non-negative section index with the structural status found for that section; a negative
 * index throws in the constructor.
 */
namespace Cysator.Domain;

public sealed class SkippedSectionNote
{
    public SkippedSectionNote(int sectionIndex, CysatorPozycjaInterpretStatus structuralStatus)
    {
        if (sectionIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sectionIndex));
        }

        SectionIndex = sectionIndex;
        StructuralStatus = structuralStatus;
    }

    public int SectionIndex { get; }

    public CysatorPozycjaInterpretStatus StructuralStatus { get; }
}
