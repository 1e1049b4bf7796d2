/*
 * Classifies section names by ordinal, case-sensitive comparison against fixed keywords, and reads
 * the level number of ELEMENT names. Most predicates accept either the exact keyword or the
 * keyword followed by a space and any text, so "POZYCJA 12" matches IsPozycja but "POZYCJAX" does
 * not.
 */
namespace Cysator.Domain;

/// <summary>
/// Section-name classification predicates. Every predicate is a pure ordinal
/// name test: the name equals the keyword exactly, or starts with the keyword
/// followed by a single space.
/// </summary>
public static class CysatorSectionNames
{
    public static bool IsElement(string name) =>
        name == s_element || name.StartsWith(s_element + " ", StringComparison.Ordinal);

    /// <summary>
    /// Returns 1 for any name that does not start with "ELEMENT ", including plain "ELEMENT"; it
    /// does not consult IsElement.
    /// </summary>
    public static int ElementLevel(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!name.StartsWith(s_element + " ", StringComparison.Ordinal))
            return 1;

        var rest = name.AsSpan(s_element.Length + 1);
        var digits = 0;
        // Takes the run of characters up to the first space or tab. "ELEMENT 2 walls" yields 2,
        // while "ELEMENT  2" with two spaces has an empty run and yields 1.
        while (digits < rest.Length && (rest[digits] is not ' ' and not '\t'))
            digits++;
        // Level 1 on any deviation from "ELEMENT <n>": missing digits,
        // non-numeric text, overflow, or n < 1.
        if (digits == 0
            || !int.TryParse(
                rest[..digits],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var level)
            || level < 1)
            return 1;

        return level;
    }

    public static bool IsPozycja(string name) =>
        name == s_pozycja || name.StartsWith(s_pozycja + " ", StringComparison.Ordinal);

    public static bool IsPrzedmiar(string name) =>
        name == s_przedmiar || name.StartsWith(s_przedmiar + " ", StringComparison.Ordinal);

    public static bool IsDodatkowyObmiar(string name) =>
        name == s_dodatkowyObmiar || name.StartsWith(s_dodatkowyObmiar + " ", StringComparison.Ordinal);

    public static bool IsMeasurement(string name) => IsPrzedmiar(name) || IsDodatkowyObmiar(name);

    public static bool IsRmsZest(string name) =>
        name == s_rmsZest || name.StartsWith(s_rmsZest + " ", StringComparison.Ordinal);

    public static bool IsMnoznikiRms(string name) =>
        name == s_mnoznikiRms || name.StartsWith(s_mnoznikiRms + " ", StringComparison.Ordinal);

    /// <summary>
    /// This is only a prefix test with no space required, so it is also true for NARZUTY NORMA
    /// names and for any name that merely begins with NARZUTY.
    /// </summary>
    public static bool IsNarzuty(string name) =>
        name.StartsWith(s_narzuty, StringComparison.Ordinal);

    public static bool IsNarzutyNorma(string name) =>
        name == s_narzutyNorma || name.StartsWith(s_narzutyNorma + " ", StringComparison.Ordinal);

    public static bool IsSumaKontrolna(string name) =>
        name == s_sumaKontrolna || name.StartsWith(s_sumaKontrolna + " ", StringComparison.Ordinal);

    /// <summary>
    /// An RMS ZEST name also starts with "RMS ", so it is excluded first to keep the two kinds
    /// apart.
    /// </summary>
    public static bool IsRmsInput(string name) =>
        !IsRmsZest(name)
        && (name == s_rmsInput || name.StartsWith(s_rmsInput + " ", StringComparison.Ordinal));

    private const string s_element = "ELEMENT", s_pozycja = "POZYCJA",
        s_przedmiar = "PRZEDMIAR", s_rmsZest = "RMS ZEST", s_rmsInput = "RMS",
        s_mnoznikiRms = "MNOŻNIKI RMS", s_narzuty = "NARZUTY",
        s_narzutyNorma = "NARZUTY NORMA", s_sumaKontrolna = "SUMA KONTROLNA",
        s_dodatkowyObmiar = "DODATKOWY OBMIAR";
}
