namespace Cysator.Domain;

/// <summary>
/// Agregaty statystyczne cen opublikowanego cennika. Średnia obcięta odcina
/// 10% obserwacji z każdego końca, a przy zbyt małej próbie zostaje
/// średnią zwykłą liczoną na całej próbie.
/// </summary>
public static class PricePublishStats
{
    /// <summary>Udział obserwacji obcinanych każdorazowo z każdego końca próby.</summary>
    public const decimal TrimFraction = 0.10m;

    public readonly record struct Result(
        decimal Median,
        decimal TrimmedMean,
        decimal Min,
        decimal Max,
        int SourceCount);

    /// <returns>
    /// Agregaty próby; przy trim zbyt agresywnym (lub pustym przycięciu) średnia
    /// wraca do średniej zwykłej na całej próbie, mediana jest nadal obliczona.
    /// </returns>
    /// <exception cref="ArgumentException">Pusta próba <paramref name="prices"/>.</exception>
    public static Result Of(IReadOnlyList<decimal> prices)
    {
        ArgumentNullException.ThrowIfNull(prices);
        // An empty sample is rejected here because neither median nor mean is defined for it.
        if (prices.Count == 0)
        {
            throw new ArgumentException("Publish stats require at least one approved price.", nameof(prices));
        }

        // The copy is not sorted here; TrimmedMean sorts its own copy and Min and Max do not need
        // order.
        var copy = prices.ToArray();
        return new Result(
            Median: PriceAggregation.Median(copy),
            TrimmedMean: TrimmedMean(copy),
            Min: copy.Min(),
            Max: copy.Max(),
            SourceCount: copy.Length);
    }

    public static decimal TrimmedMean(
        IReadOnlyList<decimal> values,
        decimal trim = TrimFraction)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0)
        {
            throw new ArgumentException("Trimmed mean requires at least one value.", nameof(values));
        }

        if (trim is < 0m or >= 0.5m)
        {
            throw new ArgumentOutOfRangeException(nameof(trim));
        }

        var sorted = values.OrderBy(v => v).ToArray();
        // With 25 prices the cut is floor(2.5) = 2 from each end, keeping 21; below 10 prices the
        // cut is zero and the plain mean results.
        var cut = (int)decimal.Floor(sorted.Length * trim);
        var kept = sorted.Length - (cut * 2);
        // Since trim is below 0.5 at least one value always remains, so this fallback protects
        // against a zero divisor.
        if (kept <= 0)
        {
            kept = sorted.Length;
            cut = 0;
        }

        decimal sum = 0m;
        for (var i = cut; i < cut + kept; i++)
        {
            sum += sorted[i];
        }

        return decimal.Round(sum / kept, 6, MidpointRounding.AwayFromZero);
    }
}
