/*
 * Sends one queued contribution payload to a PostgREST RPC endpoint over HTTPS, authenticating
 * with the anon key. It returns whether the outbox should treat the payload as sent, retry it
 * later or park it. The constructor validates the settings and adjusts the supplied HttpClient's
 * base address and timeout. Submit checks the payload for anonymity, wraps it in a JSON body,
 * sends it synchronously and sorts the HTTP status. A successful response goes to Interpret, which
 * reads the RPC's ok or error reply.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>Wywołuje wymuszającą anonimowość RPC PostgREST przez HTTPS i anon Key.</summary>
public sealed class HttpUserContributionTransport : IUserContributionTransport
{
    /// <summary>
    /// Relative path, resolved against the client's BaseAddress.
    /// </summary>
    public const string RpcPath = "rest/v1/rpc/submit_user_contribution";
    private readonly HttpClient _http;
    private readonly SharedPriceListSettings _settings;

    public HttpUserContributionTransport(HttpClient http, SharedPriceListSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (!_settings.IsEnabled) throw new ArgumentException("Wkład wymaga URL i klucza anon.", nameof(settings));
        if (!Uri.TryCreate(_settings.SupabaseUrl, UriKind.Absolute, out var baseUri) ||
            !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Wkład wymaga adresu HTTPS.", nameof(settings));
        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(_settings.AnonKey))
            throw new ArgumentException("Klucz service_role jest zabroniony w kliencie.", nameof(settings));
        if (_http.BaseAddress is null)
            _http.BaseAddress = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        else if (!string.Equals(_http.BaseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Klient HTTP wkładu musi używać HTTPS.", nameof(http));
        // The default 100-second timeout, an infinite one, or anything above 30 seconds is cut to
        // 15 seconds. A value of 30 seconds or less is left unchanged.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout > TimeSpan.FromSeconds(30))
            _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public UserContributionSendResult Submit(string payloadJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadJson);
        // A payload that fails the anonymity check is parked without any network call, so it is
        // never sent.
        if (!UserContributionAnonymity.TryAccept(payloadJson, out var rejectionReason))
            return UserContributionSendResult.Park(rejectionReason);
        try
        {
            using var payloadDocument = JsonDocument.Parse(payloadJson);
            // The RPC takes its argument under the name payload, so the body becomes {"payload":
            // <original JSON>}. Clone is needed because payloadDocument is disposed when the
            // method ends.
            var body = JsonSerializer.Serialize(new Dictionary<string, JsonElement>
            {
                ["payload"] = payloadDocument.RootElement.Clone(),
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, RpcPath)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("apikey", _settings.AnonKey);
            // The same anon key goes in both the apikey header and the Bearer token.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _settings.AnonKey);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var response = _http.Send(request);
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                // Server errors, 408 and 429 may pass, so they retry. Other failures park: 503
                // retries, while 400 or 401 parks.
                return code >= 500 || code is 408 or 429
                    ? UserContributionSendResult.Retry("Wkład HTTP " + code + ".")
                    : UserContributionSendResult.Park("Wkład HTTP " + code + ".");
            }
            return Interpret(responseText);
        }
        catch (HttpRequestException exc) { return UserContributionSendResult.Retry(exc.Message); }
        catch (TaskCanceledException exc) { return UserContributionSendResult.Retry(exc.Message); }
    }

    private static UserContributionSendResult Interpret(string json)
    {
        try
        {
            // An empty body is read as {}. It has neither ok nor error, so it ends as
            // Park("odrzucone").
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement;
            // PostgREST can return the function result as an array, so only the first element is
            // read.
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                root = root[0];
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return UserContributionSendResult.Ok();
            var error = root.TryGetProperty("error", out var errorElement)
                ? errorElement.GetString()
                : "odrzucone";
            // Only rate_limit and no_draft are treated as temporary. Any other error string, or an
            // error whose value is JSON null, parks the item.
            return error is "rate_limit" or "no_draft"
                ? UserContributionSendResult.Retry(error)
                : UserContributionSendResult.Park(error ?? "odrzucone");
        }
        catch (JsonException) { return UserContributionSendResult.Retry("Nieczytelna odpowiedź wkładu."); }
    }
}
