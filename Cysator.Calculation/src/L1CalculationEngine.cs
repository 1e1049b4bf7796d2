/*
 * Computes L1 session results from a working estimate. Each line's quantity and unit price are
 * parsed under the numeric contract and multiplied into a cent-rounded base. VAT totals are
 * aggregated only when the VAT rate passes validation. Calculate checks the rate first and passes
 * any refusal text into every line, so all lines are refused together. Line warnings are computed
 * before any refusal check, so refused lines still carry them.
 */
using System;
using System.Linq;
using Cysator.Domain;

namespace Cysator.Calculation;

/// <summary>
/// Holds no fields, so one instance can serve any number of calls.
/// </summary>
public sealed class L1CalculationEngine : ICalculationEngine
{
    public const string MethodId = "CYSATOR-L1";
    public const int MethodVersion = 1;
    public const string Level = "L1";
    public const string Durability = "ephemeral_session";
    public const string CjPolicy = "stored";
    public const string MissingQuantityReason = "Quantity is missing.";
    public const string InvalidQuantityReason = "Quantity is not a valid CYSATOR-NUM-01 number.";
    public const string MissingUnitPriceReason = "Unit price is missing.";
    public const string InvalidUnitPriceReason = "Unit price is not a valid CYSATOR-NUM-01 number.";
    public const string MissingUnitWarning = "Unit is missing.";
    public const string QuantityFirstColumnWarning = "Quantity uses only the column before the first tab.";

    public static string MissingRateReason(string name) => name + " rate is missing.";

    public static string InvalidRateReason(string name) =>
        name + " rate is not a valid CYSATOR-NUM-01 percent.";

    public CalculationResult Calculate(WorkingEstimate working, CalculationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(settings);

        // The rate is checked once before the loop, and a non-null refusal string makes every line
        // refuse with that same text.
        var rateRefusal = RateRefusal(settings);
        var lines = new LineCalculation[working.Lines.Count];
        for (var i = 0; i < working.Lines.Count; i++)
        {
            lines[i] = CalculateLine(working.Lines[i], settings, rateRefusal);
        }

        // Totals exist only when the rate passed. That makes the null-forgiving VatPercent access
        // safe to reach, since DescribeRate returns a refusal for a null rate.
        var aggregated = rateRefusal is null;
        decimal? netto = null;
        decimal? vatAmount = null;
        decimal? brutto = null;
        if (aggregated)
        {
            SessionVatAggregation.Apply(lines, settings.VatPercent!.Value, out var n, out var va, out var br);
            netto = n;
            vatAmount = va;
            brutto = br;
        }

        // A rate refusal wins over line status. Otherwise a single refused line gives the partial
        // message, and an empty estimate gives "Calculated.".
        var status = rateRefusal ?? (lines.Any(line => line.IsRefused)
            ? "Refused one or more lines."
            : "Calculated.");
        var rateSource = aggregated ? "settings" : "refused";

        // KP and Z are passed as null because L1 reads only VAT, and the method fields are omitted
        // so Session fills in the L1 constants.
        return CalculationResult.Session(
            status,
            rateSource,
            null,
            null,
            aggregated ? settings.VatPercent : null,
            lines,
            netto,
            vatAmount,
            brutto);
    }

    private static LineCalculation CalculateLine(
        WorkingLine line,
        CalculationSettings settings,
        string? rateRefusal)
    {
        var quantityRaw = line.Quantity.CurrentRaw;
        var quantityFirstColumn = false;
        // Only text before the first tab counts; for example, "3\t7" parses as 3. The first-column
        // warning is added only if that part parses.
        if (quantityRaw is not null && quantityRaw.Contains('\t'))
        {
            quantityFirstColumn = true;
            quantityRaw = quantityRaw.Split('\t')[0];
        }

        // Quantity allows four fraction digits, while the unit price below allows two.
        var quantity = CysatorNumericContract.Parse(quantityRaw, 4);
        var warning = CombineWarnings(
            string.IsNullOrWhiteSpace(line.Unit.CurrentRaw) ? MissingUnitWarning : null,
            quantityFirstColumn && !quantity.IsMissing && !quantity.IsRefused
                ? QuantityFirstColumnWarning
                : null);

        // Refusal order is rate, missing quantity, invalid quantity, missing unit price, then
        // invalid unit price, and the first failure sets the reason.
        if (rateRefusal is not null)
        {
            return LineCalculation.Refused(line.LineId, rateRefusal, warning);
        }

        if (quantity.IsMissing)
        {
            return LineCalculation.Refused(
                line.LineId,
                MissingQuantityReason,
                warning);
        }

        if (quantity.IsRefused)
        {
            return LineCalculation.Refused(
                line.LineId,
                InvalidQuantityReason,
                warning);
        }

        var unitPrice = CysatorNumericContract.Parse(line.UnitPrice.CurrentRaw, 2);
        if (unitPrice.IsMissing)
        {
            return LineCalculation.Refused(
                line.LineId,
                MissingUnitPriceReason,
                warning);
        }

        if (unitPrice.IsRefused)
        {
            return LineCalculation.Refused(
                line.LineId,
                InvalidUnitPriceReason,
                warning);
        }

        // The product is rounded once to cents, half away from zero; for example, 1.5 × 0.05 =
        // 0.075 becomes 0.08.
        var base_ = CysatorNumericContract.RoundMoney(quantity.Value * unitPrice.Value);
        return LineCalculation.Calculated(
            line.LineId,
            warning,
            base_,
            0,
            0,
            base_,
            0,
            base_);
    }

    private static string? RateRefusal(CalculationSettings settings)
    {
        return DescribeRate(settings.VatPercent, "VAT");
    }

    private static string? DescribeRate(decimal? rate, string name)
    {
        if (rate is null)
        {
            return MissingRateReason(name);
        }

        // Rates must be non-negative with at most two decimals. For example, 19.5 passes, while
        // 19.125 and -1 are refused; 19.500 still passes because the test scales and truncates.
        if (rate.Value < 0 ||
            !CysatorNumericContract.HasAtMostFractionDigits(rate.Value, 2))
        {
            return InvalidRateReason(name);
        }

        return null;
    }

    private static string? CombineWarnings(string? first, string? second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        // When both warnings apply, they are joined with a plus sign into one string.
        return first + "+" + second;
    }
}
