namespace Cysator.Domain;

/// Rates applied in the cost-estimate export: labor price per hour and
/// the percentage surcharges.
public sealed record PrzedmiarQuoteRates(
    decimal LaborPerHour,
    decimal KpPercent,
    decimal ZPercent,
    decimal? VatPercent,
    decimal KzPercent = 0m)
{
    /// <summary>
    /// VAT is left null so the export takes the rate from elsewhere rather than assuming one.
    /// </summary>
    public static PrzedmiarQuoteRates WmWroclaw2026 { get; } = new(
        LaborPerHour: 36.07m,
        KpPercent: 68.9m,
        ZPercent: 12.3m,
        VatPercent: null);
}
