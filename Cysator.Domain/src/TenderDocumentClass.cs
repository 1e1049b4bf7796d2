using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>Rozpoznaje, co znaleziono w dokumencie — same pozycje doszłoby do stawki,
/// resztę trzeba odsiać. Gdy nie wiadomo, co to: "nierozpoznano", nic nie gubimy.</summary>
public static class TenderDocumentClass
{
    /// <summary>
    /// Checks run in a fixed order: offer form wins over bill of quantities, which wins over RMS
    /// listings, and only then is the column header consulted.
    /// </summary>
    public static TenderDocumentKind Classify(string? fileName, IReadOnlyList<TenderPdfWord> words)
    {
        var name = KnrSearchText.Fold(fileName);
        // Null or empty word lists give an empty body, so only the file name can match the text
        // rules.
        var body = words is null || words.Count == 0
            ? string.Empty
            : KnrSearchText.Fold(string.Join(' ', words.Select(static w => w.Text)));

        if (name.Contains("ofertow", StringComparison.Ordinal) ||
            body.Contains("formularz ofertow", StringComparison.Ordinal) ||
            body.Contains("kosztorys ofertow", StringComparison.Ordinal))
        {
            // Offer forms do not anchor industry medians.
            return TenderDocumentKind.OfferForm;
        }

        if (name.Contains("przedmiar", StringComparison.Ordinal) ||
            body.Contains("tabela przedmiaru", StringComparison.Ordinal) ||
            Regex.IsMatch(body, @"\bprzedmiar robot"))
        {
            return TenderDocumentKind.BillOfQuantities;
        }

        if (body.Contains("zestawienie robocizn", StringComparison.Ordinal) ||
            body.Contains("zestawienie material", StringComparison.Ordinal) ||
            body.Contains("zestawienie sprzet", StringComparison.Ordinal))
        {
            return TenderDocumentKind.RmsListing;
        }

        var header = TenderPdfColumns.FindHeader(words ?? Array.Empty<TenderPdfWord>());
        if (header is not null)
        {
            // Quantity without price means a bill of quantities; price with basis, description or
            // quantity means estimate positions; price alone means an RMS listing.
            if (header.HasQuantity && !header.HasPrice)
            {
                return TenderDocumentKind.BillOfQuantities;
            }

            if (header.HasPrice && (header.HasBasis || header.HasWorksDescription || header.HasQuantity))
            {
                return TenderDocumentKind.EstimatePositions;
            }

            if (header.HasPrice)
            {
                return TenderDocumentKind.RmsListing;
            }
        }

        return TenderDocumentKind.Unknown;
    }

    /// <summary>
    /// Only these two kinds yield no prices; RMS listings carry the resource prices that are read.
    /// </summary>
    public static bool ExtractsNoPrices(TenderDocumentKind kind) =>
        kind is TenderDocumentKind.BillOfQuantities or TenderDocumentKind.OfferForm;
}
