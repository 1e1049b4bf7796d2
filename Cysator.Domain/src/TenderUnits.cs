namespace Cysator.Domain;

/// <summary>Kanoniczne jednostki pozycji przetargowych i progi wiarygodności cen. Jednostki spoza zbioru kanonicznego odrzucamy.</summary>
public static class TenderUnits
{
    /// <remarks>Kanonicznych jednostek nie mieszamy w jednej kolumnie z surowym tekstem z portalu: filtr „m" nie może trafić w „mb" i odwrotne.</remarks>
    private static readonly Dictionary<string, string> Canonical = new(StringComparer.Ordinal)
    {
        ["m"] = "m",
        ["mb"] = "mb",
        ["m.b"] = "mb",
        ["m.b."] = "mb",
        ["km"] = "km",
        ["m2"] = "m2",
        ["m^2"] = "m2",
        ["m²"] = "m2",
        ["m3"] = "m3",
        ["m^3"] = "m3",
        ["m³"] = "m3",
        ["kg"] = "kg",
        ["t"] = "t",
        ["tona"] = "t",
        ["szt"] = "szt",
        ["szt."] = "szt",
        ["sztuka"] = "szt",
        ["kpl"] = "kpl",
        ["kpl."] = "kpl",
        ["komplet"] = "kpl",
        ["r-g"] = "r-g",
        ["rg"] = "r-g",
        ["r.g"] = "r-g",
        ["m-g"] = "m-g",
        ["mg"] = "m-g",
        ["m.g"] = "m-g",
        ["h"] = "h",
        ["godz"] = "h",
        ["godz."] = "h",
        ["l"] = "l",
        ["ha"] = "ha"
    };

    /// <summary>Kanoniczna jednostka z surowego zapisu; <c>false</c> dla nagłówka kolumny
    /// („j.m.", „jednostka") i dla jednostek nieznanych.</summary>
    public static bool TryCanonical(string? raw, out string unit)
    {
        // Spaces and dots are removed before lookup, so "szt." and "m. b." become "szt" and "mb".
        string key = KnrSearchText.Fold(raw).Replace(" ", string.Empty, StringComparison.Ordinal);
        key = key.Replace(".", string.Empty, StringComparison.Ordinal);
        // Column-header labels are rejected so that a header row is not read as a unit.
        if (key == "jm" || key == "j.m" || key == "jedn" || key == "jednostka")
        {
            unit = string.Empty;
            return false;
        }

        if (Canonical.TryGetValue(key, out unit!))
        {
            return true;
        }

        // Kept as a fallback for the core units when the table lookup misses.
        if (key is "m2" or "m3" or "mb" or "kg" or "szt" or "kpl" or "r-g" or "m-g")
        {
            unit = key;
            return true;
        }

        unit = string.Empty;
        return false;
    }

    /// <summary>Czy jednostkowa cena netto jest dodatnia i nie przekracza progu dla jednostki.</summary>
    /// <remarks>Progi nie wyceniają robót, a stanowią wyłącznie barierę dla błędów zapisu
    /// (np. wartości całej pozycji wpisanej jako cena jednostkowa).</remarks>
    public static bool IsPriceInRange(string unit, decimal price)
    {
        // Zero or negative prices are rejected whatever the unit.
        if (price <= 0)
        {
            return false;
        }

        // Units not listed, such as "szt", "kpl" or "ha", get the general ceiling of 1,000,000.
        // Labour and equipment hours are capped at 2000.
        decimal ceiling = unit switch
        {
            "r-g" or "m-g" or "h" => 2000m,
            "kg" => 50_000m,
            "t" => 50_000m,
            "m2" => 50_000m,
            "m3" => 50_000m,
            "mb" or "m" => 100_000m,
            "km" => 10_000_000m,
            "l" => 10_000m,
            _ => 1_000_000m
        };
        return price <= ceiling;
    }
}
