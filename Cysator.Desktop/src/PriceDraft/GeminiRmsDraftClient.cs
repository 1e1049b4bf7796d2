/*
 * Asks the Gemini interactions API, with web search enabled, for up to six labour, material and
 * equipment price lines for one cost-estimate position, and turns the reply into an RmsPriceDraft.
 * SearchAsync builds a Polish prompt that demands a strict JSON answer and posts it. On success,
 * GeminiInteractionText.Read pulls the model's text out of the body, and RmsPriceDraftParser.Parse
 * interprets it. Read prefers text from model_output steps and falls back to a top-level
 * output_text field.
 */
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

public sealed class GeminiRmsDraftClient(HttpClient http)
{
    public const string Model = "gemini-3.8-flash";

    /// <summary>
    /// Network errors and cancellation from SendAsync are not caught here and reach the caller;
    /// only a non-success HTTP status becomes an empty draft.
    /// </summary>
    public async Task<RmsPriceDraft> SearchAsync(string apiKey, string positionName, string unit,
        string requestedKind, CancellationToken cancellationToken)
    {
        // For positionName "  Tynk ", unit "m2" and requestedKind "X", the prompt starts "Pozycja
        // kosztorysu: Tynk jednostka: m2." and skips the requested-kind sentence, because only R,
        // M or S adds it; the google_search tool lets the model look up live offers.
        var request = new
        {
            model = Model,
            input = "Pozycja kosztorysu: " + positionName.Trim() +
                    (string.IsNullOrWhiteSpace(unit) ? "" : " jednostka: " + unit.Trim()) +
                    "." + (requestedKind is "R" or "M" or "S"
                        ? " Szukany nakład: " + requestedKind + "."
                        : string.Empty) +
                    " Podaj do 6 nakładów RMS (R robocizna, M materiał, S sprzęt) z publiczną ceną netto w PLN, bez VAT. " +
                    "To koszt własny pozycji: prawdziwe R, M i S. Nie dopasowuj cen do założonej sumy. Nie wliczaj w cenę narzutów Kp i Z ani marży. " +
                    "R bierz tylko z faktury, przetargu albo oferty ze stawką roboczogodziny do rozliczenia. Ogłoszenie z płacą pracownika nie jest R. Normy godzin nie wymyślaj. " +
                    "M to aktualna cena zakupu netto za jednostkę pozycji, bez ukrytego narzutu. Odpad dolicz tylko gdy źródło go podaje. Nie doliczaj procentu zakupu ani transportu, którego nie ma w ofercie. " +
                    "S to realny najem albo stawka zastąpienia z oferty. Gdy rynek sprzedaje dzień albo ryczałt, podaj tę jednostkę i nie rozbijaj jej na godziny. " +
                    "Każda linia musi mieć adres https oferty sklepu, przetargu albo faktury. " +
                    "Nie używaj Intercenbud, Sekocenbud, Athenasoft, Norma, KNR ani Kobra. Nie wymyślaj nakładów z katalogów i nie przenoś ilości między pozycjami. Gdy nie ma oferty, zwróć pustą listę. " +
                    "Dodaj amount tylko gdy karta towaru podaje ilość na 1 jednostkę pozycji. Gdy cena jest już za tę jednostkę, amount=1. Inaczej pomiń amount. Odpowiedź wyłącznie JSON: " +
                    "{\"lines\":[{\"kind\":\"M\",\"name\":\"\",\"unit\":\"szt\",\"unitPriceNet\":1.0,\"amount\":1,\"url\":\"https://\",\"title\":\"\"}]}",
        tools = new object[] { new { type = "google_search" } }
    };
        var json = JsonSerializer.Serialize(request);
        using var message = new HttpRequestMessage(HttpMethod.Post,
            "https://generativelanguage.googleapis.com/v1beta/interactions");
        // The key is trimmed so that surrounding whitespace is not sent in the header.
        message.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey.Trim());
        message.Headers.TryAddWithoutValidation("Api-Revision", "2026-05-20");
        message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(message, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is read before the status check but used only on success; a failure returns an
        // empty draft whose message carries the numeric status, for example 429.
        if (!response.IsSuccessStatusCode)
            return RmsPriceDraft.Empty("Gemini nie odpowiedział (" + ((int)response.StatusCode) + ").");
        var text = GeminiInteractionText.Read(responseJson);
        return RmsPriceDraftParser.Parse(text);
    }
}

public static class GeminiInteractionText
{
    /// <summary>
    /// Returns the model's text from an interactions response, or an empty string for blank or
    /// malformed JSON.
    /// </summary>
    public static string Read(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson)) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            var builder = new StringBuilder();
            // Only steps whose type is exactly "model_output" contribute. For example, a thought
            // step plus a model_output step with two text parts yields those two texts, each
            // followed by a newline.
            if (root.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
                foreach (var step in steps.EnumerateArray())
                    if (step.TryGetProperty("type", out var type)
                        && type.ValueKind == JsonValueKind.String
                        && string.Equals(type.GetString(), "model_output", StringComparison.Ordinal)
                        && step.TryGetProperty("content", out var content))
                    {
                        AppendText(content, builder);
                    }
            // output_text is used only when no step text was collected, so step content wins when
            // both are present.
            if (builder.Length == 0
                && root.TryGetProperty("output_text", out var outputText)
                && outputText.ValueKind == JsonValueKind.String)
            {
                builder.Append(outputText.GetString());
            }
            return builder.ToString();
        }
        catch (JsonException)
        {
            // Only JSON parse errors are absorbed here; the caller passes the resulting empty
            // string to the parser like any other text.
            return string.Empty;
        }
    }

    /// <summary>
    /// Walks arrays recursively and appends the string text field of each object part; other parts
    /// are skipped.
    /// </summary>
    private static void AppendText(JsonElement content, StringBuilder builder)
    {
        if (content.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in content.EnumerateArray()) AppendText(item, builder);
            return;
        }
        if (content.ValueKind == JsonValueKind.Object
            && content.TryGetProperty("text", out var text)
            && text.ValueKind == JsonValueKind.String)
        {
            builder.AppendLine(text.GetString());
        }
    }
}
