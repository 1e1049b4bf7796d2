namespace Cysator.Domain;

/// <summary>
/// Semantic reading of one POZYCJA section: the five mapped fields of a working line (null when
/// the key is absent), the mapping status, and the structural status the section had.
/// </summary>
public sealed class CysatorPozycjaSemanticRecord
{
    public CysatorPozycjaSemanticRecord(
        int sectionIndex,
        CysatorPozycjaSemanticStatus status,
        CysatorPozycjaInterpretStatus structuralStatus,
        CysatorSemanticMappedField? id,
        CysatorSemanticMappedField? name,
        CysatorSemanticMappedField? quantity,
        CysatorSemanticMappedField? unitPrice,
        CysatorSemanticMappedField? unit)
    {
        if (sectionIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sectionIndex));

        SectionIndex = sectionIndex;
        Status = status;
        StructuralStatus = structuralStatus;
        Id = id!;
        Name = name!;
        Quantity = quantity!;
        UnitPrice = unitPrice!;
        Unit = unit!;
    }

    public int SectionIndex { get; }

    public CysatorPozycjaSemanticStatus Status { get; }

    public CysatorPozycjaInterpretStatus StructuralStatus { get; }

    /// <summary>The mapped fields; null when the section has no such key.</summary>
    public CysatorSemanticMappedField Id { get; }

    public CysatorSemanticMappedField Name { get; }

    public CysatorSemanticMappedField Quantity { get; }

    public CysatorSemanticMappedField UnitPrice { get; }

    public CysatorSemanticMappedField Unit { get; }
}
