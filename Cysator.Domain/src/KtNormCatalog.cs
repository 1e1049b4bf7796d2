/*
 * Helpers for KT norms: IsCode checks the strict code shape, IsKtPosition gives a looser test that
 * also accepts the calibration publisher tag, and FormatProvenance turns a component note into one
 * display line. The two records hold a KT norm and its components with norms and optional median
 * prices.
 */
using System.Globalization;

namespace Cysator.Domain;

/// <summary>
/// Normy KT: kody w postaci <c>KT-00.000</c> oraz pozycje oznaczone jako normy do kalibracji.
/// </summary>
public static class KtNormCatalog
{
    public const string Kind = "KT";

    /// <summary>Wydawca tagowany dla pozycji z katalogu KT.</summary>
    public const string CalibrationMark = "norma KT – do kalibracji";

    public static bool IsCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // After trimming, the code must be exactly nine characters: "KT-", two digits, a dot and
        // three digits, as in "KT-12.345"; the prefix check is case-sensitive, so "kt-12.345"
        // fails.
        var trimmed = code.Trim();
        if (trimmed.Length != 9 || !trimmed.StartsWith("KT-", StringComparison.Ordinal))
        {
            return false;
        }

        return char.IsAsciiDigit(trimmed[3]) &&
               char.IsAsciiDigit(trimmed[4]) &&
               trimmed[5] == '.' &&
               char.IsAsciiDigit(trimmed[6]) &&
               char.IsAsciiDigit(trimmed[7]) &&
               char.IsAsciiDigit(trimmed[8]);
    }

    /// <summary>
    /// Unlike IsCode, only the prefix is checked, ignoring case, or else the publisher must equal
    /// CalibrationMark exactly; null arguments just fail their test.
    /// </summary>
    public static bool IsKtPosition(string? basisCode, string? publisher)
        => basisCode?.StartsWith("KT-", StringComparison.OrdinalIgnoreCase) == true ||
           string.Equals(publisher, CalibrationMark, StringComparison.Ordinal);

    public static string? FormatProvenance(SharedKnrComponentNote? note)
    {
        if (note is null)
        {
            return null;
        }

        // Parts are added in a fixed order, each trimmed and blank ones skipped, then joined with
        // "; ", so a note with NeedsCompletion and three observations gives "do uzupełnienia;
        // liczba obserwacji: 3".
        var parts = new List<string>();
        if (note.NeedsCompletion)
        {
            parts.Add("do uzupełnienia");
        }

        if (!string.IsNullOrWhiteSpace(note.Confidence))
        {
            parts.Add("pewność: " + note.Confidence.Trim());
        }

        if (!string.IsNullOrWhiteSpace(note.Status))
        {
            parts.Add("status: " + note.Status.Trim());
        }

        if (note.ObservationCount is { } observations)
        {
            parts.Add("liczba obserwacji: " + observations.ToString(CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(note.Source))
        {
            parts.Add(note.Source.Trim());
        }

        if (!string.IsNullOrWhiteSpace(note.Url))
        {
            parts.Add(note.Url.Trim());
        }

        if (!string.IsNullOrWhiteSpace(note.Conversion))
        {
            parts.Add(note.Conversion.Trim());
        }

        // Null when nothing was added, the same as for a null note.
        return parts.Count == 0 ? null : string.Join("; ", parts);
    }
}

/// <summary>Sklad opatrzony nakładem i (gdy dostępna) medianą ceny.</summary>
public sealed record KtQuoteComponent(
    string Type,
    string Name,
    string Unit,
    decimal Norm,
    decimal? MedianPrice);

/// <summary>Norma KT złożona ze składników.</summary>
public sealed record KtQuoteNorm(
    string Code,
    string Description,
    string Unit,
    IReadOnlyList<KtQuoteComponent> Components);
