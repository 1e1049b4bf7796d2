/*
 * Finds the VAT rate of a public proceeding by its name. It tries the price server first, then the
 * user's xAI key, then the Gemini key. Each AI request sends the same prompt, which asks for a
 * JSON answer holding a rate or null, and QuoteVatHint.FromAiJson reads each reply. A null from
 * one source moves on to the next, and the Gemini result is returned as it is because nothing
 * follows it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Cysator.Desktop.PriceDraft;

public static class QuoteVatLookup
{
    public const string Tail =
        " Znajdź w publicznej SWZ albo we wzorze umowy stawkę VAT tej wyceny. "
        + "Nie zgaduj z rodzaju robót. Gdy procentu nie ma w dokumencie, rate ma być null. "
        + "Odpowiedź wyłącznie JSON: {\"rate\":8} albo {\"rate\":null}.";

    /// <summary>
    /// The name is trimmed and joined with Tail; a null name throws.
    /// </summary>
    public static string Prompt(string name) => "Postępowanie: " + name.Trim() + "." + Tail;

    public static async Task<decimal?> FindAsync(
        HttpClient http,
        PublicOfferSearch.ServerCall? server,
        string proceedingName,
        CancellationToken cancellationToken)
    {
        // This is the same readiness test as PublicOfferSearch.ServerReady, written out again, so
        // both must be changed together for the two searches to agree.
        if (server is { } s
            && s.Settings.IsEnabled
            && !Cysator.Domain.SharedPriceListSecrets.LooksLikeServiceRoleKey(s.Settings.AnonKey)
            && !string.IsNullOrWhiteSpace(s.AccessToken)
            && s.DeviceHash.Length == 64)
        {
            var viaServer = await KosztoPriceSearch.SuggestVatAsync(
                http, s.Settings, s.AccessToken, s.DeviceHash,
                proceedingName, cancellationToken);
            // Unlike the price search, any null from the server, whether a failure or no rate
            // found, falls through to the personal keys.
            if (viaServer is not null) return viaServer;
        }

        var key = XaiKeyStore.Read();
        if (!string.IsNullOrWhiteSpace(key))
        {
            var json = await AskGrokAsync(http, key, proceedingName, cancellationToken);
            var hint = Cysator.Domain.QuoteVatHint.FromAiJson(json);
            if (hint is not null) return hint;
        }

        var gemini = GeminiKeyStore.Read();
        if (!string.IsNullOrWhiteSpace(gemini))
        {
            var json = await AskGeminiAsync(http, gemini, proceedingName, cancellationToken);
            return Cysator.Domain.QuoteVatHint.FromAiJson(json);
        }
        return null;
    }

    /// <summary>
    /// Returns an empty string for a non-success status or a body that is not JSON. Network errors
    /// and timeouts are caught neither here nor in FindAsync, so they reach the caller.
    /// </summary>
    private static async Task<string> AskGrokAsync(
        HttpClient http, string apiKey, string name, CancellationToken cancellationToken)
    {
        const string EndpointUrl = "https://api.x.ai/v1/chat/completions";
        var payload = JsonSerializer.Serialize(new
        {
            model = "grok-4",
            messages = new object[] { new { role = "user", content = Prompt(name) } },
            search_parameters = new { mode = "on" },
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, EndpointUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) return string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Takes the text of the first choice's message; a JSON null content becomes an empty
            // string.
            return doc.RootElement.GetProperty("choices")[0].GetProperty("message")
                .GetProperty("content").GetString() ?? string.Empty;
        }
        catch (JsonException) { return string.Empty; }
    }

    private static async Task<string> AskGeminiAsync(
        HttpClient http, string apiKey, string name, CancellationToken cancellationToken)
    {
        const string EndpointUrl = "https://generativelanguage.googleapis.com/v1beta/interactions";
        // The google_search tool lets the model search the web for the proceeding, and
        // GeminiInteractionText.Read extracts the reply text.
        var payload = JsonSerializer.Serialize(new
        {
            model = "gemini-3.8-flash",
            input = Prompt(name),
            tools = new object[] { new { type = "google_search" } },
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, EndpointUrl);
        request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey.Trim());
        request.Headers.TryAddWithoutValidation("Api-Revision", "2026-05-20");
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // A non-success status gives an empty string; as with xAI, exceptions thrown by the
        // request propagate.
        return response.IsSuccessStatusCode ? GeminiInteractionText.Read(raw) : string.Empty;
    }
}
