/*
 * Calls the shared price-search function on the configured server instead of a user's own AI key,
 * and turns each HTTP result into a value the caller can act on. SearchAsync asks for a priced
 * position draft. SuggestVatAsync reuses the same endpoint with the kind "V" to ask for a VAT
 * rate. Both send the same POST, with the anon key as apikey and the access token as Bearer. Both
 * refuse to call when the settings are disabled or the anon key looks like a service-role key.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

/// <summary>
/// Serwer KT, nie klucz usera. RMS czuwa na serwerze, ramię Kosztorys jest wspólne.
/// Klucze w appce zostają ścieżką awaryjną, gdy centralka leży.
/// </summary>
public static class KosztoPriceSearch
{
    /// <summary>
    /// Draft null with Unavailable true means the server failed or could not be reached, so a
    /// caller may try another source. A non-null Draft is a final answer, possibly an empty draft
    /// that carries a message.
    /// </summary>
    public readonly record struct Outcome(RmsPriceDraft? Draft, bool Unavailable);

    public static async Task<Outcome> SearchAsync(
        HttpClient http,
        SharedPriceListSettings settings,
        string accessToken,
        string deviceHash,
        string positionName,
        string unit,
        string requestedKind,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(settings);

        // A disabled link or a service-role-looking key gives a message draft with Unavailable
        // false, so it is reported as an answer and not as an outage.
        if (!settings.IsEnabled || SharedPriceListSecrets.LooksLikeServiceRoleKey(settings.AnonKey))
            return new Outcome(RmsPriceDraft.Empty(
                "Połączenie z serwerem cen jest wyłączone."), false);

        // Only R, M and S pass through; anything else, including null or "V", is sent as an empty
        // kind.
        var kind = requestedKind is "R" or "M" or "S" ? requestedKind : "";
        var payload = JsonSerializer.Serialize(new
        {
            deviceHash,
            positionName,
            unit,
            requestedKind = kind,
        });

        var url = settings.SupabaseUrl + "/functions/v1/price-search";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("apikey", settings.AnonKey);
        // Unlike http and settings, accessToken is not null-checked, so a null token throws here
        // before any request is sent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        try
        {
            using var response = await http
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            string? content = null;
            string? message = null;
            try
            {
                // An empty or whitespace body is parsed as {}, so content and message stay null
                // instead of throwing.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    content = ReadString(doc.RootElement, "content");
                    message = ReadString(doc.RootElement, "message");
                }
            }
            catch (JsonException)
            {
                // A body that is not JSON leaves both fields null, so a success status hands null
                // content to the parser.
                content = null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                // A 5xx status counts as an outage that callers may fall back from; 4xx below is
                // treated as a definite refusal.
                if (code >= 500)
                    return new Outcome(null, true);
                // The server's own message wins. Otherwise 401 gets the re-login text and other
                // codes show their number, e.g. 403 without a message ends in "(403)".
                var shown = !string.IsNullOrWhiteSpace(message) ? message
                    : code == 401 ? "Sesja wygasła. Zaloguj się ponownie."
                    : "Serwer cen odmówił (" + code + ").";
                return new Outcome(RmsPriceDraft.Empty(shown), false);
            }

            return new Outcome(RmsPriceDraftParser.Parse(content), false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request, such as an HttpClient timeout, counts as
            // an outage; caller cancellation is not caught and propagates.
            return new Outcome(null, true);
        }
        catch (HttpRequestException)
        {
            return new Outcome(null, true);
        }
    }

    /// <summary>
    /// Returns null for every failure (disabled settings, non-success status, network error,
    /// timeout, body that is not JSON) without telling them apart.
    /// </summary>
    public static async Task<decimal?> SuggestVatAsync(
        HttpClient http,
        SharedPriceListSettings settings,
        string accessToken,
        string deviceHash,
        string proceedingName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.IsEnabled || SharedPriceListSecrets.LooksLikeServiceRoleKey(settings.AnonKey))
            return null;

        var payload = JsonSerializer.Serialize(new
        {
            deviceHash,
            positionName = proceedingName,
            unit = "",
            requestedKind = "V",
        });

        var url = settings.SupabaseUrl + "/functions/v1/price-search";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("apikey", settings.AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        try
        {
            using var response = await http
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            return QuoteVatHint.FromAiJson(ReadString(doc.RootElement, "content"));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields the value only when the property exists and is a JSON string; a number, null or
    /// object gives null.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }
}
