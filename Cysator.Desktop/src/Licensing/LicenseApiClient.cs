using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// Supabase-edge <-> HttpClient adapter for the licensing backend.
/// Centralises the auth-header / transport-failure / JSON-parse rules so no
/// view-model does its own HTTP.
///
/// Mechanics only: it signs the two platform headers the edge functions
/// require (<c>apikey</c> + <c>Authorization: Bearer</c>), performs the POST,
/// and reports an <see cref="LicenseApiResult"/>. The returned token is not
/// verified here; that happens downstream in the caller.
/// </summary>
public sealed class LicenseApiClient
{
    public const string SessionExpiredMessage =
        "Sesja wygasła lub jest nieważna. Zaloguj się ponownie.";

    private readonly HttpClient _http;
    private readonly SharedPriceListSettings _settings;

    public LicenseApiClient(HttpClient http, SharedPriceListSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A disabled settings object has no usable URL or key, so construction fails fast instead
        // of every request failing later.
        if (!_settings.IsEnabled)
        {
            throw new ArgumentException(
                "Licencja wymaga URL i klucza anon.",
                nameof(settings));
        }

        // The desktop client must never be configured with a service-role
        // key; shipping one would be a credential leak in a desktop binary.
        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(_settings.AnonKey))
        {
            throw new ArgumentException(
                "service_role key is forbidden in the client.",
                nameof(settings));
        }

        // A caller-supplied BaseAddress is left untouched; only a missing one is filled from
        // settings, and the relative function paths resolve against it.
        if (_http.BaseAddress is null)
        {
            // Trim a trailing slash so the relative paths below
            // do not produce double slashes.
            _http.BaseAddress = new Uri(_settings.SupabaseUrl.TrimEnd('/') + "/");
        }

        // Cap an infinite or overly long timeout at 15s so a hung TCP
        // socket does not stall the desktop pane.
        if (_http.Timeout == Timeout.InfiniteTimeSpan ||
            _http.Timeout > TimeSpan.FromSeconds(30))
        {
            // Anything above 30s, or infinite, drops to 15s; timeouts of 30s or less are kept as
            // given, so 20s stays 20s.
            _http.Timeout = TimeSpan.FromSeconds(15);
        }
    }

    // ── public surface ─────────────────────────────────────────────────

    /// <summary>POSTs to <c>functions/v1/license-activate</c>.</summary>
    public Task<LicenseApiResult> ActivateAsync(
        string accessToken,
        string deviceHash,
        string? deviceName,
        CancellationToken cancellationToken = default)
        => PostAsync("functions/v1/license-activate", accessToken, deviceHash, deviceName, cancellationToken);

    /// <summary>POSTs to <c>functions/v1/license-refresh</c>.</summary>
    public Task<LicenseApiResult> RefreshAsync(
        string accessToken,
        string deviceHash,
        string? deviceName,
        CancellationToken cancellationToken = default)
        => PostAsync("functions/v1/license-refresh", accessToken, deviceHash, deviceName, cancellationToken);

    /// <summary>POSTs to <c>functions/v1/license-deactivate</c>.</summary>
    public Task<LicenseApiResult> DeactivateAsync(
        string accessToken,
        string deviceHash,
        string? deviceName,
        CancellationToken cancellationToken = default)
        => PostAsync("functions/v1/license-deactivate", accessToken, deviceHash, deviceName, cancellationToken);

    // ── internals ──────────────────────────────────────────────────────

    private async Task<LicenseApiResult> PostAsync(
        string path,
        string accessToken,
        string deviceHash,
        string? deviceName,
        CancellationToken cancellationToken)
    {
        // Disposed after the send, which also disposes the request content.
        using var request = new HttpRequestMessage(HttpMethod.Post, path);

        // The publishable anon key goes out as the `apikey` header; the
        // user's access token as the bearer.
        request.Headers.TryAddWithoutValidation("apikey", _settings.AnonKey);
        // The access token is sent as given; an empty or expired token comes back as a 401 handled
        // below.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Body shape is the edge function contract: request carries
        // device_hash + device_name; response carries the token.
        var requestBody = new
        {
            device_hash = deviceHash,
            device_name = deviceName,
        };

        request.Content = new StringContent(
            JsonSerializer.Serialize(requestBody),
            System.Text.Encoding.UTF8,
            "application/json");

        // Cancellation requested by the caller is never swallowed here: it escapes both the
        // timeout filter and the general filter and re-throws.
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Tolerant JSON peek — the success path carries a token and
            // the failure path either `message` or `error`. A body that
            // fails to parse is reported through the status-code branch,
            // not thrown into the caller's stack.
            string? parsedToken = null;
            string? parsedMessage = null;
            string? parsedError = null;
            try
            {
                // An empty or whitespace body is parsed as an empty object so it yields all-null
                // fields instead of a JsonException.
                using var parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var rootElem = parsed.RootElement;
                // Arrays or scalars at the root leave every parsed field null.
                if (rootElem.ValueKind == JsonValueKind.Object)
                {
                    parsedToken = ReadString(rootElem, "token");
                    // "message" is preferred over "msg", and "error" over "code", when both are
                    // present.
                    parsedMessage = ReadString(rootElem, "message")
                                    ?? ReadString(rootElem, "msg");
                    parsedError = ReadString(rootElem, "error")
                                    ?? ReadString(rootElem, "code");
                }
            }
            catch (JsonException)
            {
                // Body wasn't valid JSON; the status-code branch will
                // still produce the most useful failure message
                // available.
            }

            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;

                // 401 maps to the session-expired message regardless of
                // the parsed error code: the stored access token was
                // rejected by the server. 5xx is treated as transient
                // and surfaces a distinct user message.
                if (status == 401)
                {
                    // Defaults the code to "invalid_auth" when the body carries no error or code,
                    // so callers can branch on a stable value.
                    return LicenseApiResult.Failed(
                        SessionExpiredMessage,
                        parsedError ?? "invalid_auth",
                        body);
                }

                // Any non-success status other than 401 and not 5xx, including 3xx and 4xx, gets
                // the generic refusal text.
                var fallback = status switch
                {
                    >= 500 => $"Serwer licencji zgłosił błąd ({status}). Spróbuj za chwilę.",
                    _      => $"Serwer licencji odmówił ({status}).",
                };
                // A server-provided message beats the fallback text; the error code stays null
                // when the body had none.
                return LicenseApiResult.Failed(
                    !string.IsNullOrWhiteSpace(parsedMessage) ? parsedMessage : fallback,
                    parsedError,
                    body);
            }

            // Success: parsedToken is returned unverified; signature
            // checking is the caller's job.
            return LicenseApiResult.Ok(parsedToken, body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Not cancelled by the caller, so HttpClient.Timeout fired.
            // Surface as a timeout rather than re-throwing — the caller
            // may be willing to retry.
            return LicenseApiResult.Failed(
                "Serwer licencji nie odpowiada (przekroczony czas). Spróbuj ponownie.",
                errorCode: "timeout");
        }
        catch (HttpRequestException)
        {
            // Socket-level failure: DNS miss, TLS handshake abort,
            // connection refused — map to a stable error code.
            return LicenseApiResult.Failed(
                "Brak połączenia z serwerem licencji. Sprawdź internet i spróbuj ponownie.",
                errorCode: "network");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unexpected transport failure.
            return LicenseApiResult.Failed(
                $"Błąd komunikacji z serwerem licencji: {ex.Message}");
        }
    }

    /// <summary>
    /// Read a top-level JSON property as a string, or
    /// <c>null</c> when missing/non-string.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
