/*
 * Builds the Polish tooltip texts for values read from a file. Parse states and field keys map to
 * phrases and captions, and these combine into per-field lines. Resource tooltips are multi-line
 * blocks in which blank values read as missing.
 */
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Teksty tooltipów podglądu — spójne i czytelne dla użytkownika.</summary>
public static class StoredPreviewTooltip
{
    /// <summary>
    /// Any status outside the five listed ones gets a generic phrase instead of an exception.
    /// </summary>
    public static string FormatStatus(CysatorStoredParseStatus status) => status switch
    {
        CysatorStoredParseStatus.Parsed => "odczytano z pliku",
        CysatorStoredParseStatus.Missing => "brak w pliku",
        CysatorStoredParseStatus.Blank => "puste pole",
        CysatorStoredParseStatus.Invalid => "nie udało się odczytać liczby",
        CysatorStoredParseStatus.Partial => "odczyt niepełny",
        _ => "stan nieznany",
    };

    /// <summary>
    /// Keys without a caption are shown as the key itself.
    /// </summary>
    public static string FormatFieldCaption(string key) => key switch
    {
        "nz" => "Norma",
        "il" => "Ilość",
        "ce" => "Cena jedn.",
        "wa" => "Wartość",
        "wb" => "Wartość (wb)",
        "wn" => "Narzut",
        "kn" => "Koszty R/M/S",
        "kj" => "Koszty jedn.",
        "pd" => "Podstawa",
        "wyrażenie" => "Wyrażenie",
        _ => key,
    };

    public static string FormatField(string key, CysatorStoredParseStatus status) =>
        $"{FormatFieldCaption(key)}: {FormatStatus(status)}";

    /// <summary>
    /// Example: (("il", Parsed), ("ce", Missing)) gives "Ilość: odczytano z pliku; Cena jedn.: brak
    /// w pliku"; no parts give an empty string.
    /// </summary>
    public static string FormatFields(params (string Key, CysatorStoredParseStatus Status)[] parts) =>
        string.Join("; ", parts.Select(p => FormatField(p.Key, p.Status)));

    public static string FormatResourceValueSource(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
            return "brak wartości w pliku";

        // The match is ordinal and case-sensitive. A note containing either marker is replaced by
        // a fixed explanation, and any other note is returned unchanged.
        if (note.Contains("nie il", StringComparison.Ordinal) ||
            note.Contains("RMS", StringComparison.Ordinal))
        {
            return "zapisana w pliku jako kwota nakładu, nie ilość × cena";
        }

        return note;
    }

    public static string FormatResource(
        string? name,
        string normText,
        string priceText,
        string quantityText,
        string valueText,
        string valueSource,
        string extra = "")
    {
        // The name and extra lines appear only when non-blank and are trimmed. The four value
        // lines are always present, with blanks shown as "brak", and lines are joined with a bare
        // newline.
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(name))
            lines.Add(name.Trim());

        lines.Add($"Norma: {DisplayOrMissing(normText)}");
        lines.Add($"Cena jedn.: {DisplayOrMissing(priceText)}");
        lines.Add($"Ilość: {DisplayOrMissing(quantityText)}");
        lines.Add($"Wartość: {DisplayOrMissing(valueText)} — {valueSource}");

        if (!string.IsNullOrWhiteSpace(extra))
            lines.Add(extra.Trim());

        return string.Join("\n", lines);
    }

    private static string DisplayOrMissing(string text) =>
        string.IsNullOrWhiteSpace(text) ? "brak" : text.Trim();
}
