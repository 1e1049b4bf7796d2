/*
 * Holds the editable price list parameters (labor hours per month, labor cost factor and optional
 * GUS settings) and derives a suggested hourly labor rate from them.
 */
namespace Cysator.Domain;

/// <summary>
/// Parametry listy cen edytowalne ale z jawnym udzialem wplywu na L2.
/// </summary>
public sealed class PriceListSettings
{
    /// <summary>
    /// The defaults are 168 hours and a factor of 1.2, with no GUS key or variable ids.
    /// </summary>
    public static PriceListSettings Default { get; } = new(168m, 1.2m, null, null, null);

    public PriceListSettings(decimal laborHoursPerMonth, decimal laborCostFactor, string? gusApiKey, int? constructionPriceVariableId, int? constructionWageVariableId)
    {
        if (laborHoursPerMonth <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(laborHoursPerMonth));
        }

        if (laborCostFactor <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(laborCostFactor));
        }

        LaborHoursPerMonth = laborHoursPerMonth;
        LaborCostFactor = laborCostFactor;
        // A blank key is stored as null; any other key is trimmed.
        GusApiKey = string.IsNullOrWhiteSpace(gusApiKey) ? null : gusApiKey.Trim();
        ConstructionPriceVariableId = constructionPriceVariableId;
        ConstructionWageVariableId = constructionWageVariableId;
    }

    public decimal LaborHoursPerMonth { get; }
    public decimal LaborCostFactor { get; }
    public string? GusApiKey { get; }
    public int? ConstructionPriceVariableId { get; }
    public int? ConstructionWageVariableId { get; }

    /// <summary>
    /// Propozycja stawki robocizny: wynagrodzenie miesieczne * wspólczynnik kosztów / godzin w miesiacu.
    /// </summary>
    public decimal? SuggestLaborRate(decimal monthlyWage) => decimal.Round(monthlyWage * LaborCostFactor / LaborHoursPerMonth, 4, MidpointRounding.AwayFromZero);
}
