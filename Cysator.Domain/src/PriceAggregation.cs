/*
 * Reduces a set of price observations to one net price. Aggregate takes a first median over all
 * converted prices. It rejects sources more than 30% away from that median or, with four or more
 * sources, outside the Tukey fences, and reports the median, minimum and maximum of what remains.
 * BuildItem stores that result in a PriceListItem together with every source, rejected ones
 * included.
 */
namespace Cysator.Domain;

/// <summary>
/// Jednolita agregacja zródeł cen. Jedyne miejsce liczace mediane i odstajacych.
/// </summary>
public static class PriceAggregation
{
    public static readonly decimal RelativeOutlierThreshold = 0.3m;

    public static PriceListItem BuildItem(string id, string type, string index, string name, string unit, IReadOnlyList<PriceObservation> sources)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var agg = Aggregate(sources);
        return new PriceListItem(id, type, index, name, unit, agg.Median, sources, agg.AcceptedCount, agg.Min, agg.Max);
    }

    public static Result Aggregate(IReadOnlyList<PriceObservation> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0)
        {
            return new Result(null, null, null, 0, Array.Empty<PriceObservation>(), Array.Empty<PriceObservation>());
        }

        var withPrice = sources.Select(s => (Source: s, Value: s.ConvertedPrice)).ToArray();
        var median = Median(withPrice.Select(x => x.Value).ToArray());

        var accepted = new List<PriceObservation>();
        var rejected = new List<PriceObservation>();
        var fences = TukeyFences(withPrice.Select(x => x.Value).ToArray());
        foreach (var w in withPrice)
        {
            // With a zero median every relative deviation counts as 0, so only the fences can
            // reject a source.
            var relative = median == 0m ? 0m : Math.Abs(w.Value - median) / median;
            var outOfFence = fences is { } f && (w.Value < f.Lower || w.Value > f.Upper);
            // Example: 10, 11, 12 and 20 give a first median of 11.5. The value 20 deviates by
            // about 74% and also lies above the upper fence of 18.875, so the result is median 11,
            // min 10 and max 12.
            if (relative > RelativeOutlierThreshold || outOfFence)
            {
                rejected.Add(w.Source);
            }
            else
            {
                accepted.Add(w.Source);
            }
        }

        // Two sources at 1 and 10 have a median of 5.5, and both deviate from it by more than 30%;
        // that is the case this fallback handles.
        if (accepted.Count == 0)
        {
            // gdy wszystkie zrodla odrzucone, lepiej uzyc wszystkich niz zerowac
            accepted.AddRange(sources);
            rejected.Clear();
        }

        var acceptedValues = accepted.Select(s => s.ConvertedPrice).ToArray();
        return new Result(Median(acceptedValues), acceptedValues.Min(), acceptedValues.Max(), accepted.Count, accepted, rejected);
    }

    /// <summary>
    /// Mediana; parzysta liczba -> srednia dwoch center.
    /// </summary>
    public static decimal Median(IReadOnlyList<decimal> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0)
        {
            throw new ArgumentException("Median requires at least one value.", nameof(values));
        }

        var ordered = values.OrderBy(v => v).ToArray();
        var middle = ordered.Length / 2;
        // An even count averages the two middle values, rounded to 6 places: 3 and 4 give 3.5.
        return ordered.Length % 2 == 1
            ? ordered[middle]
            : decimal.Round((ordered[middle - 1] + ordered[middle]) / 2m, 6, MidpointRounding.AwayFromZero);
    }

    private static (decimal Lower, decimal Upper)? TukeyFences(IReadOnlyList<decimal> values)
    {
        // Below four values no fences are built, and only the relative threshold can reject.
        if (values.Count < 4)
        {
            return null;
        }

        var ordered = values.OrderBy(v => v).ToArray();
        var q1 = Percentile(ordered, 0.25m);
        var q3 = Percentile(ordered, 0.75m);
        var iqr = q3 - q1;
        return (q1 - 1.5m * iqr, q3 + 1.5m * iqr);
    }

    private static decimal Percentile(IReadOnlyList<decimal> ordered, decimal p)
    {
        // This is linear interpolation between the closest ranks of the already sorted list. For
        // four values, p = 0.25 gives rank 0.75, three quarters of the way from the first value to
        // the second.
        var rank = (ordered.Count - 1) * p;
        var lowerIndex = (int)decimal.Floor(rank);
        var upperIndex = (int)decimal.Ceiling(rank);
        if (lowerIndex == upperIndex)
        {
            return ordered[lowerIndex];
        }

        var fraction = rank - lowerIndex;
        return ordered[lowerIndex] + (ordered[upperIndex] - ordered[lowerIndex]) * fraction;
    }

    public readonly record struct Result(
        decimal? Median,
        decimal? Min,
        decimal? Max,
        int AcceptedCount,
        IReadOnlyList<PriceObservation> Accepted,
        IReadOnlyList<PriceObservation> Rejected);
}
