namespace Cysator.Domain;

/// <summary>
/// One measured line typed manually from `Dane wejściowe`.
/// </summary>
/// <param name="Name">Position name as printed in the bill.</param>
/// <param name="Unit">Measurement unit (kpl, m2, m, szt…).</param>
/// <param name="Quantity">Quantity for this line.</param>
/// <param name="UnitPriceNet">Optional unit price override.</param>
/// <param name="BasisCode">Catalog key, e.g. KNR #2 or KNNR #4.</param>
/// <param name="Components">Optional full RMS analysis for the line.</param>
/// <param name="MarketRule">When true, net comes only from supplier quote × quantity.</param>
/// <param name="FromLibrary">True when seeded from a portal catalogue record.</param>
/// <param name="QuantityFormula">Replay expression (x) from pomiary for Wykonano on a later Szablon.</param>
public sealed record PrzedmiarBillLine(
    string Name,
    string Unit,
    decimal Quantity,
    decimal? UnitPriceNet = null,
    string? BasisCode = null,
    IReadOnlyList<PrzedmiarRmsComponent>? Components = null,
    bool MarketRule = false,
    bool FromLibrary = false,
    string? QuantityFormula = null);
