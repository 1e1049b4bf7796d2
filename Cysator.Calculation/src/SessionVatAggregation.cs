/*
 * Sums Direct over non-refused lines, with a null Direct counting as zero. It rounds that net once
 * and then takes VAT and gross from the rounded net, so VAT is charged on the total rather than
 * per line.
 */
using Cysator.Domain;

namespace Cysator.Calculation;

public static class SessionVatAggregation
{
    public static void Apply(
        IReadOnlyList<LineCalculation> lines,
        decimal vatPercent,
        out decimal netto,
        out decimal vatAmount,
        out decimal brutto)
    {
        ArgumentNullException.ThrowIfNull(lines);

        decimal rawNetto = 0m;
        foreach (LineCalculation line in lines)
        {
            if (!line.IsRefused)
            {
                rawNetto += line.Direct ?? 0m;
            }
        }

        netto = CysatorNumericContract.RoundMoney(rawNetto);
        vatAmount = CysatorNumericContract.RoundMoney(netto * vatPercent / 100m);
        brutto = CysatorNumericContract.RoundMoney(netto + vatAmount);
    }
}
