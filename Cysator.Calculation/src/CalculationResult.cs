/*
 * Holds the immutable outcome of one calculation run, along with the settings an engine reads.
 * Results are built only through the Session factory. Session checks the required arguments,
 * copies the line list into an array, and fills any omitted method identity fields from the L1
 * engine constants. IsImplemented, L3Allowed and Durability are fixed for every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cysator.Calculation;

public sealed class CalculationResult
{
    /// <summary>
    /// Private, so every instance goes through Session and its null checks.
    /// </summary>
    private CalculationResult(
        string statusMessage,
        string rateSource,
        decimal? kpPercent,
        decimal? zPercent,
        decimal? vatPercent,
        IReadOnlyList<LineCalculation> lines,
        decimal? netto,
        decimal? vatAmount,
        decimal? brutto,
        string methodId,
        int methodVersion,
        string level,
        string cjPolicy,
        bool l2Allowed)
    {
        StatusMessage = statusMessage;
        RateSource = rateSource;
        KpPercent = kpPercent;
        ZPercent = zPercent;
        VatPercent = vatPercent;
        Lines = lines;
        Netto = netto;
        VatAmount = vatAmount;
        Brutto = brutto;
        MethodId = methodId;
        MethodVersion = methodVersion;
        Level = level;
        CjPolicy = cjPolicy;
        L2Allowed = l2Allowed;
    }

    public bool IsImplemented => true;
    public string StatusMessage { get; }
    public string MethodId { get; }
    public int MethodVersion { get; }
    /// <summary>
    /// Read from the numeric contract rather than stored, so every result reports the same contract
    /// identifier.
    /// </summary>
    public string NumericContractId => CysatorNumericContract.Id;
    public string Level { get; }
    public bool L2Allowed { get; }
    public bool L3Allowed => false;
    public string Durability => "ephemeral_session";
    public string CjPolicy { get; }
    public string RateSource { get; }
    public decimal? KpPercent { get; }
    public decimal? ZPercent { get; }
    public decimal? VatPercent { get; }
    public IReadOnlyList<LineCalculation> Lines { get; }
    public decimal? Netto { get; }
    public decimal? VatAmount { get; }
    public decimal? Brutto { get; }

    /// <summary>
    /// Netto, VatAmount and Brutto stay null unless passed, and the L1 engine passes them only when
    /// the VAT rate was accepted. Null method fields fall back to the L1CalculationEngine
    /// constants; for example, omitting methodVersion yields 1.
    /// </summary>
    public static CalculationResult Session(
        string statusMessage,
        string rateSource,
        decimal? kpPercent,
        decimal? zPercent,
        decimal? vatPercent,
        IReadOnlyList<LineCalculation> lines,
        decimal? netto = null,
        decimal? vatAmount = null,
        decimal? brutto = null,
        string? methodId = null,
        int? methodVersion = null,
        string? level = null,
        string? cjPolicy = null,
        bool l2Allowed = false)
    {
        ArgumentNullException.ThrowIfNull(statusMessage);
        ArgumentNullException.ThrowIfNull(rateSource);
        ArgumentNullException.ThrowIfNull(lines);
        // ToArray copies the caller's list into a new array, so later changes to the source list
        // do not alter Lines.
        return new CalculationResult(
            statusMessage,
            rateSource,
            kpPercent,
            zPercent,
            vatPercent,
            lines.ToArray(),
            netto,
            vatAmount,
            brutto,
            methodId ?? L1CalculationEngine.MethodId,
            methodVersion ?? L1CalculationEngine.MethodVersion,
            level ?? L1CalculationEngine.Level,
            cjPolicy ?? L1CalculationEngine.CjPolicy,
            l2Allowed);
    }
}

/// <summary>
/// Carries the rate percentages an engine reads; the L1 engine uses only VatPercent.
/// </summary>
public sealed class CalculationSettings
{
    /// <summary>
    /// VAT-only settings, with KP and Z left null.
    /// </summary>
    public CalculationSettings(decimal? vatPercent)
        : this(null, null, vatPercent)
    {
    }

    public CalculationSettings(decimal? kpPercent, decimal? zPercent, decimal? vatPercent)
    {
        KpPercent = kpPercent;
        ZPercent = zPercent;
        VatPercent = vatPercent;
    }

    public decimal? KpPercent { get; }
    public decimal? ZPercent { get; }
    public decimal? VatPercent { get; }
}
