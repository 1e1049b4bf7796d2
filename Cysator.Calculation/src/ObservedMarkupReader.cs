/*
 * Reduces a structural observation to at most one markup rate per code, or a conflict flag, by
 * scanning only Narzuty sections in their listed order. Each section contributes one kind and one
 * wa value. The found and conflict sets decide what Read returns, and Format renders a decimal
 * with at most two decimals and a comma separator.
 */
using System.Globalization;
using Cysator.Domain;

namespace Cysator.Calculation;

// Reads Kp / Z / VAT rates from the observed Narzuty sections: the record kind is the
// second field of `na`, the rate the first field of `wa`. A code seen with two
// different values is a conflict and yields no rate. Any Op record sets OpustPresent.
public static class ObservedMarkupReader
{
    public static ObservedMarkupRates Read(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        var found = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Conflicts are sticky: once a code has two different values, later records of that code
        // are ignored, even ones matching the first value.
        var conflict = new HashSet<string>(StringComparer.Ordinal);
        bool opustPresent = false;

        foreach (var section in observation.Sections)
        {
            if (!CysatorSectionNames.IsNarzuty(section.Name))
            {
                continue;
            }

            // Reset per section so a na or wa never leaks into the next section; if a key repeats
            // inside one section, the last entry wins.
            string? kind = null;
            string? wa = null;
            foreach (var entry in section.Entries)
            {
                if (entry.Key == "na")
                {
                    kind = SecondField(entry.RawValue);
                }
                else if (entry.Key == "wa")
                {
                    wa = entry.RawValue;
                }
            }

            // An Op section only sets the flag; its wa is never read.
            if (kind == "Op")
            {
                opustPresent = true;
                continue;
            }

            if ((kind == "Kp" || kind == "Z" || kind == "V")
                && TryRate(wa, out var rate)
                && !conflict.Contains(kind))
            {
                // Equal repeats keep the rate: Kp 65 then 65 stays 65, while Kp 65 then 70 drops
                // Kp and marks it conflicting.
                if (!found.TryGetValue(kind, out var previous))
                {
                    found[kind] = rate;
                }
                else if (previous != rate)
                {
                    found.Remove(kind);
                    conflict.Add(kind);
                }
            }
        }

        return new ObservedMarkupRates(
            Rate(found, conflict, "Kp"),
            Rate(found, conflict, "Z"),
            Rate(found, conflict, "V"),
            conflict.Contains("Kp"),
            conflict.Contains("Z"),
            conflict.Contains("V"),
            opustPresent);
    }

    public static string Format(decimal value)
    {
        // For example, 12.5m gives 12,5, 8m gives 8 and 7.126m gives 7,13.
        return value.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    private static decimal? Rate(Dictionary<string, decimal> found, HashSet<string> conflict, string code)
    {
        return !conflict.Contains(code) && found.TryGetValue(code, out var rate) ? rate : null;
    }

    private static string? SecondField(string raw)
    {
        // Fields are tab-separated; a value with one field, or a blank second field, yields null.
        var fields = raw.Split('\t');
        if (fields.Length < 2)
        {
            return null;
        }

        string trimmed = fields[1].Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static bool TryRate(string? wa, out decimal rate)
    {
        rate = 0m;
        if (string.IsNullOrEmpty(wa))
        {
            return false;
        }

        var fields = wa.Split('\t');
        // Only the first tab field is parsed, passing 2 as the decimals argument. Missing, refused
        // or negative values give no rate, while zero is accepted.
        CysatorNumericToken token = CysatorNumericContract.Parse(fields[0].Trim(), 2);
        if (token.IsMissing || token.IsRefused || token.Value < 0m)
        {
            return false;
        }

        rate = token.Value;
        return true;
    }
}

public sealed class ObservedMarkupRates
{
    public ObservedMarkupRates(
        decimal? kp,
        decimal? z,
        decimal? vat,
        bool kpConflict,
        bool zConflict,
        bool vatConflict,
        bool opustPresent)
    {
        Kp = kp;
        Z = z;
        Vat = vat;
        KpConflict = kpConflict;
        ZConflict = zConflict;
        VatConflict = vatConflict;
        OpustPresent = opustPresent;
    }

    /// <summary>
    /// Shared instance with no rates, no conflicts and no Op.
    /// </summary>
    public static ObservedMarkupRates None { get; } = new(null, null, null, false, false, false, false);

    public decimal? Kp { get; }

    public decimal? Z { get; }

    public decimal? Vat { get; }

    public bool KpConflict { get; }

    public bool ZConflict { get; }

    public bool VatConflict { get; }

    public bool OpustPresent { get; }
}
