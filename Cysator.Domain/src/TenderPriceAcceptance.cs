using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Odrzuca odczyty, których nie wolno ufać jako cenę rynkową: cena niedodatnia oraz
/// adnotacje kosztorysu na skrajach szablonu ("*", "}", "U197/").
/// </summary>
public static class TenderPriceAcceptance
{
    // Odwołanie adnotacji kosztorysu, np. "U197/".
    private static readonly Regex TakeoffReference = new(
        @"(?:^|[^0-9A-Za-z])U\d+/",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Cena jednostkowa pozycji katalogowej musi być dodatnia.</summary>
    public static bool IsPositivePrice(decimal price) => price > 0m;

    /// <summary>Adnotacja kosztorysu narzędzia lub śmiecie wydruku na skraju szablonu.</summary>
    public static bool LooksLikeTakeoff(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // One "*" or "}" anywhere in the index, name or line text rejects the observation.
        return text.Contains('*')
               || text.Contains('}')
               || TakeoffReference.IsMatch(text);
    }

    /// <summary>
    /// The price must be strictly positive; a zero price is rejected.
    /// </summary>
    public static bool IsUsableObservation(string? index, string name, string? snippet, decimal price)
        => IsPositivePrice(price)
           && !LooksLikeTakeoff(index)
           && !LooksLikeTakeoff(name)
           && !LooksLikeTakeoff(snippet);

    public static bool IsUsableObservation(TenderExtractedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return IsUsableObservation(row.Index, row.Name, row.Snippet, row.Price);
    }
}
