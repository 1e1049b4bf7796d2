namespace Cysator.Domain;

/// <summary>Wiersze cenowe z tabeli dokumentu przetargowego — pierwszy wiersz służy do odgadnięcia
/// kolumn, do wyniku trafiają tylko obserwacje nadające się do użycia.</summary>
public static class TenderTableExtract
{
    public static IReadOnlyList<TenderExtractedRow> FromTable(IReadOnlyList<IReadOnlyList<string>> rows,
        TenderDocumentRecord document)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(document);
        // An empty table returns nothing, since rows[0] is needed to guess the columns.
        if (rows.Count == 0)
        {
            return [];
        }

        // The first row only guides the column guess. A missing net price becomes 0 and a missing
        // unit factor becomes 1; the acceptance filter then decides what stays.
        return PriceListTableImport
            .Preview(rows, PriceListTableImport.Guess(rows[0]), true, PriceObservationKind.Tender, document.DownloadedAt)
            .Items
            .Select(item => new TenderExtractedRow(item.Type, item.Index, item.Name, item.Unit,
                item.NetPrice.GetValueOrDefault(), item.Sources.FirstOrDefault()?.UnitFactor ?? 1m, document,
                item.Name, null, null))
            .Where(r => TenderPriceAcceptance.IsUsableObservation(r))
            .ToArray();
    }
}
