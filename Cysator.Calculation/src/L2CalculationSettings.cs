/*
 * Immutable options for an L2 calculation: optional Kp, Z and VAT percents, unit-cost precision,
 * overhead mode, the ApplyDzialFileOverrides flag, global labor/material/equipment multipliers and
 * three per-index override maps. The constructor checks only the decimal count.
 */
#nullable enable

namespace Cysator.Calculation;

public sealed class L2CalculationSettings
{
    public L2CalculationSettings(decimal? kpPercent, decimal? zPercent, decimal? vatPercent, int unitCostDecimals = 2,
        L2OverheadMode overheadMode = L2OverheadMode.UnitCosts,
        bool applyDzialFileOverrides = true,
        decimal? laborMultiplier = null,
        decimal? materialMultiplier = null,
        decimal? equipmentMultiplier = null,
        IReadOnlyDictionary<int, decimal>? zestPriceOverrides = null,
        IReadOnlyDictionary<int, decimal>? nzOverrides = null,
        IReadOnlyDictionary<int, L2MultiplierOverride>? positionMultipliers = null)
    {
        // Unit costs may carry 2 to 4 decimals. For example, 5 or 1 throws
        // ArgumentOutOfRangeException naming this parameter.
        if (unitCostDecimals < 2 || unitCostDecimals > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(unitCostDecimals));
        }

        KpPercent = kpPercent;
        ZPercent = zPercent;
        VatPercent = vatPercent;
        UnitCostDecimals = unitCostDecimals;
        OverheadMode = overheadMode;
        ApplyDzialFileOverrides = applyDzialFileOverrides;
        LaborMultiplier = laborMultiplier;
        MaterialMultiplier = materialMultiplier;
        EquipmentMultiplier = equipmentMultiplier;
        // Missing override maps become empty dictionaries, so these three properties are never
        // null and callers can look up keys without null checks.
        ZestPriceOverrides = zestPriceOverrides ?? new Dictionary<int, decimal>();
        NzOverrides = nzOverrides ?? new Dictionary<int, decimal>();
        PositionMultipliers = positionMultipliers ?? new Dictionary<int, L2MultiplierOverride>();
    }

    public decimal? KpPercent { get; }

    public decimal? ZPercent { get; }

    public decimal? VatPercent { get; }

    public int UnitCostDecimals { get; }

    public L2OverheadMode OverheadMode { get; }

    public bool ApplyDzialFileOverrides { get; }

    public decimal? LaborMultiplier { get; }

    public decimal? MaterialMultiplier { get; }

    public decimal? EquipmentMultiplier { get; }

    public IReadOnlyDictionary<int, decimal> ZestPriceOverrides { get; }

    public IReadOnlyDictionary<int, decimal> NzOverrides { get; }

    public IReadOnlyDictionary<int, L2MultiplierOverride> PositionMultipliers { get; }
}
