/*
 * Per-line calculation outcome, created only through three factories because the constructor is
 * private. Refused carries a reason and warning with every amount null. Calculated fills the
 * markup and VAT amounts. CalculatedL2 also fills unit values and labor/material/equipment totals.
 * SessionVatAggregation reads IsRefused and Direct from these objects.
 */
namespace Cysator.Calculation;

public sealed class LineCalculation
{
    /// <summary>
    /// Private constructor; the L2 unit fields and totals default to null, so only CalculatedL2
    /// sets them.
    /// </summary>
    private LineCalculation(
        Guid lineId,
        bool isRefused,
        string? refusalReason,
        string? warning,
        decimal? direct,
        decimal? kpAmount,
        decimal? zAmount,
        decimal? vatBase,
        decimal? vatAmount,
        decimal? lineValue,
        decimal? rj = null,
        decimal? mj = null,
        decimal? sj = null,
        decimal? kpj = null,
        decimal? zj = null,
        decimal? computedUnitPrice = null,
        decimal? laborTotal = null,
        decimal? materialTotal = null,
        decimal? equipmentTotal = null)
    {
        LineId = lineId;
        IsRefused = isRefused;
        RefusalReason = refusalReason;
        Warning = warning;
        Direct = direct;
        KpAmount = kpAmount;
        ZAmount = zAmount;
        VatBase = vatBase;
        VatAmount = vatAmount;
        LineValue = lineValue;
        Rj = rj;
        Mj = mj;
        Sj = sj;
        Kpj = kpj;
        Zj = zj;
        ComputedUnitPrice = computedUnitPrice;
        LaborTotal = laborTotal;
        MaterialTotal = materialTotal;
        EquipmentTotal = equipmentTotal;
    }

    public Guid LineId { get; }

    public bool IsRefused { get; }

    public string? RefusalReason { get; }

    public string? Warning { get; }

    public decimal? Direct { get; }

    public decimal? KpAmount { get; }

    public decimal? ZAmount { get; }

    public decimal? VatBase { get; }

    public decimal? VatAmount { get; }

    public decimal? LineValue { get; }

    public decimal? Rj { get; }

    public decimal? Mj { get; }

    public decimal? Sj { get; }

    public decimal? Kpj { get; }

    public decimal? Zj { get; }

    public decimal? ComputedUnitPrice { get; }

    public decimal? LaborTotal { get; }

    public decimal? MaterialTotal { get; }

    public decimal? EquipmentTotal { get; }

    /// <summary>
    /// All amounts stay null; SessionVatAggregation skips refused lines rather than counting them
    /// as zero.
    /// </summary>
    public static LineCalculation Refused(Guid lineId, string reason, string warning)
    {
        return new LineCalculation(lineId, true, reason, warning, null, null, null, null, null, null);
    }

    /// <summary>
    /// Standard result: the six amounts are set, while the unit values, ComputedUnitPrice and the
    /// three totals stay null.
    /// </summary>
    public static LineCalculation Calculated(
        Guid lineId,
        string warning,
        decimal direct,
        decimal kpAmount,
        decimal zAmount,
        decimal vatBase,
        decimal vatAmount,
        decimal lineValue)
    {
        return new LineCalculation(
            lineId,
            false,
            null,
            warning,
            direct,
            kpAmount,
            zAmount,
            vatBase,
            vatAmount,
            lineValue);
    }

    /// <summary>
    /// lineValue fills Direct, VatBase and LineValue, VatAmount is fixed at 0, and cj becomes
    /// ComputedUnitPrice. Per line, net therefore equals gross. Because SessionVatAggregation sums
    /// Direct, VAT for such lines comes out only at that aggregate step.
    /// </summary>
    public static LineCalculation CalculatedL2(
        Guid lineId,
        string warning,
        decimal rj,
        decimal mj,
        decimal sj,
        decimal kpj,
        decimal zj,
        decimal cj,
        decimal laborTotal,
        decimal materialTotal,
        decimal equipmentTotal,
        decimal kpTotal,
        decimal zTotal,
        decimal lineValue)
    {
        return new LineCalculation(
            lineId,
            false,
            null,
            warning,
            lineValue,
            kpTotal,
            zTotal,
            lineValue,
            0m,
            lineValue,
            rj,
            mj,
            sj,
            kpj,
            zj,
            cj,
            laborTotal,
            materialTotal,
            equipmentTotal);
    }
}
