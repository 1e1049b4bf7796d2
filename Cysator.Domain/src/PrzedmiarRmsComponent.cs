namespace Cysator.Domain;

/// <summary>
/// One analysis component for a measurement line.
/// </summary>
/// <param name="Type">R (labor), M (material) or S (equipment).</param>
/// <param name="Name">Component label.</param>
/// <param name="Unit">Component measurement unit.</param>
/// <param name="Norm">Quantity of component per 1 unit of the line.</param>
/// <param name="PriceNet">Net value of this component for the full line quantity.</param>
public sealed record PrzedmiarRmsComponent(
    string Type,
    string Name,
    string Unit,
    decimal Norm,
    decimal PriceNet);
