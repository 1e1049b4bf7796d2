namespace Cysator.Domain;

using System.Globalization;

/// <summary>
/// Strict stored-number probe shared by numeric vector fields: presence,
/// empty value and whole-text decimal shape only.
/// </summary>
public static class CysatorStoredNumberParser
{
    public static CysatorStoredNumberField Parse(string raw, bool keyPresent)
    {
        if (!keyPresent)
        {
            return CysatorStoredNumberField.Missing();
        }

        // A null value has no source key occurrence even when keyPresent is true.
        if (raw is null)
        {
            return CysatorStoredNumberField.Missing();
        }

        // Empty text is Empty, not Unparsed and not zero, as the class contract requires.
        if (raw.Length == 0)
        {
            return new CysatorStoredNumberField(
                raw,
                null,
                CysatorStoredParseStatus.Empty);
        }

        return TryParse(raw, out var value)
            ? new CysatorStoredNumberField(
                raw,
                value,
                CysatorStoredParseStatus.Parsed)
            : new CysatorStoredNumberField(
                raw,
                null,
                CysatorStoredParseStatus.Unparsed);
    }

    // Accepts an optional leading "-", digits, and at most one '.' or ','
    // separator that neither starts nor ends the number. No whitespace,
    // no other sign, no exponent, no grouping.
    public static bool TryParse(string raw, out decimal value)
    {
        value = 0m;
        if (raw.Length == 0)
        {
            return false;
        }

        var i = 0;
        // A lone "-" is rejected; start moves past the sign so "-.5" fails the separator check.
        if (raw[0] == '-')
        {
            if (raw.Length == 1)
            {
                return false;
            }
            i = 1;
        }

        var start = i;
        var separatorIndex = -1;
        for (; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (ch is '.' or ',')
            {
                if (separatorIndex >= 0 || i == start || i == raw.Length - 1)
                {
                    return false;
                }
                separatorIndex = i;
            }
            else if (ch is < '0' or > '9')
            {
                return false;
            }
        }

        // The separator check already passed, so replacing every comma here changes at most one
        // character.
        var normalized = separatorIndex >= 0 && raw[separatorIndex] == ','
            ? raw.Replace(',', '.')
            : raw;

        // The shape was already checked, so these styles only need to allow the sign and the
        // point; for example "-1,25" gives -1.25.
        return decimal.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }
}
