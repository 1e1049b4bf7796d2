namespace Cysator.Domain;

/// <summary>Auto-approved tender rows become median observations on the microfirm cost list.
/// Auto-approved ceny rynkowe trafiają do listy kosztów mikrofirmy jako obserwacje median.</summary>
public static class TenderFeed
{
    /// <summary>Bez draftu tworzy nowy projekt mikrofirmy; przy innym kwartale nie stosuje
    /// starych korekt B — listę wycenianą buduje GUS.</summary>
    public static PriceListDocument Apply(
        PriceListDocument? current,
        IReadOnlyList<TenderExtractedRow> autoApproved,
        PriceListQuarter quarter,
        GusValorizationRecord? valorization,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(autoApproved);
        ArgumentNullException.ThrowIfNull(quarter);

        IReadOnlyList<PriceListItem> baseItems;
        PriceListSettings settings;
        var carriedValorization = valorization;
        // No current list starts empty with default settings; a different quarter label re-levels
        // the old list through valorization before merging.
        if (current is null)
        {
            baseItems = [];
            settings = PriceListSettings.Default;
        }
        else if (current.Quarter.Label != quarter.Label)
        {
            var releveled = PriceListValorization.CreateDraft(current, quarter, valorization, createdAt);
            baseItems = releveled.Items;
            settings = releveled.Settings;
            // On a quarter change the valorization from the new draft replaces the one passed in.
            carriedValorization = releveled.Valorization;
        }
        else
        {
            baseItems = current.Items;
            settings = current.Settings;
        }

        // Each approved row becomes its own item with a fresh id and a single observation without
        // catalogue unit conversion; merging with the base items is left to Merge.
        var tenderItems = autoApproved
            .Select(row => PriceAggregation.BuildItem(
                Guid.NewGuid().ToString("D"),
                row.Type,
                row.Index,
                row.Name,
                row.Unit,
                [TenderAutoApprove.ToObservation(row)]))
            .ToArray();

        var merged = PriceListCysatorSeed.Merge(baseItems.Concat(tenderItems));
        // The result is always a new version-1 draft pointing back to the current list's id, never
        // an edit in place.
        return new PriceListDocument(
            Guid.NewGuid().ToString("D"),
            schemaVersion: PriceListDocument.SchemaVersionV1,
            quarter,
            PriceListStatus.Draft,
            merged,
            settings,
            current?.Id,
            carriedValorization,
            createdAt);
    }
}
