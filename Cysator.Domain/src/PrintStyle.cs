/*
 * Three fixed print presets flag whether prices and Rms values appear; Parse maps a stored name
 * back to one preset.
 */
namespace Cysator.Domain;

public sealed record PrintStyle(string Name, bool ShowPrices, bool ShowRms)
{
    public static PrintStyle Full { get; } = new("Pełny", true, true);
    public static PrintStyle Simple { get; } = new("Uproszczony", true, false);
    public static PrintStyle BillOnly { get; } = new("Przedmiar", false, false);

    /// <summary>
    /// Null or unrecognised names yield Full.
    /// </summary>
    public static PrintStyle Parse(string? name) => name switch
    {
        "Uproszczony" => Simple,
        "Przedmiar" => BillOnly,
        _ => Full
    };
}
