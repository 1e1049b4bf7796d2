using Cysator.Domain;

namespace Cysator.Desktop.Tender;

/// <summary>Plik pobrany w tym przebiegu: co to jest, ile cen dał i skąd przyszedł.</summary>
public sealed record TenderFetchedDocument(
    string FileName,
    TenderFetchedKind Kind,
    int PriceCount,
    string NoticeId,
    string Buyer,
    string Url,
    string? FailureReason)
{
    /// <summary>Rodzaj pliku po polsku, do listy pobranych.</summary>
    public string KindLabel => Kind switch
    {
        TenderFetchedKind.Estimate => "Kosztorys",
        TenderFetchedKind.BillOfQuantities => "Przedmiar",
        TenderFetchedKind.Unreadable => "Nieczytelny",
        TenderFetchedKind.ProceedingPage => "Strona postępowania",
        TenderFetchedKind.OfferForm => "Formularz ofertowy",
        TenderFetchedKind.PriceData => "Dane cenowe",
        _ => "Inny"
    };
}
