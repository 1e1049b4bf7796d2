/*
 * Immutable bundle of one imported estimate source: its raw bytes, encoding name, label,
 * diagnostics and optional analysis results. The constructor copies the lists into new arrays, so
 * later changes to the caller's lists do not show here. Analysis parts that are not supplied
 * become Empty values, and a missing section inventory is built from the structural observation.
 */
namespace Cysator.Domain;

public sealed class SourceEstimate
{
    public SourceEstimate(
        IReadOnlyList<byte> rawBytes,
        string encodingName,
        string label,
        IReadOnlyList<ImportDiagnostic> diagnostics,
        CysatorStructuralObservation? structuralObservation = null,
        IReadOnlyList<CysatorPozycjaSectionInterpretation>? pozycjaInterpretations = null,
        CysatorSemanticEstimate? semanticEstimate = null,
        CysatorStructuralSectionInventory? structuralSectionInventory = null,
        CysatorReadonlyEstimate? readonlyEstimate = null)
    {
        ArgumentNullException.ThrowIfNull(rawBytes);
        ArgumentNullException.ThrowIfNull(encodingName);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(diagnostics);
        // The bytes are copied into a new array and exposed through a read-only wrapper.
        RawBytes = Array.AsReadOnly(rawBytes.ToArray());
        EncodingName = encodingName;
        Label = label;
        Diagnostics = diagnostics.ToArray();
        StructuralObservation = structuralObservation ?? CysatorStructuralObservation.Empty;
        PozycjaInterpretations = (pozycjaInterpretations ?? Array.Empty<CysatorPozycjaSectionInterpretation>()).ToArray();
        SemanticEstimate = semanticEstimate ?? CysatorSemanticEstimate.Empty;
        // This must run after StructuralObservation is assigned, because Build reads it; when no
        // observation was passed, the inventory is built from the Empty observation.
        StructuralSectionInventory = structuralSectionInventory ?? CysatorStructuralSectionInventory.Build(StructuralObservation);
        ReadonlyEstimate = readonlyEstimate ?? CysatorReadonlyEstimate.Empty;
    }

    public IReadOnlyList<byte> RawBytes { get; }

    public string EncodingName { get; }

    public string Label { get; }

    public IReadOnlyList<ImportDiagnostic> Diagnostics { get; }

    public CysatorStructuralObservation StructuralObservation { get; }

    public IReadOnlyList<CysatorPozycjaSectionInterpretation> PozycjaInterpretations { get; }

    public CysatorSemanticEstimate SemanticEstimate { get; }

    public CysatorStructuralSectionInventory StructuralSectionInventory { get; }

    public CysatorReadonlyEstimate ReadonlyEstimate { get; }
}
