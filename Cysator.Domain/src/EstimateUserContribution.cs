/*
 * Turns a read-only estimate into a user contribution request made of resource prices, labour
 * norms, overhead rates and a count of skipped norms. FromEstimate sends each resource dictionary
 * entry through TryPrice, each position through FindKtCode and TryNorm, and each overhead through
 * RateCode. Both Try helpers start from the parsed stored value and let a working-copy edit, keyed
 * by section index, replace it. They flag a change when the result differs at four decimals from
 * the source or a reference. Values that end up missing or not positive are dropped.
 */
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Builds a user contribution request from a read-only estimate. Only resource
/// dictionary lines with a usable price and KT-linked labour norms are included.
/// </summary>
public static class EstimateUserContribution
{
    /// <summary>
    /// The pattern is not anchored, so it matches a code such as KT-01.234 anywhere in the text.
    /// FindKtCode then checks only the first match against KtNormCatalog.
    /// </summary>
    private static readonly Regex KtCode = new("KT-[0-9]{2}\\.[0-9]{3}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Converts a read-only estimate into a user contribution request.
    ///
    /// <para><paramref name="zestPriceEdits"/> and <paramref name="labourNormEdits"/> carry
    /// working-copy edits. They are deliberately separate from stored bytes and are
    /// compared against the source band to set the corresponding change flags.</para>
    /// </summary>
    public static UserContributionRequest FromEstimate(
        CysatorReadonlyEstimate estimate,
        DateOnly observedOn,
        IReadOnlyDictionary<int, decimal>? zestPriceEdits,
        IReadOnlyDictionary<int, decimal>? labourNormEdits,
        IReadOnlyDictionary<string, decimal>? ktLabourReference = null)
    {
        ArgumentNullException.ThrowIfNull(estimate);

        var prices = new List<UserContributionPriceInput>();
        foreach (var entry in estimate.ResourceDictionary)
        {
            if (TryPrice(entry, zestPriceEdits, out var price))
            {
                prices.Add(price);
            }
        }

        var norms = new List<UserContributionNormInput>();
        // Counts the resource inputs of positions that have no KT code and a publisher basis.
        // These inputs are left out of the norms but are reported in the request.
        var skippedPublisherNorms = 0;
        var positions = Positions(estimate);
        foreach (var position in positions)
        {
            var ktCode = FindKtCode(position);
            if (ktCode is null)
            {
                // A position with no KT code adds to the count only when it has inputs and a
                // publisher basis. Any other position without a KT code is skipped with nothing
                // counted.
                if (position.ResourceInputs.Count > 0 &&
                    IsPublisherBasis(position.CatalogBasis))
                {
                    skippedPublisherNorms += position.ResourceInputs.Count;
                }

                continue;
            }

            foreach (var input in position.ResourceInputs)
            {
                // Only inputs whose resolved type maps to "R" yield a norm. Other resource types
                // on a KT position are ignored.
                if (!CysatorStoredPreviewRules.RmsType(input.ResolvedType).Equals("R", StringComparison.Ordinal))
                {
                    continue;
                }

                if (TryNorm(
                    position,
                    input,
                    ktCode,
                    labourNormEdits,
                    ktLabourReference,
                    out var norm))
                {
                    norms.Add(norm);
                }
            }
        }

        var rates = new List<UserContributionRateInput>();
        foreach (var overhead in estimate.Overheads)
        {
            if (overhead.IsVat)
            {
                continue;
            }

            // VAT lines are excluded before the abbreviation is looked at. Only overheads whose
            // abbreviation resolves through RateCode and whose rate has a value are added.
            var code = RateCode(overhead.Abbreviation);
            if (code is null)
            {
                continue;
            }

            if (overhead.Rate.Value is { } rate)
            {
                // FromEstimate takes no rate edits, so every rate is reported with edited false.
                rates.Add(new UserContributionRateInput(code, rate, edited: false));
            }
        }

        return new UserContributionRequest(
            observedOn,
            prices,
            norms,
            rates,
            skippedPublisherNorms);
    }

    /// <summary>
    /// Returns false when the entry has no mapped type, name or unit, when its name looks
    /// identifying, or when it ends up with no positive price.
    /// </summary>
    private static bool TryPrice(
        CysatorReadonlyResourceDictionaryEntry entry,
        IReadOnlyDictionary<int, decimal>? zestPriceEdits,
        out UserContributionPriceInput price)
    {
        price = null!;
        var rmsType = CysatorStoredPreviewRules.RmsType(entry.Type);
        if (rmsType.Length == 0 ||
            string.IsNullOrWhiteSpace(entry.Name) ||
            string.IsNullOrWhiteSpace(entry.Unit))
        {
            return false;
        }

        // A line whose name looks identifying is not contributed.
        if (UserContributionBuilder.LooksIdentifying(entry.Name))
        {
            return false;
        }

        // An unparsed purchase price counts as absent, so only an edit can supply a value for that
        // entry.
        var source = entry.PurchasePrice.Status == CysatorStoredParseStatus.Parsed
            ? entry.PurchasePrice.Value
            : null;
        var target = source;
        var changed = false;

        if (zestPriceEdits is not null &&
            zestPriceEdits.TryGetValue(entry.SectionIndex, out var edited))
        {
            // An edit equal to the stored price at four decimals changes nothing. For example,
            // stored 12.34500 and edit 12.345 leave target and changed as they were.
            if (!target.HasValue || !Same(edited, target.Value))
            {
                target = edited;
                changed = true;
            }
        }

        // Without an effective edit, a price that differs from the parsed catalog price is still
        // flagged as changed. A missing or unparsed catalog price sets no flag.
        if (!changed && target.HasValue &&
            entry.CatalogPrice.Status == CysatorStoredParseStatus.Parsed &&
            entry.CatalogPrice.Value is { } reference &&
            !Same(target.Value, reference))
        {
            changed = true;
        }

        // A zero, negative or missing final price is not contributed, even when an edit produced
        // it.
        if (target is not { } finalPrice || finalPrice <= 0m)
        {
            return false;
        }

        price = new UserContributionPriceInput(
            rmsType, entry.Name, entry.Unit, finalPrice, changed);
        return true;
    }

    private static bool TryNorm(
        CysatorReadonlyPosition position,
        CysatorReadonlyResourceInput input,
        string ktCode,
        IReadOnlyDictionary<int, decimal>? labourNormEdits,
        IReadOnlyDictionary<string, decimal>? ktLabourReference,
        out UserContributionNormInput norm)
    {
        norm = null!;
        var unit = position.Unit;
        if (string.IsNullOrWhiteSpace(unit))
        {
            return false;
        }

        // The first number of the split Nz vector is the stored norm, but only when it parsed.
        var vector = input.Nz.WithWhitespaceSplit(3);
        var source = vector.Numbers.Count > 0 &&
            vector.Numbers[0].Status == CysatorStoredParseStatus.Parsed
            ? vector.Numbers[0].Value
            : null;
        decimal? national = null;
        // Scans from the last band down to index 1. For example, bands [2.5, 3.0, 0] give national
        // 3.0 because 0 is skipped, while [2.5] alone leaves national null.
        for (var index = vector.Numbers.Count - 1; index >= 1; index--)
        {
            if (vector.Numbers[index].Status != CysatorStoredParseStatus.Parsed ||
                vector.Numbers[index].Value is not { } value)
            {
                continue;
            }

            // Only the last positive value after the first band becomes the
            // contribution reference.
            if (value <= 0m)
            {
                continue;
            }

            national = value;
            break;
        }

        var changed = false;
        var target = source;
        // Norm edits are keyed by the input's section index, not the position's.
        if (labourNormEdits is not null &&
            labourNormEdits.TryGetValue(input.SectionIndex, out var edited) &&
            (!target.HasValue || !Same(edited, target.Value)))
        {
            target = edited;
            changed = true;
        }

        // Change checks run in a fixed order: the edit, then the national band, then the KT
        // reference. Once one fires, the later checks are skipped.
        if (!changed && target is { } observed && national is { } known &&
            !Same(observed, known))
        {
            changed = true;
        }

        // When ktLabourReference is null or lacks this code, only the edit or the national band
        // can flag a change.
        if (!changed && target is { } contribution &&
            ktLabourReference is not null &&
            ktLabourReference.TryGetValue(ktCode, out var referenced) &&
            !Same(contribution, referenced))
        {
            changed = true;
        }

        if (target is not { } finalNorm || finalNorm <= 0m)
        {
            return false;
        }

        norm = new UserContributionNormInput(ktCode, unit, finalNorm, changed);
        return true;
    }

    /// <summary>
    /// A KT code, or a family that folds to "kt", means not a publisher basis, and any other
    /// non-empty family means it is one. With no family, the folded tab is searched for any of four
    /// fixed substrings.
    /// </summary>
    private static bool IsPublisherBasis(CysatorStoredCatalogBasis basis)
    {
        if (FindKtCode(basis) is not null)
        {
            return false;
        }

        if (KnrSearchText.Fold(basis.CatalogFamily) == "kt")
        {
            return false;
        }

        if (KnrSearchText.Fold(basis.CatalogFamily).Length > 0)
        {
            return true;
        }

        var tab = KnrSearchText.Fold(basis.Tab.Raw);
        return tab.Contains("knr", StringComparison.Ordinal) ||
               tab.Contains("knnr", StringComparison.Ordinal) ||
               tab.Contains("norma", StringComparison.Ordinal) ||
               tab.Contains("athenasoft", StringComparison.Ordinal);
    }

    private static string? FindKtCode(CysatorReadonlyPosition position)
        => FindKtCode(position.CatalogBasis);

    /// <summary>
    /// Tab text is tried before the short label. A tab match rejected by KtNormCatalog still lets
    /// the short label be tried.
    /// </summary>
    private static string? FindKtCode(CysatorStoredCatalogBasis basis)
    {
        return MatchKt(basis.Tab.Raw) ?? MatchKt(basis.ShortLabel);

        static string? MatchKt(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var match = KtCode.Match(text);
            return match.Success && KtNormCatalog.IsCode(match.Value)
                ? match.Value
                : null;
        }
    }

    /// <summary>
    /// Returns the canonical casing, so " kp " gives "Kp" and "z" gives "Z". Any other
    /// abbreviation, including blank, gives null.
    /// </summary>
    private static string? RateCode(string? abbreviation)
    {
        if (string.IsNullOrWhiteSpace(abbreviation))
        {
            return null;
        }

        var trimmed = abbreviation.Trim();
        if (trimmed.Equals("Kp", StringComparison.OrdinalIgnoreCase))
        {
            return "Kp";
        }

        return trimmed.Equals("Z", StringComparison.OrdinalIgnoreCase)
            ? "Z"
            : null;
    }

    /// <summary>
    /// Yields element positions in element order and then orphan positions, so norms follow
    /// estimate order.
    /// </summary>
    private static IEnumerable<CysatorReadonlyPosition> Positions(CysatorReadonlyEstimate estimate)
    {
        foreach (var element in estimate.Elements)
        {
            foreach (var position in element.Positions)
            {
                yield return position;
            }
        }

        foreach (var position in estimate.OrphanPositions)
        {
            yield return position;
        }
    }

    /// <summary>
    /// Compares after rounding to four decimals with midpoints away from zero. So 1.23455 and
    /// 1.2346 are Same, while 1.2345 and 1.2346 are not.
    /// </summary>
    private static bool Same(decimal left, decimal right)
        => decimal.Round(left, 4, MidpointRounding.AwayFromZero) ==
           decimal.Round(right, 4, MidpointRounding.AwayFromZero);
}
