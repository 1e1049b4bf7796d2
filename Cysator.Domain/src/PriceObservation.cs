/*
 * Records one observed price with its unit, unit factor, supplier, time, kind and note, and gives
 * the price converted by the factor.
 */
namespace Cysator.Domain;

/// <summary>
/// Zrodlo ceny z nazwa, data, dostawca, notatka oraz stawka sprowadzana do wspólnego mianownika jednostki.
/// </summary>
public sealed class PriceObservation
{
    public PriceObservation(decimal price, string sourceUnit, decimal unitFactor, string? supplier, DateTimeOffset observedAt, PriceObservationKind kind, string sourceNote)
    {
        ArgumentNullException.ThrowIfNull(sourceUnit);
        ArgumentNullException.ThrowIfNull(sourceNote);
        // A positive factor keeps the division in ConvertedPrice defined.
        if (unitFactor <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitFactor));
        }

        Price = price;
        SourceUnit = sourceUnit;
        UnitFactor = unitFactor;
        Supplier = supplier;
        ObservedAt = observedAt;
        Kind = kind;
        SourceNote = sourceNote;
    }

    public decimal Price { get; }
    public string SourceUnit { get; }
    public decimal UnitFactor { get; }
    public string? Supplier { get; }
    public DateTimeOffset ObservedAt { get; }
    public PriceObservationKind Kind { get; }
    public string SourceNote { get; }
    /// <summary>
    /// Price divided by UnitFactor, rounded to 6 places: 120 with a factor of 3 gives 40.
    /// Aggregation works on this value, not on Price.
    /// </summary>
    public decimal ConvertedPrice => decimal.Round(Price / UnitFactor, 6, MidpointRounding.AwayFromZero);
}
