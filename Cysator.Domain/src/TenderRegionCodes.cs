namespace Cysator.Domain;

/// <summary>Tłumaczenie kodów miejsca realizacji portalu na województwa.</summary>
/// <remarks>BZP podaje kod TERYT, TED — NUTS. Filtr „województwa" musi
/// rozumieć oba kody, bo ten sam filtr służy obu portalom.</remarks>
public static class TenderRegionCodes
{
    /// <summary>
    /// Keys carry the "PL" prefix. Lookups uppercase and trim the code first, and the comparer
    /// ignores case anyway.
    /// </summary>
    private static readonly Dictionary<string, string> TerytToName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PL02"] = "dolnośląskie",
        ["PL04"] = "kujawsko-pomorskie",
        ["PL06"] = "lubelskie",
        ["PL08"] = "lubuskie",
        ["PL10"] = "łódzkie",
        ["PL12"] = "małopolskie",
        ["PL14"] = "mazowieckie",
        ["PL16"] = "opolskie",
        ["PL18"] = "podkarpackie",
        ["PL20"] = "podlaskie",
        ["PL22"] = "pomorskie",
        ["PL24"] = "śląskie",
        ["PL26"] = "świętokrzyskie",
        ["PL28"] = "warmińsko-mazurskie",
        ["PL30"] = "wielkopolskie",
        ["PL32"] = "zachodniopomorskie",
    };

    /// <summary>
    /// The same strings mean different regions in the two schemes: "PL22" is pomorskie as TERYT but
    /// śląskie as NUTS. The caller must know which scheme a code belongs to.
    /// </summary>
    private static readonly Dictionary<string, string> NutsToName = new(StringComparer.OrdinalIgnoreCase)
    {
        // NUTS 2 (poziom wojewódzki)
        ["PL21"] = "małopolskie",
        ["PL22"] = "śląskie",
        ["PL41"] = "wielkopolskie",
        ["PL42"] = "zachodniopomorskie",
        ["PL43"] = "lubuskie",
        ["PL51"] = "dolnośląskie",
        ["PL52"] = "opolskie",
        ["PL61"] = "kujawsko-pomorskie",
        ["PL62"] = "warmińsko-mazurskie",
        ["PL63"] = "pomorskie",
        ["PL71"] = "łódzkie",
        ["PL72"] = "świętokrzyskie",
        ["PL81"] = "lubelskie",
        ["PL82"] = "podkarpackie",
        ["PL84"] = "podlaskie",
        ["PL91"] = "mazowieckie",
        ["PL92"] = "mazowieckie",
        // NUTS 1 makroregionu obejmującego samo województwo mazowieckie.
        ["PL9"] = "mazowieckie"
    };

    /// <summary>Nazwa województwa z kodu TERYT; <c>null</c>, gdy kod jest obcy lub puste.</summary>
    public static string? FromTeryt(string? code) =>
        code is null || string.IsNullOrWhiteSpace(code)
            ? null
            : TerytToName.GetValueOrDefault(code.Trim().ToUpperInvariant());

    /// <summary>Nazwa województwa z kodu NUTS; <c>null</c>, gdy kod jest obcy lub puste.</summary>
    public static string? FromNuts(string? code) =>
        code is null || string.IsNullOrWhiteSpace(code)
            ? null
            : NutsToName.GetValueOrDefault(code.Trim().ToUpperInvariant());

    /// <summary>Kod NUTS 2 nazwanego województwa — do zapytań TED; <c>null</c>, gdy
    /// nazwa nie jest wojewodztwem polskim. Przyjmuje tez surowy kod (gdy to kod).</summary>
    public static string? ToNuts(string? voivodeship)
    {
        // A null or blank name gives null rather than a code.
        if (string.IsNullOrWhiteSpace(voivodeship))
        {
            return null;
        }

        // Both sides are compared after KnrSearchText.Fold. Mazowieckie has several NUTS keys
        // (PL91, PL92, PL9), so the first match found is returned.
        string folded = KnrSearchText.Fold(voivodeship);
        foreach ((string code, string name) in NutsToName)
        {
            if (string.Equals(KnrSearchText.Fold(name), folded, StringComparison.Ordinal))
            {
                return code.ToUpperInvariant();
            }
        }

        // Raw-code passthrough: " pl21 " gives "PL21". A TERYT-only code such as "PL02" is not a
        // NUTS key and gives null.
        return NutsToName.ContainsKey(voivodeship.Trim()) ? voivodeship.Trim().ToUpperInvariant() : null;
    }

    /// <summary>Wszystkie nazwy województw, które ten serwis obsługuje.</summary>
    public static IReadOnlyList<string> AllVoivodeshipNames { get; } =
        TerytToName.Values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    /// <summary>Czy postępowanie dotyczy wskazanego województwa — po nazwie albo po kodzie
    /// (TERYT z BZP lub NUTS z TED).</summary>
    public static bool MatchesVoivodeship(string wanted, string? voivodeshipName, string? rawCode)
    {
        // An empty or blank filter matches every proceeding.
        string wantedFolded = KnrSearchText.Fold(wanted);
        if (wantedFolded.Length == 0)
        {
            return true;
        }

        // The raw code is read both as TERYT and as NUTS, because the portal is not known here.
        // "PL22" therefore matches both pomorskie and śląskie. Matching is by exact equality after
        // folding.
        return new[]
        {
            KnrSearchText.Fold(voivodeshipName),
            KnrSearchText.Fold(FromTeryt(rawCode)),
            KnrSearchText.Fold(FromNuts(rawCode))
        }.Any(n => n.Length > 0 && n == wantedFolded);
    }
}
