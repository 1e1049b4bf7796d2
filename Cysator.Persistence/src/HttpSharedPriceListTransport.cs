/*
 * Sends one POST to a fixed PostgREST RPC path with anon key headers and returns the raw response
 * body inside a SharedPriceListTransportResult, leaving parsing to the caller. The constructor
 * runs the same settings, HTTPS, key and timeout checks as the KNR library source, and it changes
 * the passed HttpClient in the same way. A non-success status gives a failure that carries the
 * numeric code. Network errors, timeouts and empty bodies give failures without a code.
 */
using System.Text;
using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Реальный HTTP-транспорт RPC shared-price (anon).
/// Хедеры apikey/Authorization ставим сами; Content-Type ставит HttpContent.
/// Каждый вызов — новый <see cref="HttpRequestMessage"/> (не переиспользуем).
/// </summary>
public sealed class HttpSharedPriceListTransport : ISharedPriceListTransport
{
    /// <summary>Относительный путь RPC; BaseAddress оканчивается на "/".</summary>
    public const string RpcPath = "rest/v1/rpc/get_published_price_quarter";

    private readonly HttpClient _http;
    private readonly SharedPriceListSettings _settings;

    /// <param name="http">Singleton; без BaseAddress получает HTTPS-origin из настроек, заданный BaseAddress должен быть HTTPS.</param>
    /// <param name="settings">Нужны SupabaseUrl и AnonKey для построения вызова и проверки origin.</param>
    public HttpSharedPriceListTransport(HttpClient http, SharedPriceListSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (!_settings.IsEnabled)
        {
            throw new ArgumentException(
                "Shared price HTTP requires URL and anon key.", nameof(settings));
        }

        if (!Uri.TryCreate(_settings.SupabaseUrl, UriKind.Absolute, out var baseUri)
            || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Shared price HTTP requires an HTTPS URL.", nameof(settings));
        }

        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(_settings.AnonKey))
        {
            throw new ArgumentException(
                "service_role key is forbidden in the client.", nameof(settings));
        }

        if (http.BaseAddress is null)
        {
            // The origin keeps its scheme, host and port but drops any path. The trailing slash
            // lets RpcPath append after it.
            http.BaseAddress = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        }
        else if (!string.Equals(
                     http.BaseAddress.Scheme,
                     Uri.UriSchemeHttps,
                     StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Shared price HTTP client BaseAddress must be HTTPS.", nameof(http));
        }

        // Бесконечный или больший 30 с таймаут клиента сокращается до 15 с.
        if (http.Timeout == System.Threading.Timeout.InfiniteTimeSpan
            || http.Timeout > TimeSpan.FromSeconds(30))
        {
            http.Timeout = TimeSpan.FromSeconds(15);
        }
    }

    public SharedPriceListTransportResult FetchPublishedQuarter(string quarter)
    {
        try
        {
            // The request body is always the fixed JSON "{}". Each call builds and disposes its
            // own request.
            using var request = new HttpRequestMessage(HttpMethod.Post, RpcPath)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("apikey", _settings.AnonKey);
            request.Headers.TryAddWithoutValidation(
                "Authorization", "Bearer " + _settings.AnonKey);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            // Send is synchronous. The whole body is read even for error statuses and then
            // dropped.
            using var response = _http.Send(request);
            using var stream = response.Content.ReadAsStream();
            using var reader = new StreamReader(stream);
            var body = reader.ReadToEnd();
            if (!response.IsSuccessStatusCode)
            {
                // The status code is also passed as an int, so the caller can tell a 404 from a
                // 500 without parsing the message.
                return SharedPriceListTransportResult.Failed(
                    "Wspólny cennik HTTP " + ((int)response.StatusCode) + ".",
                    (int)response.StatusCode);
            }

            // A body of only whitespace is a failure, so Ok always carries non-blank text.
            return string.IsNullOrWhiteSpace(body)
                ? SharedPriceListTransportResult.Failed("Wspólny cennik: pusta odpowiedź.")
                : SharedPriceListTransportResult.Ok(body!);
        }
        catch (HttpRequestException ex)
        {
            return SharedPriceListTransportResult.Failed("Wspólny cennik: " + ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            // A client timeout arrives as TaskCanceledException and is reported as a failure, not
            // rethrown.
            return SharedPriceListTransportResult.Failed("Wspólny cennik: timeout — " + ex.Message);
        }
    }
}
