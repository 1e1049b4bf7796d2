using System;
using System.Globalization;

namespace Cysator.Calculation;

/// <summary>
/// CYSATOR-NUM-01: exact decimal parsing and deterministic rounding for calculation paths.
/// Invariant culture; decimal-first; round half away from zero; no float/double in calculation.
/// </summary>
public static class CysatorNumericContract
{
    public const string Id = "CYSATOR-NUM-01";

    /// <summary>
    /// Parses a user token: no whitespace (spaces or NBSP); single comma or period as decimal point;
    /// no signs, scientific notation or multiple decimal points.
    /// </summary>
    /// <param name="maxFractionDigits">Max digits after the decimal point (e.g. 2 for money; 4 only for quantity/unit price columns).</param>
    public static CysatorNumericToken Parse(string raw, int maxFractionDigits = 4)
    {
        if (maxFractionDigits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxFractionDigits));
        }

        // Null and empty both mean missing, but whitespace-only text is refused, not missing, by
        // the loop below.
        if (raw is null || raw.Length == 0)
        {
            return CysatorNumericToken.Missing();
        }

        var decimalSeparatorIndex = -1;
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            // Any whitespace refuses the whole token, including leading or trailing spaces and the
            // no-break space, so input is never trimmed.
            if (char.IsWhiteSpace(c))
            {
                return CysatorNumericToken.Refused();
            }

            if (c is ',' or '.')
            {
                if (decimalSeparatorIndex >= 0)
                {
                    return CysatorNumericToken.Refused();
                }

                decimalSeparatorIndex = i;
                continue;
            }

            if (c is < '0' or > '9')
            {
                return CysatorNumericToken.Refused();
            }
        }

        // ".9" or "9."
        if (decimalSeparatorIndex == 0 || decimalSeparatorIndex == raw.Length - 1)
        {
            return CysatorNumericToken.Refused();
        }

        // Example: "12,345" has the separator at index 2 and length 6, so 6 - 2 - 1 = 3 fraction
        // digits, which is refused when maxFractionDigits is 2.
        var fractionDigits = decimalSeparatorIndex < 0 ? 0 : raw.Length - decimalSeparatorIndex - 1;
        if (fractionDigits > maxFractionDigits)
        {
            return CysatorNumericToken.Refused();
        }

        // Only a comma needs replacing, because the invariant culture reads only a period as the
        // decimal point; the scan above guarantees there is at most one separator.
        var normalized = decimalSeparatorIndex >= 0 && raw[decimalSeparatorIndex] == ','
            ? raw.Replace(',', '.')
            : raw;

        // AllowDecimalPoint alone keeps signs, thousands separators and exponents out, matching
        // the character scan; overlong digit strings still fail here and are refused.
        if (!decimal.TryParse(
                normalized,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return CysatorNumericToken.Refused();
        }

        return CysatorNumericToken.Ok(value);
    }

    /// <summary>True when value has no more than <paramref name="digits"/> places after scaling by 10^<paramref name="digits"/> (decimal scale / trailing-zero tolerance).</summary>
    public static bool HasAtMostFractionDigits(decimal value, int digits)
    {
        if (digits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(digits));
        }

        // Builds 10^digits exactly in decimal; for example digits 2 with 12.345 gives 1234.5,
        // which is not whole, so the check fails.
        var pow = 1m;
        for (var i = 0; i < digits; i++)
        {
            pow *= 10m;
        }

        var scaled = value * pow;
        // Trailing zeros do not count: 7.500 scaled by 100 is 750.0, which equals its truncation.
        return scaled == decimal.Truncate(scaled);
    }

    /// <summary>Round half away from zero (final cent rounding).</summary>
    public static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Final unit quantity rounding (2–4 decimals, half away from zero).</summary>
    public static decimal RoundUnit(decimal value, int decimals)
    {
        // Unit rounding is limited to 2 to 4 places; anything else throws instead of being
        // clamped.
        if (decimals is < 2 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        return decimal.Round(value, decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>COMPRESSION L2: round half away from zero to 2 decimals.</summary>
    public static decimal RoundL2Money(decimal value) =>
        RoundL2(value, 2);

    /// <summary>COMPRESSION L2: allowed quantity/unit model; same rounding mode as money; respects digits bound.</summary>
    public static decimal RoundL2Unit(decimal value, int decimals)
    {
        if (decimals is < 2 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        return RoundL2(value, decimals);
    }

    private static decimal RoundL2(decimal value, int decimals) =>
        decimal.Round(value, decimals, MidpointRounding.AwayFromZero);

    public static int CountFractionDigits(decimal value)
    {
        // Counts the scale as stored, so trailing zeros count: 1.50m gives 2 and 1.5m gives 1.
        var text = value.ToString(CultureInfo.InvariantCulture);
        var dot = text.IndexOf('.');
        return dot < 0 ? 0 : text.Length - dot - 1;
    }
}

public readonly struct CysatorNumericToken
{
    private CysatorNumericToken(bool isMissing, bool isRefused, decimal value)
    {
        IsMissing = isMissing;
        IsRefused = isRefused;
        Value = value;
    }

    public bool IsMissing { get; }
    public bool IsRefused { get; }
    public decimal Value { get; }

    /// <summary>
    /// Missing and refused tokens both carry Value 0, so callers must check the flags before using
    /// Value.
    /// </summary>
    public static CysatorNumericToken Missing() => new(isMissing: true, isRefused: false, value: 0);
    public static CysatorNumericToken Refused() => new(isMissing: false, isRefused: true, value: 0);
    public static CysatorNumericToken Ok(decimal value) => new(isMissing: false, isRefused: false, value: value);
}
