namespace Cysator.Domain;

/// <summary>
/// Wybór AI z przedmiaru: indeks wiersza źródłowego, nazwa, jednostka i ilość.
/// </summary>
public sealed record PrzedmiarAiPick(
    int SourceIndex,
    string Name,
    string Unit,
    decimal Quantity);

/// <summary>
/// Trafienie wyszukiwania w przedmiarze: koszt jednostkowy netto
/// plus rozkład na składniki RMS.
/// </summary>
public sealed record PrzedmiarAiHit(
    decimal UnitNet,
    IReadOnlyList<PrzedmiarRmsComponent> Components);
