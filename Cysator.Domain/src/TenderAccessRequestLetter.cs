/*
 * Builds the text of a letter asking the buyer for the offer cost estimates submitted in a
 * proceeding, with lines separated by "\n". It only returns a string. The buyer and the notice id
 * must not be blank.
 */
namespace Cysator.Domain;

public static class TenderAccessRequestLetter
{
    public static string Generate(string buyer, string noticeId, string proceedingName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(buyer);
        ArgumentException.ThrowIfNullOrWhiteSpace(noticeId);
        // A blank proceedingName makes the subject fall back to the notice id; with notice id "N1"
        // the subject line ends "— N1 (ogłoszenie N1)".
        var subject = string.IsNullOrWhiteSpace(proceedingName) ? noticeId : proceedingName.Trim();
        return
            $"Do: {buyer}\n" +
            $"Dotyczy: udostępnienie kosztorysów ofertowych — {subject} (ogłoszenie {noticeId})\n\n" +
            "Na podstawie art. 18 oraz art. 74 ustawy z dnia 11 września 2019 r. — Prawo zamówień publicznych " +
            "zwracam się o udostępnienie kosztorysów ofertowych złożonych w postępowaniu po jego rozstrzygnięciu, " +
            "w zakresie nieobjętym tajemnicą przedsiębiorstwa.\n\n" +
            "Proszę o przekazanie plików w formacie umożliwiającym odczyt (PDF/CYSATOR/XLS) na wskazany adres.\n\n" +
            "Pismo wygenerowane lokalnie w programie KosztownyTajski. Nie zostało wysłane.";
    }
}
