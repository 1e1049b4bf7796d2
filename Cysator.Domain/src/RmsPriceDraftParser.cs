/*
 * Turns a model's free-text answer into a price draft. Parse cuts out the text from the first '{'
 * to the last '}', parses it as JSON and passes each entry of the "lines" array to TryLine. It
 * stops once MaxLines entries are accepted, then DropBulkPrices removes bulk offers and price
 * outliers. A bad entry only raises the skipped count. An empty draft with a reason comes back
 * only for a blank answer, missing braces, malformed JSON or a missing "lines" array.
 */
using System.Text.Json;

namespace Cysator.Domain;

/// Wydobywa listę szkiców z odpowiedzi modelu. Tolerancyjne: cokolwiek
/// niepoprawnego jest POMIJANE, nigdy nie psuje reszty listy.
public static class RmsPriceDraftParser
{
    /// <summary>
    /// Used as the whole note when lines remain, and appended to the empty-list message otherwise.
    /// </summary>
    public const string DraftNote =
        "Szkic z publicznych ofert. Nie zapisuje cennika na sprzedaż i nie kopiuje katalogów.";

    /// <summary>
    /// Counts accepted lines, not entries read; entries after the eighth accepted one are neither
    /// parsed nor counted as skipped.
    /// </summary>
    private const int MaxLines = 8;
    /// <summary>
    /// Example: if the cheapest line for a kind and unit costs 5.00, prices above 50.00 are dropped
    /// and exactly 50.00 stays.
    /// </summary>
    private const decimal BulkFloorMultiplier = 10m;

    /// Znaczniki pakietów zbiorczych (paleta, pakiet...). Pakiet to nie cena
    /// jednostki — taki rekord odsuwa medianę, więc odpada zawsze.
    private static readonly string[] BulkMarkers = ["paleta", "palet", "opakowanie zbiorcze", "pakiet"];

    public static RmsPriceDraft Parse(string modelText)
    {
        if (string.IsNullOrWhiteSpace(modelText))
        {
            return RmsPriceDraft.Empty("Brak odpowiedzi.");
        }

        var json = ExtractJson(modelText);
        if (json is null)
        {
            return RmsPriceDraft.Empty("Odpowiedź nie zawiera JSON.");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return RmsPriceDraft.Empty("Odpowiedź nie jest poprawnym JSON.");
        }

        using (document)
        {
            // A "lines" value that is an object, string or null is treated the same as a missing
            // key.
            if (!document.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            {
                return RmsPriceDraft.Empty("Brak listy lines.");
            }

            var accepted = new List<RmsDraftLine>();
            var skipped = 0;
            foreach (var line in lines.EnumerateArray())
            {
                if (TryLine(line, out var draft))
                {
                    accepted.Add(draft!);
                }
                else
                {
                    skipped++;
                }

                // Checked after every entry, so the loop ends as soon as the cap is reached.
                if (accepted.Count == MaxLines)
                {
                    break;
                }
            }

            // Runs after the cap, so the final list can hold fewer than eight lines even if more
            // valid entries followed.
            skipped += DropBulkPrices(accepted);

            var note = accepted.Count == 0
                ? $"Brak publicznej oferty, którą wolno pokazać. {DraftNote}"
                : DraftNote;
            return new RmsPriceDraft(accepted, skipped, note);
        }
    }

    /// Pakiet zbiorczy (paleta, opakowanie zbiorcze) jest wpisem sklepu
    /// internetowego, nie cenownika jednostki — w statystyce odsuwa medianę od
    /// rynku.
    /// Druga linia: oprócz znacznika tekstowego odpada cena powyżej 10× minimum
    /// tej samej pozycji i jednostki.
    private static int DropBulkPrices(List<RmsDraftLine> lines)
    {
        var before = lines.Count;
        lines.RemoveAll(line => BulkMarkers.Any(marker =>
            line.Name.Contains(marker, StringComparison.OrdinalIgnoreCase)
            || line.SourceTitle.Contains(marker, StringComparison.OrdinalIgnoreCase)
            || line.SourceUrl.Contains(marker, StringComparison.OrdinalIgnoreCase)));
        // Built after marker removal, so a pallet price cannot set the floor; "m2" and "M2" share
        // one group.
        var floors = lines
            .GroupBy(line => (line.Kind, Unit: line.Unit.ToUpperInvariant()))
            .ToDictionary(group => group.Key, group => group.Min(line => line.UnitPriceNet));
        // Every lookup finds its key because the floors were built from this same list.
        lines.RemoveAll(line =>
            line.UnitPriceNet > floors[(line.Kind, Unit: line.Unit.ToUpperInvariant())] * BulkFloorMultiplier);
        return before - lines.Count;
    }

    private static bool TryLine(JsonElement line, out RmsDraftLine? draft)
    {
        draft = null;
        if (line.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!Enum.TryParse<RmsDraftKind>(ReadString(line, "kind"), ignoreCase: true, out var kind))
        {
            return false;
        }

        var name = ReadString(line, "name");
        var unit = ReadString(line, "unit");
        var title = ReadString(line, "title");
        var url = ReadString(line, "url");
        // Title may be empty, but name, unit and an allowed URL are required; the stored source is
        // source.AbsoluteUri from the policy, not the raw string.
        if (name.Length == 0 || unit.Length == 0 || !PublicOfferHostPolicy.TryAllow(url, out var source))
        {
            return false;
        }

        // A price given as a JSON string such as "12.5" is rejected, as are zero and negative
        // values.
        if (!line.TryGetProperty("unitPriceNet", out var priceElement)
            || priceElement.ValueKind != JsonValueKind.Number
            || !priceElement.TryGetDecimal(out var price)
            || price <= 0m)
        {
            return false;
        }

        // An amount outside (0, 10000] or of the wrong type becomes null without rejecting the
        // line.
        decimal? amount = null;
        if (line.TryGetProperty("amount", out var amountElement)
            && amountElement.ValueKind == JsonValueKind.Number
            && amountElement.TryGetDecimal(out var parsedAmount)
            && parsedAmount > 0m
            && parsedAmount <= 10000m)
        {
            amount = parsedAmount;
        }

        draft = new RmsDraftLine(
            kind,
            name,
            unit,
            price,
            source.AbsoluteUri,
            title,
            amount);
        return true;
    }

    /// <summary>
    /// A missing or non-string value gives an empty string, and trimming makes a whitespace-only
    /// name count as missing.
    /// </summary>
    private static string ReadString(JsonElement line, string name) =>
        line.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? (element.GetString() ?? string.Empty).Trim()
            : string.Empty;

    /// Odcina ewentualny prefiks/sufiks poza obiektem — np. znaczniki ```json.
    private static string? ExtractJson(string text)
    {
        // Example: "```json {\"lines\":[]} ```" yields "{\"lines\":[]}"; text between two separate
        // objects is kept, and JsonDocument.Parse then rejects it.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }
}
