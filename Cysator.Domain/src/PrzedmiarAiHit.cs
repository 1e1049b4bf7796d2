namespace Cysator.Domain;

/// <summary>
/// Trafienie wyszukiwania w przedmiarze: koszt jednostkowy netto
/// plus rozkład na składniki RMS.
/// </summary>
public sealed record PrzedmiarAiHit(
    decimal UnitNet,
    IReadOnlyList<PrzedmiarRmsComponent> Components);
