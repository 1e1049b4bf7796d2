/*
 * Computes a net unit price for a bill line, either from its stored price or by rolling up its
 * R/M/S components through the L2 markup cascade.
 */
using Cysator.Domain;

namespace Cysator.Calculation;

public static class PrzedmiarQuotePricing
{
    public static decimal? TryUnitNet(PrzedmiarBillLine line, PrzedmiarQuoteRates rates, int decimals = 2)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(rates);

        IReadOnlyList<PrzedmiarRmsComponent>? rms = line.Components;
        // Without components, the stored net price is returned unchanged, but only when positive;
        // zero, negative or missing gives null.
        if (rms is null || rms.Count == 0)
        {
            var stored = line.UnitPriceNet;
            if (!stored.HasValue || stored.Value <= 0m)
            {
                return null;
            }

            return stored.Value;
        }

        // One round per component, one per R/M/S group, then the L2 cascade
        // (KZ/KP/Z) and one terminal money round.
        decimal labor = 0m;
        decimal material = 0m;
        decimal equipment = 0m;
        foreach (PrzedmiarRmsComponent component in rms)
        {
            // Each norm times price is rounded before summing; a component whose Type is not R, M
            // or S adds nothing.
            decimal contribution = CysatorNumericContract.RoundUnit(component.Norm * component.PriceNet, decimals);
            switch (component.Type)
            {
                case "R":
                    labor += contribution;
                    break;
                case "M":
                    material += contribution;
                    break;
                case "S":
                    equipment += contribution;
                    break;
            }
        }

        labor = CysatorNumericContract.RoundUnit(labor, decimals);
        material = CysatorNumericContract.RoundUnit(material, decimals);
        equipment = CysatorNumericContract.RoundUnit(equipment, decimals);

        // KZ on M; KP base = R+S; Z base = R+S+KP.
        if (rates.KzPercent > 0m && material > 0m)
        {
            decimal kz = CysatorNumericContract.RoundL2Unit(rates.KzPercent * material / 100m, decimals);
            material = CysatorNumericContract.RoundUnit(material + kz, decimals);
        }

        // Ignoring rounding: with R 100, M 50, S 20, KZ 10%, KP 60% and Z 10%, KZ is 5 so M
        // becomes 55. The base is 120, KP is 72, Z is 19.2 and the result is 266.2.
        decimal baseSum = labor + equipment;
        decimal kp = CysatorNumericContract.RoundL2Unit(rates.KpPercent * baseSum / 100m, decimals);
        decimal z = CysatorNumericContract.RoundL2Unit(rates.ZPercent * (baseSum + kp) / 100m, decimals);
        return CysatorNumericContract.RoundL2Money(labor + material + equipment + kp + z);
    }
}
