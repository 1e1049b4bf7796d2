/*
 * Picks the price-list item that best fits an extracted tender row. An exact TYPE plus INDEX
 * match, after KnrSearchText.Fold, wins outright with score 1 and both flags true. Otherwise each
 * item of the same folded type whose unit converts to the row's unit is scored by Levenshtein name
 * similarity, and the highest score is kept. If nothing qualifies, the result has a null item and
 * score 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cysator.Domain;

/// <summary>
/// Fuzzy dopasowanie wiersza przetargu do pozycji cennika. Deterministyczne i wyjaśnialne:
/// Levenshtein na nazwie.
/// </summary>
public static class TenderMatch
{
    /// <summary>
    /// A name match scoring at or above this value sets the result's last flag. For example, 0.9
    /// sets it and 0.84 does not.
    /// </summary>
    public const double HighSimilarity = 0.85;

    public static TenderMatchResult Against(TenderExtractedRow row, IReadOnlyList<PriceListItem> items)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(items);
        // Najpierw twardy klucz: TYP + INDEKS.
        if (row.Index.Length > 0)
        {
            // The first hit in list order wins. The item's own index must also be non-empty, so an
            // item with a blank index can never match by index.
            var byIndex = items.FirstOrDefault(i =>
                string.Equals(KnrSearchText.Fold(i.Type), KnrSearchText.Fold(row.Type), StringComparison.Ordinal) &&
                string.Equals(KnrSearchText.Fold(i.Index), KnrSearchText.Fold(row.Index), StringComparison.Ordinal) &&
                i.Index.Length > 0);
            if (byIndex != null)
            {
                return new TenderMatchResult(byIndex, 1d, true, true);
            }
        }

        // Dalej — miękkie dopasowanie NAZWY na tym samym typie; wygrywa najwyżej oceniony kandydat.
        TenderMatchResult best = null;
        foreach (var item in items)
        {
            if (!string.Equals(KnrSearchText.Fold(item.Type), KnrSearchText.Fold(row.Type), StringComparison.Ordinal))
            {
                continue;
            }
            // The score is computed before the unit filter below, so rejected items still cost one
            // Levenshtein run.
            var score = Similarity(item.Name, row.Name);
            // Pozycja, której jednostki nie da się przeliczyć na jednostkę wiersza, odpada.
            if (!TenderUnitConvert.TryFactor(row.Unit, item.Unit, out _))
            {
                continue;
            }
            // The comparison is strict, so when two items tie, the earlier one in the list stays
            // the winner.
            if (best is null || score > best.Score)
            {
                best = new TenderMatchResult(item, score, false, score >= HighSimilarity);
            }
        }
        return best ?? new TenderMatchResult(null, 0d, false, false);
    }

    /// <summary>Odległość Levenshteina znormalizowana do dopełnienia: 1 = identyczne, 0 = nic wspólnego.</summary>
    public static double Similarity(string left, string right)
    {
        var a = KnrSearchText.Fold(left);
        var b = KnrSearchText.Fold(right);
        if (a.Length == 0 && b.Length == 0)
        {
            return 1d;
        }
        if (a.Length == 0 || b.Length == 0)
        {
            return 0d;
        }
        var distance = (double)Levenshtein(a, b);
        // Dividing by the longer folded length keeps the result in 0..1. For example, "kot"
        // against "kit" has distance 1 over length 3, giving about 0.667.
        return 1d - distance / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Classic edit distance computed with two rolling rows of length m+1, so it needs O(n·m) time
    /// but only O(m) memory.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var n = a.Length;
        var m = b.Length;
        var previous = new int[m + 1];
        var current = new int[m + 1];
        for (var j = 0; j <= m; j++)
        {
            previous[j] = j;
        }
        for (var i = 1; i <= n; i++)
        {
            current[0] = i;
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the last swap, previous holds the final computed row, so previous[m] is the
        // distance. When n is 0, this returns m from the initial row.
        return previous[m];
    }
}
