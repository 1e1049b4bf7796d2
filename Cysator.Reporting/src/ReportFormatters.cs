using System.Globalization;
using Cysator.Calculation;
using Cysator.Domain;

namespace Cysator.Reporting;

/// <summary>
/// Stampa jednego raportu: identyfikator licencji na pierwszej stronie.
/// </summary>
public static class ReportLicenseMark
{
    /// <summary>Etykieta licencji; "Numer licencji: 123-456-789".</summary>
    public const string Prefix = "Numer licencji: ";

    /// <summary>The printed license line (prefixed), or null for a blank number.</summary>
    public static string? Line(string? licenseNumber)
    {
        // A null, empty or whitespace-only number gives no licence line, and the report then
        // starts with the status.
        if (string.IsNullOrWhiteSpace(licenseNumber))
        {
            return null;
        }

        var trimmed = licenseNumber.Trim();
        // The prefix is added only once. "123-456-789" becomes "Numer licencji: 123-456-789", and
        // input that already carries the prefix is kept as it is after trimming.
        return trimmed.StartsWith(Prefix, StringComparison.Ordinal)
            ? trimmed
            : Prefix + trimmed;
    }
}

/// <summary>
/// Result of rendering one report format.
/// </summary>
public sealed class ReportRenderOutcome
{
    /// <param name="isRendered">Whether content was produced for this format.</param>
    /// <param name="message">Status text when rendered or explaining unavailability.</param>
    private ReportRenderOutcome(bool isRendered, string message, byte[]? content)
    {
        IsRendered = isRendered;
        Message = message;
        Content = content;
    }

    public bool IsRendered { get; }
    public string Message { get; }
    public byte[]? Content { get; }

    public static ReportRenderOutcome NotAvailable(string reason) =>
        new(isRendered: false, reason, content: null);

    public static ReportRenderOutcome Rendered(string text) =>
        new(isRendered: true, text, content: null);

    /// <summary>
    /// Rendered report as a file body.
    /// </summary>
    public static ReportRenderOutcome RenderedFile(string message, byte[] content)
    {
        // A file body must be present. Text-only results from Rendered carry a null Content
        // instead.
        ArgumentNullException.ThrowIfNull(content);
        return new ReportRenderOutcome(isRendered: true, message, content);
    }
}

/// <summary>
/// Builds the applied-on-client session report text from a query-only calculation.
/// </summary>
public static class SessionReportComposer
{
    /// <summary>
    /// Composes the in-session report; per line shows status and status-only warning when present.
    /// </summary>
    public static SessionReport Compose(
        WorkingEstimate working,
        CalculationResult calculation,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(calculation);

        // Working lines and calculated lines are paired by index, so a count mismatch refuses the
        // whole report rather than pairing lines wrongly or reading past the end.
        if (working.Lines.Count != calculation.Lines.Count)
        {
            return new SessionReport(
                "Raport sesji odrzucony: liczba linii wyniku nie zgadza się z kopią roboczą.",
                Array.Empty<string>());
        }

        var lines = new List<string>(working.Lines.Count);
        var refusedCount = 0;
        string? lastHeading = null;
        for (var i = 0; i < working.Lines.Count; i++)
        {
            if (calculation.Lines[i].IsRefused)
            {
                refusedCount++;
            }

            // Group by estimate element: the heading is printed before its first line in walk order.
            var heading = ElementHeading(working.Lines[i], elements);
            // A line with no heading leaves lastHeading unchanged. With sections A, none, A, the
            // heading for A prints only once, but A, B, A prints it twice.
            if (heading is not null && heading != lastHeading)
            {
                lines.Add(heading);
                lastHeading = heading;
            }

            lines.Add(FormatLine(working.Lines[i], calculation.Lines[i], catalogs));
        }

        // Refused lines are counted apart from computed ones. For example, 10 lines with 3 refused
        // report 7 computed and 3 refused.
        var computedCount = working.Lines.Count - refusedCount;
        string status;
        // The "refused" rate source marks a refusal of the whole calculation. Its reason is taken
        // from the first line's refusal and falls back to the status message when there are no
        // lines or no reason.
        if (calculation.RateSource == "refused")
        {
            var reason = calculation.Lines.Count > 0
                ? calculation.Lines[0].RefusalReason ?? calculation.StatusMessage
                : calculation.StatusMessage;
            status = $"{ReasonText(reason)} Nic nie zostało policzone. Brak stawki nie staje się zerem.";
        }
        else if (refusedCount == 0)
        {
            status = $"Przeliczono {computedCount} linii. {EstimateTotals(calculation)} Wynik jest tylko w tej sesji i nie trafia do zapisu. To nie jest L3 kosztorysu.";
        }
        else
        {
            status = $"Przeliczono {computedCount} linii, odmówiono {refusedCount}. {EstimateTotals(calculation)} Wynik jest tylko w tej sesji i nie trafia do zapisu. To nie jest L3 kosztorysu.";
        }

        return new SessionReport(status, lines, ReportLicenseMark.Line(licenseNumber));
    }

    /// <summary>
    /// Full refusal for a structural calculation reason (no stored outcomes).
    /// </summary>
    public static SessionReport Refuse(
        WorkingEstimate working,
        string engineReason,
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        ArgumentNullException.ThrowIfNull(working);
        var reason = ReasonText(engineReason);
        var lines = new List<string>(working.Lines.Count);
        string? lastHeading = null;
        foreach (var line in working.Lines)
        {
            var heading = ElementHeading(line, elements);
            if (heading is not null && heading != lastHeading)
            {
                lines.Add(heading);
                lastHeading = heading;
            }

            lines.Add($"{Prefix(line, catalogs)} — {reason}");
        }

        return new SessionReport(
            $"{reason} Nic nie zostało policzone. Brak stawki nie staje się zerem.",
            lines,
            ReportLicenseMark.Line(licenseNumber));
    }

    private static string FormatLine(
        WorkingLine line,
        LineCalculation calculated,
        IReadOnlyDictionary<int, string>? catalogs)
    {
        var prefix = Prefix(line, catalogs);
        if (calculated.IsRefused)
        {
            // A refused line with no reason falls back to "refused", which has no mapping and so
            // prints as the generic "odmowa".
            var refusedText = $"{prefix} — {ReasonText(calculated.RefusalReason ?? "refused")}";
            return calculated.Warning is null
                ? refusedText
                : refusedText + " — " + ReasonText(calculated.Warning);
        }

        // The full R/M/S/Kp/Z breakdown appears only when a unit price was computed. Otherwise the
        // line shows only the direct quantity × cj value.
        var text = calculated.ComputedUnitPrice is { } unitPrice
            ? $"{prefix} — wartość {Money(calculated.LineValue)}; cj {Money(unitPrice)}; R {Money(calculated.Rj)}; M {Money(calculated.Mj)}; S {Money(calculated.Sj)}; Kp {Money(calculated.KpAmount)}; Z {Money(calculated.ZAmount)}"
            : $"{prefix} — wartość {Money(calculated.LineValue)}; ob×cj {Money(calculated.Direct)}";

        return calculated.Warning is null ? text : text + " — " + ReasonText(calculated.Warning);
    }

    /// <summary>
    /// All three totals must be present. If any of them is null, the totals sentence is left out
    /// entirely instead of printing zeros.
    /// </summary>
    private static string EstimateTotals(CalculationResult calculation) =>
        calculation.Netto is decimal netto
        && calculation.VatAmount is decimal vat
        && calculation.Brutto is decimal brutto
            ? $"Netto {Money(netto)}; VAT {Money(vat)}; brutto {Money(brutto)}."
            : string.Empty;

    /// <summary>
    /// The element heading for a line, looked up by the line's section index; null when the
    /// element is unknown or empty (the section prints without a heading).
    /// </summary>
    private static string? ElementHeading(
        WorkingLine line,
        IReadOnlyDictionary<int, string>? elements)
    {
        // Headings are keyed by the line's section index, the same key the catalog names use in
        // Prefix.
        return elements is not null
            && elements.TryGetValue(line.SourceSectionIndex, out var heading)
            && heading.Length > 0
            ? heading
            : null;
    }

    private static string Prefix(
        WorkingLine line,
        IReadOnlyDictionary<int, string>? catalogs)
    {
        var name = line.Name.CurrentRaw;
        // A null or empty name prints as "bez nazwy", so every line still has a visible target.
        var target = string.IsNullOrEmpty(name) ? "bez nazwy" : name;
        var catalogPrefix = catalogs is not null
            && catalogs.TryGetValue(line.SourceSectionIndex, out var filename)
            && filename.Length > 0
            ? filename + " — "
            : string.Empty;

        // Example output is "Sekcja 3 — Wykop", or with a catalog name it becomes "Sekcja 3 —
        // <catalog> — Wykop".
        return $"Sekcja {line.SourceSectionIndex} — {catalogPrefix}{target}";
    }

    /// <summary>
    /// Invariant formatting with the dot swapped for a comma gives a fixed Polish-style decimal
    /// with no grouping, so 1234.5 prints as "1234,50". A null value prints as "0,00".
    /// </summary>
    private static string Money(decimal? value) =>
        (value ?? 0m)
        .ToString("0.00", CultureInfo.InvariantCulture)
        .Replace('.', ',');

    /// <summary>
    /// Public mapping of engine (line-aggregator) reasons → PL ogólny copy.
    /// </summary>
    public static string FormatReason(string reason) => ReasonText(reason);

    /// <summary>
    /// Maps every known engine reason, including aggregator reasons, to a short PL sentence;
    /// unknown reasons map to a generic refusal.
    /// </summary>
    private static string ReasonText(string? reason)
    {
        // Matching is exact and ordinal against the engine's English text. If the engine rewords a
        // reason, it falls through to the generic "odmowa".
        if (reason == "Quantity is missing.")
        {
            return "odmowa: brak obmiaru";
        }

        if (reason == "Quantity is not a valid CYSATOR-NUM-01 number.")
        {
            return "odmowa: obmiar spoza kontraktu liczbowego";
        }

        if (reason == "Unit price is missing.")
        {
            return "odmowa: brak cj";
        }

        if (reason == "Unit price is not a valid CYSATOR-NUM-01 number.")
        {
            return "odmowa: cj spoza kontraktu liczbowego";
        }

        if (reason == "Unit is missing.")
        {
            return "ostrzeżenie: brak jm";
        }

        if (reason == "Quantity uses only the column before the first tab.")
        {
            return "obmiar: policzona pierwsza kolumna, reszta pola nie wchodzi do liczenia";
        }

        // This covers both warnings joined by "+" in this order. The reverse order, or any other
        // combination, falls through to the generic "odmowa".
        if (reason == "Unit is missing.+Quantity uses only the column before the first tab.")
        {
            return "ostrzeżenie: brak jm — obmiar: policzona pierwsza kolumna, reszta pola nie wchodzi do liczenia";
        }

        // Aggregator reasons.
        if (reason == L1CalculationEngine.MissingRateReason("Kp"))
        {
            return "odmowa: brak stawki Kp";
        }

        if (reason == L1CalculationEngine.MissingRateReason("Z"))
        {
            return "odmowa: brak stawki Z";
        }

        if (reason == L1CalculationEngine.MissingRateReason("VAT"))
        {
            return "odmowa: brak stawki VAT";
        }

        if (reason == L1CalculationEngine.InvalidRateReason("Kp"))
        {
            return "odmowa: stawka Kp spoza kontraktu liczbowego";
        }

        if (reason == L1CalculationEngine.InvalidRateReason("Z"))
        {
            return "odmowa: stawka Z spoza kontraktu liczbowego";
        }

        if (reason == L1CalculationEngine.InvalidRateReason("VAT"))
        {
            return "odmowa: stawka VAT spoza kontraktu liczbowego";
        }

        if (reason == "Position has no RMS inputs and is not an own-price (cjw) line.")
        {
            return "odmowa: brak nakładów RMS i nie jest to cena własna (cjw)";
        }

        if (reason == "Readonly position was not found for the working line.")
        {
            return "odmowa: brak pozycji podglądu dla linii roboczej";
        }

        if (reason == "Resource price (ZEST ce) is missing.")
        {
            return "odmowa: brak ceny ZEST (ce)";
        }

        if (reason == "Resource price is not a valid CYSATOR-NUM-01 number.")
        {
            return "odmowa: cena ZEST spoza kontraktu liczbowego";
        }

        if (reason == "Resource norm (nz) is missing.")
        {
            return "odmowa: brak normy nz";
        }

        if (reason == "Resource norm is not a valid number or arithmetic expression.")
        {
            return "odmowa: norma nz nie jest liczbą ani wyrażeniem";
        }

        if (reason == "Resource type (R/M/S) is missing.")
        {
            return "odmowa: brak typu nakładu R/M/S";
        }

        if (reason == "Own-price (cjw) line is missing stored cj.")
        {
            return "odmowa: cena własna (cjw) bez cj";
        }

        return "odmowa";
    }
}
