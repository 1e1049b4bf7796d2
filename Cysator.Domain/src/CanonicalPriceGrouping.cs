namespace Cysator.Domain;

/// <summary>
/// Groups inconsistently worded material names (the long tail the KNR/KSNR indexes do not
/// carry) into canonical groups whose every member/observation shares one unit. This is what lets
/// diverse, rarely published catalogue entries still receive an aggregated, transparent price.
///
/// Everything is pure and deterministic: item -> canonical key, observation -> outlier verdict and
/// group status. A fresh recompute gives an item exactly one parent (the key whose group the item
/// survived); there is no "close" assignment and no AI mapping, so the same catalogue plus the
/// same observations always produce the same groups.
/// </summary>
public static class CanonicalPriceGrouping
{
    /// <summary>Minimum independent documents per publishable group.</summary>
    public const int MinimumIndependentDocuments = 2;

    /// <summary>Modified z-score above which a value is treated as an outlier.</summary>
    public static readonly decimal MadZThreshold = 3.5m;

    /// <summary>Below 3 documents per group a wide spread is refused (see <see cref="GroupStatus.WideSpread"/>).</summary>
    public static readonly decimal MaxSpreadRatioFewDocuments = 3m;

    /// <summary>Mapping method: the item forms its own group.</summary>
    public const string MethodSingle = "pojedyncza";

    /// <summary>Mapping method: the item is grouped by its normalised index.</summary>
    public const string MethodIndex = "indeks";

    /// <summary>Mapping method: the item is grouped by the index its normalised name unambiguously maps to.</summary>
    public const string MethodIndexByName = "indeks_przez_nazwe";

    /// <summary>Mapping method: the item is grouped by its normalised name.</summary>
    public const string MethodName = "nazwa";

    /// <summary>
    /// Maps every item to exactly one canonical group. Keys are taken in priority order:
    /// the item's normalised index; for an item without index, the index its normalised name
    /// unambiguously maps to in the catalogue; otherwise the normalised name; an item without a
    /// name stays its own group.
    /// </summary>
    public static IReadOnlyList<ItemMapping> Map(
        IReadOnlyList<ItemInput> items,
        IReadOnlyDictionary<string, string>? aliases = null,
        IReadOnlyDictionary<string, int>? weights = null)
    {
        ArgumentNullException.ThrowIfNull(items);

        var keyed = items.Select(item => (
            item,
            byName: MaterialNameKey.ByName(item.Type, item.Name, item.Unit, aliases),
            byIndex: MaterialNameKey.ByIndex(item.Type, item.Index, item.Unit),
            missingName: MaterialNameKey.Name(item.Name, aliases).Length == 0)).ToArray();

        // a normalised name may map to several indexes; take it only when unique.
        var indexByName = keyed
            .Where(k => k.byIndex is not null && !k.missingName)
            .GroupBy(k => k.byName!, StringComparer.Ordinal)
            .Select(g => (g.Key, Indexes: g.Select(k => k.byIndex!).Distinct(StringComparer.Ordinal).ToArray()))
            .Where(g => g.Indexes.Length == 1)
            .ToDictionary(g => g.Key, g => g.Indexes[0], StringComparer.Ordinal);

        // Priority order: the item's own index always wins, then an index reached through the
        // name, then the name itself. The "id:" key gives a nameless item a group no other item
        // can share.
        var withKey = keyed.Select(k => k.byIndex switch
        {
            { } indexKey => (k.item, CanonicalKey: indexKey, Method: MethodIndex),
            null => !k.missingName
                ? indexByName.TryGetValue(k.byName!, out var index)
                    ? (k.item, CanonicalKey: index, Method: MethodIndexByName)
                    : (k.item, CanonicalKey: k.byName!, Method: MethodName)
                : (k.item, CanonicalKey: $"id:{k.item.Id}", Method: MethodSingle),
        }).ToArray();

        var mappings = new List<ItemMapping>();
        foreach (var group in withKey.GroupBy(a => a.CanonicalKey, StringComparer.Ordinal))
        {
            // the most used descriptor wins the representative role;
            // a deterministic Id tie-breaker keeps the public group name stable across reruns.
            var representative = group
                .OrderByDescending(a => weights is not null && weights.TryGetValue(a.item.Id, out var w) ? w : 0)
                .ThenBy(a => a.item.Id, StringComparer.Ordinal)
                .First().item;
            // The representative's unit becomes the target unit for the whole group, so changing
            // which item is chosen can change every member's factor.
            var targetUnit = MaterialNameKey.Unit(representative.Unit);

            foreach (var (item, key, method) in group)
            {
                var unit = MaterialNameKey.Unit(item.Unit);
                // Items whose unit cannot convert to the representative unit are split off. The
                // unit is appended to the key, so they form their own group rather than mixing
                // incompatible prices.
                if (TenderUnitConvert.TryFactor(unit, targetUnit, out var factor))
                    mappings.Add(new ItemMapping(item.Id, key, representative.Id,
                        representative.Unit, factor, method));
                else
                    // keep original unit as its own singleton group rather than inventing a factor
                    mappings.Add(new ItemMapping(item.Id, $"{key}|{MaterialNameKey.Unit(item.Unit)}",
                        item.Id, item.Unit, 1m, MethodSingle));
            }
        }
        // Sorting by item id makes the output order independent of the input order, keeping reruns
        // identical.
        return mappings.OrderBy(m => m.ItemId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Computes outlier verdicts and the aggregation status of every canonical group from already
    /// unit-normalised observations. Groups below the floor are kept but not published.
    /// </summary>
    public static Result Recompute(
        IReadOnlyList<ItemInput> items,
        IReadOnlyList<ObservationInput> observations,
        IReadOnlyDictionary<string, string>? aliases = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(observations);
        // The observation counts per item are passed as weights, so the most observed item becomes
        // the group representative and its unit the group unit.
        var itemsObserved = observations.GroupBy(o => o.ItemId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var mappings = Map(items, aliases, itemsObserved);
        var byItem = mappings.ToDictionary(m => m.ItemId, StringComparer.Ordinal);

        var groups = new List<GroupResult>();
        // Observations whose item is not among the mapped items are dropped silently rather than
        // forming groups of their own.
        foreach (var group in observations.Where(o => byItem.ContainsKey(o.ItemId))
                     .GroupBy(o => byItem[o.ItemId].CanonicalKey, StringComparer.Ordinal)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var rows = group.Select(o => (o, value: PricePerRepresentativeUnit(o, byItem[o.ItemId]))).ToArray();
            var outlier = MadOutliers(rows.Select(r => r.value).ToArray());
            var accepted = rows.Where((_, i) => !outlier[i]).ToArray();
            var rejected = rows.Where((_, i) => outlier[i]).Select(r => r.o.Id).ToArray();
            // Every item in a group shares the same representative, so taking the first
            // observation's mapping is enough.
            var representative = byItem[group.First().ItemId];
            // The item count covers all observations, including rejected outliers, while prices
            // use only accepted rows.
            var distinctItems = group.Select(o => o.ItemId).Distinct(StringComparer.Ordinal).Count();
            // Documents are counted from accepted observations only, so a group whose second
            // document was rejected as an outlier falls back below the floor.
            var documents = IndependentDocuments(accepted.Select(r => r.o));
            var acceptedIds = accepted.Select(r => r.o.Id).ToArray();

            // Groups below the floor are still reported, with their accepted and rejected ids, but
            // carry no statistics.
            if (documents < MinimumIndependentDocuments)
            {
                groups.Add(new GroupResult(group.Key, representative.RepresentativeItemId, distinctItems,
                    GroupStatus.TooFewDocuments, acceptedIds, rejected, documents, Stats: null));
                continue;
            }
            var values = accepted.Select(r => r.value).ToArray();
            var min = values.Min();
            var max = values.Max();
            // The spread check applies only to groups with exactly two independent documents,
            // since fewer than two already left above. Example: 10 and 35 give a ratio of 3.5,
            // above 3, so no price is published. The min > 0 guard keeps the ratio from dividing
            // by zero.
            if (documents < 3 && min > 0m && max / min > MaxSpreadRatioFewDocuments)
            {
                groups.Add(new GroupResult(group.Key, representative.RepresentativeItemId, distinctItems,
                    GroupStatus.WideSpread, acceptedIds, rejected, documents, Stats: null));
                continue;
            }

            // SourceCount is overridden with the independent-document count, so several rows taken
            // from one notice count as a single source.
            var stats = PricePublishStats.Of(values) with { SourceCount = documents };
            groups.Add(new GroupResult(group.Key, representative.RepresentativeItemId, distinctItems,
                GroupStatus.Aggregated, acceptedIds, rejected, documents, stats));
        }
        return new Result(mappings, groups);
    }

    /// <summary>Returns one observation price normalised to the group's representative unit.</summary>
    public static decimal PricePerRepresentativeUnit(ObservationInput observation, ItemMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(mapping);
        // The observation factor first brings the price to the item's own unit, and the mapping
        // factor then brings it to the representative unit. Example: 50 / 10 / 0.5 = 10. Rounding
        // to 6 places makes values from different paths compare equal in the outlier and spread
        // checks.
        return decimal.Round(observation.Price / observation.UnitFactor / mapping.UnitFactor, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Counts independent documents: one per source notice/OCID/archive sha, falling back to the
    /// observation id when no document identity is known (treated as its own document).
    /// </summary>
    public static int IndependentDocuments(IEnumerable<ObservationInput> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        return observations.Select(DocumentKey).Distinct(StringComparer.Ordinal).Count();
    }

    /// <summary>Returns the document identity key of one observation.</summary>
    public static string DocumentKey(ObservationInput observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Identity is taken in priority order notice, then OCID, then archive hash. Two rows with
        // the same notice id are one document even if their OCIDs differ. Folding and trimming
        // stop case or spacing differences from inflating the count.
        if (!string.IsNullOrWhiteSpace(observation.NoticeId))
            return "notice:" + KnrSearchText.Fold(observation.NoticeId).Trim();
        if (!string.IsNullOrWhiteSpace(observation.Ocid))
            return "ocid:" + KnrSearchText.Fold(observation.Ocid).Trim();
        if (!string.IsNullOrWhiteSpace(observation.SourceSha256))
            return "sha:" + observation.SourceSha256.Trim().ToLowerInvariant();
        // Without any document identity, each observation counts as its own document.
        return "obs:" + observation.Id;
    }

    /// <summary>
    /// Robust outlier verdict: MAD on the value itself, falling back to the
    /// |x - median| / median rule when more than half the group shares one value (an exact index
    /// means MAD=0 while a single wrong-level row still exists).
    /// </summary>
    public static bool[] MadOutliers(IReadOnlyList<decimal> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var verdicts = new bool[values.Count];
        // With fewer than three values the median says nothing about which value is wrong, so none
        // is ever marked as an outlier.
        if (values.Count < 3)
            return verdicts;
        var median = PriceAggregation.Median(values);
        var deviations = values.Select(v => Math.Abs(v - median)).ToArray();
        var mad = PriceAggregation.Median(deviations);
        for (var i = 0; i < values.Count; i++)
        {
            if (mad == 0m)
                verdicts[i] = median != 0 && deviations[i] / median > PriceAggregation.RelativeOutlierThreshold;
            else
                verdicts[i] = 0.6745m * deviations[i] / mad > MadZThreshold;
        }
        return verdicts;
    }

    /// <summary>Describes one catalogue item used by canonical price grouping.</summary>
    public sealed record ItemInput(string Id, string Type, string Index, string Name, string Unit);

    /// <summary>Maps one item to its canonical grouping key and representative item.</summary>
    public sealed record ItemMapping(
        string ItemId,
        string CanonicalKey,
        string RepresentativeItemId,
        string RepresentativeUnit,
        decimal UnitFactor,
        string Method);

    /// <summary>
    /// One price observation with the unit-normalisation facts: the item's price is
    /// <c>Price / UnitFactor</c> per its own unit. <paramref name="Approved"/> is the
    /// administrator decision.
    /// </summary>
    public sealed record ObservationInput(
        string Id,
        string ItemId,
        decimal Price,
        decimal UnitFactor,
        string ContractingAuthority,
        string? NoticeId,
        string? Ocid,
        string? SourceSha256,
        bool Approved);

    /// <summary>Why a canonical group was (or was not) published as an aggregated price.</summary>
    public enum GroupStatus
    {
        /// <summary>Enough independent documents survived; the group has a publish price.</summary>
        Aggregated,

        /// <summary>Fewer than <see cref="MinimumIndependentDocuments"/> independent documents.</summary>
        TooFewDocuments,

        /// <summary>
        /// Only two accepted documents and the prices still differ by more than 3x:
        /// publishing an average of two unrelated benchmarks would be fiction, so the group stays
        /// documents-only until evidence quality catches up.
        /// </summary>
        WideSpread,
    }

    /// <summary>Explains how one canonical group was classified.</summary>
    public sealed record GroupResult(
        string CanonicalKey,
        string RepresentativeItemId,
        int ItemCount,
        GroupStatus Status,
        IReadOnlyList<string> AcceptedObservationIds,
        IReadOnlyList<string> OutlierObservationIds,
        int IndependentDocuments,
        PricePublishStats.Result? Stats);

    /// <summary>Contains item mappings and computed canonical groups.</summary>
    public sealed record Result(
        IReadOnlyList<ItemMapping> Mappings,
        IReadOnlyList<GroupResult> Groups)
    {
        /// <summary>Returns only aggregated canonical groups.</summary>
        public IReadOnlyList<GroupResult> Aggregated =>
            Groups.Where(g => g.Status == GroupStatus.Aggregated).ToArray();
    }
}
