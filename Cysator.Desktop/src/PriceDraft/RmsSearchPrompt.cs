/*
 * Holds one fixed Polish instruction tail for a price search request. It asks for up to six cost
 * lines of labour (R), material (M) or equipment (S). Prices must be net PLN, without VAT, without
 * the Kp and Z markups or margin. Each line must be backed by an https link to a shop offer,
 * tender or invoice. Certain named price catalogues are excluded, and resources must not be
 * invented or moved between positions.
 */
namespace Cysator.Desktop.PriceDraft;

/// <summary>
/// Fixed RMS price search prompt tail. Entire text stays in Polish.
/// </summary>
internal static class RmsSearchPrompt
{
    /// <summary>
    /// The text ends with the only accepted reply shape: a JSON object whose lines array holds
    /// kind, name, unit, unitPriceNet, optional amount, url and title. Amount is 1 when the price
    /// is already per position unit, and an empty list means no offer was found.
    /// </summary>
    internal const string Tail =
        " Podaj do 6 nakładów RMS (R robocizna, M materiał, S sprzęt)" +
        " z publiczną ceną netto w PLN, bez VAT. To koszt własny pozycji:" +
        " prawdziwe R, M i S. Nie dopasowuj cen do założonej sumy." +
        " Nie wliczaj w cenę narzutów Kp i Z ani marży." +
        " R bierz tylko z faktury, przetargu albo oferty ze stawką roboczogodziny do rozliczenia." +
        " Ogłoszenie z płacą pracownika nie jest R. Normy godzin nie wymyślaj." +
        " M to aktualna cena zakupu netto za jednostkę pozycji, bez ukrytego narzutu." +
        " Odpad dolicz tylko gdy źródło go podaje." +
        " Nie doliczaj procentu zakupu ani transportu, którego nie ma w ofercie." +
        " S to realny najem albo stawka zastąpienia z oferty." +
        " Gdy rynek sprzedaje dzień albo ryczałt, podaj tę jednostkę i nie rozbijaj jej na godziny." +
        " Każda linia musi mieć adres https oferty sklepu, przetargu albo faktury." +
        " Nie używaj Intercenbud, Sekocenbud, Athenasoft, Norma, KNR ani Kobra." +
        " Nie wymyślaj nakładów z katalogów i nie przenoś ilości między pozycjami." +
        " Gdy nie ma oferty, zwróć pustą listę." +
        " Dodaj amount tylko gdy karta towaru podaje ilość na 1 jednostkę pozycji." +
        " Gdy cena jest już za tę jednostkę, amount=1. Inaczej pomiń amount." +
        " Odpowiedź wyłącznie JSON: {\"lines\":[{\"kind\":\"M\",\"name\":\"\",\"unit\":\"szt\",\"unitPriceNet\":1.0,\"amount\":1,\"url\":\"https://\",\"title\":\"\"}]}";
}
