namespace Cysator.Domain;

/// <summary>Wynik dopasowania wiersza z przetargu do pozycji listy kosztów: pozycja, wynik podobieństwa
/// i to, czy dopasowano po indeksie albo z wysokim podobieństwem.</summary>
public sealed class TenderMatchResult
{
    /// <summary>
    /// Score is kept for display only; confidence depends solely on the two flags.
    /// </summary>
    public TenderMatchResult(PriceListItem? item, double score, bool byIndex, bool highSimilarity)
    {
        Item = item;
        Score = score;
        ByIndex = byIndex;
        HighSimilarity = highSimilarity;
    }

    public PriceListItem? Item { get; }

    public double Score { get; }

    public bool ByIndex { get; }

    public bool HighSimilarity { get; }

    /// <summary>Dopasowanie po indeksie albo z wysokim podobieństwem.</summary>
    public bool IsConfident => ByIndex || HighSimilarity;
}
