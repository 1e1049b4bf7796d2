using System.Collections.Generic;

namespace Cysator.Domain;

/// <summary>Przelicznik jednostek miary pozycji przetargowych w obrębie tej samej wielkości
/// (masa, długość, powierzchnia, objętość, sztuki).</summary>
public static class TenderUnitConvert
{
    private readonly record struct UnitSpec(string Kind, decimal ToBase);

    /// <summary>Znormalizowane jednostki z wielkością i mnożnikiem do jednostki bazowej tej wielkości.</summary>
    private static readonly Dictionary<string, UnitSpec> ToBase = new(StringComparer.Ordinal)
    {
        ["kg"] = new("mass", 1m),
        ["t"] = new("mass", 1000m),
        ["tona"] = new("mass", 1000m),
        ["g"] = new("mass", 0.001m),
        ["m"] = new("len", 1m),
        ["mb"] = new("len", 1m),
        ["km"] = new("len", 1000m),
        ["cm"] = new("len", 0.01m),
        ["m2"] = new("area", 1m),
        ["m3"] = new("vol", 1m),
        ["l"] = new("vol", 0.001m),
        ["szt"] = new("count", 1m)
    };

    /// <summary><c>true</c>, gdy obie jednostki są znane i tej samej wielkości (albo identyczne).
    /// Mnożnik <paramref name="factor"/> przelicza ilość wyrażoną w <paramref name="fromUnit"/> na ilość w <paramref name="toUnit"/>.</summary>
    public static bool TryFactor(string? fromUnit, string? toUnit, out decimal factor)
    {
        // The factor stays 1 whenever the result is false.
        factor = 1m;
        string from = KnrSearchText.Fold(fromUnit);
        string to = KnrSearchText.Fold(toUnit);
        if (from.Length == 0 || to.Length == 0)
        {
            return false;
        }

        // Identical units convert 1:1 even when they are not in the table, e.g. "kpl" to "kpl".
        if (from == to)
        {
            return true;
        }

        if (!ToBase.TryGetValue(from, out UnitSpec fromSpec) || !ToBase.TryGetValue(to, out UnitSpec toSpec) ||
            fromSpec.Kind != toSpec.Kind)
        {
            return false;
        }

        // Quantity in "from" times factor gives quantity in "to": t→kg gives 1000, cm→m gives
        // 0.01.
        factor = fromSpec.ToBase / toSpec.ToBase;
        return factor > 0m;
    }
}
