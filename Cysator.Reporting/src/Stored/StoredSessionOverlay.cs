/*
 * Builds a fixed, read-only summary of one calculation result for display. It indexes lines by id,
 * counts passing and refused lines, and sums the direct money of passing lines. For level "L2" it
 * also sums the Kp and Z amounts. VAT, netto and brutto come from the result when present and are
 * derived otherwise. Caption and provenance text are formatted from the result's metadata, and
 * TryLine and LineNetto let callers look up and show values for each line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysator.Calculation;

namespace Cysator.Reporting.Stored;

/// <summary>
/// Non-persistent session overlay from an explicit CYSATOR calculation.
/// Always labelled as not saved.
/// L2 overlay additionally carries Kp/Z session totals; L1 keeps them at zero.
/// </summary>
public sealed class StoredSessionOverlay
{
    public const string Caption = "przeliczone w sesji (CYSATOR-L1 v1) — nie jest zapisane";
    public const string L2Caption = "przeliczone w sesji (CYSATOR-L2 v1) — nie jest zapisane";
    public const string ScopeNote = "Suma linii sesji — nie L3 kosztorysu.";
    public const string StaleNote = "Wynik nieaktualny — przelicz.";
    public const string DifferenceNote = "Różnica = netto sesji (bez VAT) − zapisana wartość pozycji (wa albo ob×cj).";

    public StoredSessionOverlay(CalculationResult result, DateTimeOffset calculatedAt, bool isStale)
    {
        ArgumentNullException.ThrowIfNull(result);
        Result = result;
        CalculatedAt = calculatedAt;
        IsStale = isStale;

        // Capacity is preset to the line count. A duplicate LineId keeps only the last line in the
        // map, but both lines still count toward the totals.
        Dictionary<Guid, LineCalculation> byLine = new(result.Lines.Count);
        decimal direct = 0m;
        int calculated = 0;
        int refused = 0;
        foreach (LineCalculation line in result.Lines)
        {
            byLine[line.LineId] = line;
            if (line.IsRefused)
            {
                refused++;
                continue;
            }

            calculated++;
            // A passing line with a null Direct adds nothing: lines with Direct 10.00, null and
            // one refused give Direct 10.00, calculated 2, refused 1.
            direct += line.Direct ?? 0m;
        }

        Lines = byLine;
        CalculatedCount = calculated;
        RefusedCount = refused;
        // Rounding happens once on the summed total, not on each line.
        Direct = CysatorNumericContract.RoundMoney(direct);

        // L2 overlay also shows Kp/Z as session totals, summed only from passing lines.
        decimal kpTotal = 0m;
        decimal zTotal = 0m;
        // Level is matched as the exact string "L2"; any other value, including "l2", leaves Kp
        // and Z at zero.
        if (Result.Level == "L2")
        {
            foreach (LineCalculation line in result.Lines)
            {
                if (line.IsRefused) continue;

                kpTotal += line.KpAmount ?? 0m;
                zTotal += line.ZAmount ?? 0m;
            }
        }

        KpAmount = CysatorNumericContract.RoundMoney(kpTotal);
        ZAmount = CysatorNumericContract.RoundMoney(zTotal);

        // VAT, netto and brutto come from the calculation result; missing values
        // fall back to zero VAT, the direct total and netto plus VAT.
        VatAmount = result.VatAmount ?? 0m;
        Netto = result.Netto ?? Direct;
        // Example: Netto 100.00 and VAT 23.00 with no Brutto in the result gives 123.00.
        Brutto = result.Brutto ?? CysatorNumericContract.RoundMoney(Netto + VatAmount);
    }

    public CalculationResult Result { get; }
    public DateTimeOffset CalculatedAt { get; }
    public bool IsStale { get; }
    public IReadOnlyDictionary<Guid, LineCalculation> Lines { get; }
    public int CalculatedCount { get; }
    public int RefusedCount { get; }
    /// <summary>Suma B.3 padów sesji (przybliżona suma linii; nie zapis kosztorysu).</summary>
    public decimal Direct { get; }
    public decimal KpAmount { get; }
    public decimal ZAmount { get; }
    public decimal VatAmount { get; }
    public decimal Netto { get; }
    public decimal Brutto { get; }
    /// <summary>
    /// The total counts refused lines too, so 2 refused out of 5 lines reads "odmowy: 2 z 5".
    /// </summary>
    public string RefusalSummary => RefusedCount == 0
        ? "odmowy: 0"
        : $"odmowy: {RefusedCount} z {Result.Lines.Count}";

    public bool IsL2 => Result.Level == "L2";

    public string DisplayCaption
    {
        get => IsL2 ? L2Caption : Caption;
    }

    public string Provenance
    {
        // Joins its segments with "; " in this order: method and version, numeric contract, VAT
        // rate, then either Kp, Z and CjPolicy for L2 or a fixed note, then the invariant-culture
        // timestamp, and the stale note only when IsStale.
        get => $"{Result.MethodId} v{Result.MethodVersion}; {Result.NumericContractId}; VAT {FormatRate(Result.VatPercent)}{(IsL2 ? $"; Kp {FormatRate(Result.KpPercent)}; Z {FormatRate(Result.ZPercent)}; {Result.CjPolicy}" : "; Kp/Z poza L1 (E2-13 B)")}; {CalculatedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}{(IsStale ? $"; {StaleNote}" : string.Empty)}";
    }

    /// <summary>
    /// A null rate prints "brak"; otherwise the value gets Polish number formatting followed by a
    /// percent sign.
    /// </summary>
    public static string FormatRate(decimal? rate)
        => rate is { } ? $"{Polish(rate.Value)}%" : "brak";

    /// <summary>Displayed pad netto = B.3 or B.7 money without recalculating VAT/brutto.</summary>
    public static decimal? LineNetto(LineCalculation line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Null marks a refused line, so it is not mistaken for a real zero netto.
        if (line.IsRefused) return null;
        // VatBase wins when present; otherwise Direct 80, Kp 10 and Z null give 90.00.
        return line.VatBase
            ?? CysatorNumericContract.RoundMoney((line.Direct ?? 0m) + (line.KpAmount ?? 0m) + (line.ZAmount ?? 0m));
    }

    public bool TryLine(Guid? lineId, out LineCalculation line)
    {
        // A null id and an unknown id both return false.
        if (lineId is { } id && Lines.TryGetValue(id, out LineCalculation? found))
        {
            line = found;
            return true;
        }

        // The out value is null on failure, so callers must check the return value before using
        // it.
        line = null!;
        return false;
    }

    private static string Polish(decimal value) => Cysator.Domain.CysatorPolishNumberFormat.Format(value);
}
