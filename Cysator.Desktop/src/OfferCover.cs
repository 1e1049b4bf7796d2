namespace Cysator.Desktop;

/// <summary>
/// Dane strony tytułowej oferty: inwestycja, inwestor, wykonawca i kod CPV.
/// </summary>
public sealed record OfferCover(string Investment, string Investor, string Contractor, string Cpv)
{
    /// <summary>Maksymalna długość pola CPV.</summary>
    public const int CpvMaxLength = 40;

    /// <summary>
    /// Blok tekstowy strony tytułowej. Linia 1 jest stała ("Strona tytułowa"),
    /// dalej rodzaj oraz niepuste pola. Zwraca pusty ciąg, gdy brak danych
    /// albo wszystkie pola są puste.
    /// </summary>
    public static string Format(OfferCover? cover, string kindLabel)
    {
        // Returns empty for a null cover or when every field is blank after normalisation; the
        // kind label alone never produces a block.
        if (cover is null) return string.Empty;
        var investment = OneLine(cover.Investment);
        var investor = OneLine(cover.Investor);
        var contractor = OneLine(cover.Contractor);
        var cpv = OneLine(cover.Cpv);
        // CPV is cut after line breaks are removed and trimming is done, so the limit of 40 counts
        // visible characters only.
        if (cpv.Length > CpvMaxLength) cpv = cpv[..CpvMaxLength];
        if (investment.Length == 0 && investor.Length == 0 && contractor.Length == 0 && cpv.Length == 0)
            return string.Empty;
        var lines = new List<string> { "Strona tytułowa", "Rodzaj: " + OneLine(kindLabel) };
        Add(lines, "Inwestycja: ", investment);
        Add(lines, "Inwestor: ", investor);
        Add(lines, "Wykonawca: ", contractor);
        Add(lines, "CPV: ", cpv);
        // Joined with a bare newline on every platform.
        return string.Join('\n', lines);
    }

    private static void Add(List<string> lines, string label, string value)
    {
        if (value.Length > 0) lines.Add(label + value);
    }

    /// <summary>
    /// Wartość pola jako jedna linia: usuwa znaki końca wiersza i obcina
    /// skrajne spacje.
    /// </summary>
    private static string OneLine(string? value)
    {
        // Line breaks are removed rather than replaced with spaces, so "a\r\nb" becomes "ab".
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal).Trim();
    }
}
