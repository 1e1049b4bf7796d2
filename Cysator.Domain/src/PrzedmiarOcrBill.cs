/*
 * Turns OCR'd text lines of a bill of quantities into bill lines. The last token of each line is
 * the quantity, an optional token before it is the unit, and the tokens before that form the name.
 * Lines are dropped when they are too short, look like a header, lack a positive quantity or leave
 * too short a name. Reading stops once 2000 lines have been collected.
 */
namespace Cysator.Domain;

public static class PrzedmiarOcrBill
{
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal)
    {
        "m", "m2", "m3", "mb", "szt", "kpl", "godz", "kg", "t", "km", "cm", "mm", "komplet", "rbg"
    };

    private static readonly HashSet<string> Headers = new(StringComparer.Ordinal)
    {
        "opis", "nazwa", "ilosc", "lp", "jm", "j.m.", "jednostka"
    };

    public static IReadOnlyList<PrzedmiarBillLine> Read(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var result = new List<PrzedmiarBillLine>();
        foreach (var raw in lines)
        {
            if (result.Count >= 2000) break;
            var clean = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (clean.Length < 3) continue;
            var tokens = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2) continue;
            var folded = KnrSearchText.Fold(clean);
            if (Headers.Contains(folded)) continue;
            // The quantity must be the last token. It is tried first with TenderPlNumber and then
            // as an arithmetic expression, and a line ending in anything else is skipped.
            var quantityToken = tokens[^1];
            if (!TenderPlNumber.TryParse(quantityToken, out var quantity)
                && !QuantityExpression.TryEvaluate(quantityToken, out quantity)) continue;
            if (quantity <= 0) continue;

            var unit = "szt";
            var nameEnd = tokens.Length - 1;
            // A unit is taken only when at least three tokens exist, so a name always remains;
            // otherwise the unit defaults to "szt". For example, tokens Tynk, m2, 40 give name
            // Tynk, unit m2 and quantity 40 when m2 folds to a listed unit.
            if (tokens.Length >= 3 && Units.Contains(KnrSearchText.Fold(tokens[^2])))
            {
                unit = tokens[^2];
                nameEnd = tokens.Length - 2;
            }

            var name = string.Join(' ', tokens[..nameEnd]);
            if (name.Length < 3 || Headers.Contains(KnrSearchText.Fold(name))) continue;
            result.Add(new PrzedmiarBillLine(name, unit, quantity, null, null, null, false, false, null));
        }

        return result;
    }
}
