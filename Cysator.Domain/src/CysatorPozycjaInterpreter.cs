/*
 * Checks each section named exactly POZYCJA and reports whether its entries form one record that
 * starts with an id key. A section passes only when its first entry has key id and no other entry
 * does. It then gets a single range over all its entries; otherwise it gets a status and no
 * ranges.
 */
namespace Cysator.Domain;

/// <summary>Interprets <c>$POZYCJA</c> envelopes as coarse <c>id</c>-delimited record ranges (structure only).</summary>
public sealed class CysatorPozycjaInterpreter
{
    public const string SectionName = "POZYCJA";
    public const string IdKey = "id";

    public IReadOnlyList<CysatorPozycjaSectionInterpretation> InterpretAll(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        var results = new List<CysatorPozycjaSectionInterpretation>();
        // The index passed on is the position among all sections, e.g. a POZYCJA section after two
        // others gets index 2.
        for (var i = 0; i < observation.Sections.Count; i++)
        {
            var section = observation.Sections[i];
            // Name and key comparisons are exact and case-sensitive.
            if (section.Name != SectionName)
                continue;

            results.Add(InterpretSection(section, i));
        }

        return results.ToArray();
    }

    public CysatorPozycjaSectionInterpretation InterpretSection(CysatorSectionObservation section, int sectionIndex)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (sectionIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sectionIndex));
        if (section.Name != SectionName)
            throw new ArgumentException(
                $"Section name must be exactly '{SectionName}'.",
                nameof(section));

        var entries = section.Entries;
        if (entries.Count == 0)
            return Empty(sectionIndex, CysatorPozycjaInterpretStatus.EmptySection);

        var idIndices = new List<int>();
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].Key == IdKey)
                idIndices.Add(i);
        }

        // Checks run in fixed order, so [a, id, id] reports MultipleId rather than OrphanPrefix.
        if (idIndices.Count == 0)
            return Empty(sectionIndex, CysatorPozycjaInterpretStatus.MissingId);

        if (idIndices.Count >= 2)
            return Empty(sectionIndex, CysatorPozycjaInterpretStatus.MultipleId);

        // Keys [nazwa, id, cena] give OrphanPrefix; [id, nazwa, cena] give Ok with range 0 to 3,
        // end exclusive.
        if (idIndices[0] != 0)
            return Empty(sectionIndex, CysatorPozycjaInterpretStatus.OrphanPrefix);

        return new CysatorPozycjaSectionInterpretation(
            sectionIndex,
            CysatorPozycjaInterpretStatus.Ok,
            new[] { new CysatorPozycjaRecordRange(0, entries.Count) });
    }

    private static CysatorPozycjaSectionInterpretation Empty(int sectionIndex, CysatorPozycjaInterpretStatus status) =>
        new(sectionIndex, status, Array.Empty<CysatorPozycjaRecordRange>());
}

/// <summary>Non-empty prefix of entries before the next <c>id</c> key (or end of section).</summary>
public sealed class CysatorPozycjaRecordRange
{
    public CysatorPozycjaRecordRange(int startIndex, int endIndexExclusive)
    {
        // The constructor rejects a negative start or an end before the start; the end index is
        // exclusive.
        if (startIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        if (endIndexExclusive < startIndex)
            throw new ArgumentOutOfRangeException(nameof(endIndexExclusive));

        StartIndex = startIndex;
        EndIndexExclusive = endIndexExclusive;
    }

    public int StartIndex { get; }

    public int EndIndexExclusive { get; }
}

public sealed class CysatorPozycjaSectionInterpretation
{
    public CysatorPozycjaSectionInterpretation(
        int sectionIndex,
        CysatorPozycjaInterpretStatus status,
        IReadOnlyList<CysatorPozycjaRecordRange> recordRanges)
    {
        if (sectionIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sectionIndex));

        ArgumentNullException.ThrowIfNull(recordRanges);

        SectionIndex = sectionIndex;
        Status = status;
        // The ranges are copied into a new array, so later changes to the caller's list do not
        // show here.
        RecordRanges = recordRanges.ToArray();
    }

    public int SectionIndex { get; }

    public CysatorPozycjaInterpretStatus Status { get; }

    public IReadOnlyList<CysatorPozycjaRecordRange> RecordRanges { get; }
}
