/*
 * Decides which extracted tender rows may be approved without review. Unusable rows are dropped
 * and weakly matched rows go to review. Confident matches are grouped by type, by index or name,
 * and by voivodeship, and each group is aggregated after converting prices to the matched item's
 * unit. A row is approved only when its group spans at least two independent documents and its own
 * observation survives the aggregation; every other grouped row goes to review with a reason.
 */
namespace Cysator.Domain;

/// <summary>Stawka 100% automatu: ≥2 niezależne dokumenty zgodne z medianą — inaczej przegląd.</summary>
public static class TenderAutoApprove
{
    public const int MinimumIndependentDocuments = 2;

    /// <summary>
    /// Holds the outcome. The constructor copies both lists into arrays, so later changes to the
    /// caller's lists do not show through.
    /// </summary>
    public sealed class Decision
    {
        public Decision(
            IReadOnlyList<TenderExtractedRow> autoApproved,
            IReadOnlyList<TenderReviewItem> review)
        {
            AutoApproved = autoApproved.ToArray();
            Review = review.ToArray();
        }

        public IReadOnlyList<TenderExtractedRow> AutoApproved { get; }

        public IReadOnlyList<TenderReviewItem> Review { get; }
    }

    public static Decision Decide(
        IReadOnlyList<TenderExtractedRow> rows,
        IReadOnlyList<PriceListItem> items)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(items);

        var review = new List<TenderReviewItem>();
        var usable = new List<(TenderExtractedRow Row, TenderMatchResult Match)>();

        foreach (var row in rows)
        {
            // Rows that fail the usability check are left out of both outcomes rather than sent to
            // review.
            if (!TenderPriceAcceptance.IsUsableObservation(row))
            {
                continue;
            }

            var match = TenderMatch.Against(row, items);
            if (!match.IsConfident)
            {
                review.Add(new TenderReviewItem(row, "słabe dopasowanie — do sprawdzenia", match.Item?.Id));
                continue;
            }

            usable.Add((row, match));
        }

        var autoApproved = new List<TenderExtractedRow>();
        foreach (var group in usable.GroupBy(c => GroupKey(c.Row), StringComparer.Ordinal))
        {
            var groupRows = group.ToArray();
            // Each row's observation is expressed in the matched catalog item's unit, so rows
            // quoted in different units are compared on one scale.
            var observations = groupRows
                .Select(c => ToObservation(c.Row, c.Match.Item?.Unit))
                .ToArray();
            var aggregation = PriceAggregation.Aggregate(observations);
            // Documents are told apart by the pair of content hash and notice id. Two rows from
            // one file in one notice count once, while the same file attached to two notices
            // counts twice. For rows from documents A, A and B the count is 2, which is enough to
            // pass.
            var independentDocuments = groupRows
                .Select(c => c.Row.Document.Sha256 + "\n" + c.Row.Document.NoticeId)
                .Distinct(StringComparer.Ordinal)
                .Count();

            foreach (var (candidate, observation) in groupRows.Zip(observations))
            {
                // Acceptance is found by looking for the row's own observation among the accepted
                // observations, so two rows from one document are judged separately.
                var accepted = aggregation.Accepted.Contains(observation);

                // A group below the minimum sends every one of its rows to review, including rows
                // the aggregation accepted.
                if (independentDocuments < MinimumIndependentDocuments)
                {
                    review.Add(new TenderReviewItem(
                        candidate.Row,
                        "mniej niż 2 niezależne dokumenty — do sprawdzenia",
                        candidate.Match.Item?.Id));
                    continue;
                }

                if (!accepted)
                {
                    review.Add(new TenderReviewItem(
                        candidate.Row,
                        "odstająca od mediany grupy",
                        candidate.Match.Item?.Id));
                    continue;
                }

                autoApproved.Add(candidate.Row);
            }
        }

        return new Decision(autoApproved, review);
    }

    /// <summary>
    /// The factor starts from the row's own UnitFactor and is multiplied by the conversion to the
    /// catalog unit only when one is known. With UnitFactor 2 and a conversion of 0.5, the factor
    /// is 1. An empty unit is replaced by a generic unit label.
    /// </summary>
    public static PriceObservation ToObservation(TenderExtractedRow row, string? catalogUnit = null)
    {
        var factor = row.UnitFactor;
        if (catalogUnit is not null && TenderUnitConvert.TryFactor(row.Unit, catalogUnit, out var toCatalog))
        {
            factor *= toCatalog;
        }

        return new PriceObservation(
            row.Price,
            row.Unit.Length == 0 ? "j.m." : row.Unit,
            factor,
            row.Document.Buyer,
            row.Document.DownloadedAt,
            PriceObservationKind.Tender,
            row.Document.ProvenanceNote);
    }

    /// <summary>
    /// The parts are folded and joined by newlines. When Index is empty, Name stands in, so rows
    /// without an index group by name. Rows from different voivodeships never share a group.
    /// </summary>
    public static string GroupKey(TenderExtractedRow row)
    {
        return KnrSearchText.Fold(row.Type) + "\n" +
               KnrSearchText.Fold(row.Index.Length > 0 ? row.Index : row.Name) + "\n" +
               KnrSearchText.Fold(row.Document.Voivodeship);
    }
}
