using System.Net.Http.Headers;
using Cysator.Domain;
using System.Net.Http.Json;
using System.Text.Json;


namespace Cysator.Desktop.Licensing;

/// <summary>
/// Minimal Supabase Auth client over HTTP — deliberately no SDK: one timeout, one
/// polish mapping, nothing codepage- or version-fragile in the call path (the
/// official <c>supabase-csharp</c> SDK drags Postgrest/Realtime into an app that
/// uses only Auth). Implements the Auth endpoints this client needs:
/// <c>POST /auth/v1/token?grant_type=password</c> (login),
/// <c>POST /auth/v1/signup</c> (registration),
/// <c>POST /auth/v1/token?grant_type=refresh_token</c> (keeping a session alive), and
/// <c>POST /auth/v1/logout</c> (revoking a session).
/// Security: only the anon key is ever sent — never service_role, and the request
/// body carries the user's own password, never the anon key.
/// </summary>
public sealed class SupabaseAuthClient
{
    private readonly HttpClient _http;
    private readonly SharedPriceListSettings _settings;

    public SupabaseAuthClient(HttpClient http, SharedPriceListSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (!_settings.IsEnabled)
        {
            throw new ArgumentException("Auth wymaga URL i klucza anon.", nameof(settings));
        }

        // The constructor refuses to build a client around a key that looks like service_role, so
        // such a key never reaches an outgoing request.
        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(_settings.AnonKey))
        {
            throw new ArgumentException("service_role key is forbidden in the client.", nameof(settings));
        }

        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri(_settings.SupabaseUrl.TrimEnd('/') + "/");
        }

        // Login is one small JSON POST; a slow endpoint should give up inside ~15s with
        // a clear message instead of the ~100s hang a silent black area produces.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout > TimeSpan.FromSeconds(30))
        {
            _http.Timeout = TimeSpan.FromSeconds(15);
        }
    }

    public Task<AuthResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default) =>
        PostAuthAsync("auth/v1/token?grant_type=password", email, password, isSignUp: false, cancellationToken);

    /// <summary>
    /// Keeps a session alive: trades the stored <paramref name="refreshToken"/> for a
    /// fresh access token. Call it periodically (and once at startup) so the 1-hour
    /// access token never silently expires in the middle of a session.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // A blank token is answered locally with a 401-style result, so callers can handle it
        // exactly like a server-side expired session.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return AuthResult.Failed("Sesja wygasła. Zaloguj się ponownie.", "refresh_missing", 401);
        }

        using HttpRequestMessage request = new(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token");
        ApplyKeys(request);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { refresh_token = refreshToken.Trim() }), System.Text.Encoding.UTF8, "application/json");

        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonElement root = ParseObject(body);

            if (!response.IsSuccessStatusCode)
            {
                string? errorCode = ReadErrorCode(root, response);
                string? serverMessage = ReadServerMessage(root);
                return AuthResult.Failed(
                    SupabaseAuthErrors.ToPolish(errorCode, serverMessage, (int)response.StatusCode),
                    errorCode,
                    (int)response.StatusCode);
            }

            string? accessToken = ReadString(root, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return AuthResult.Failed("Serwer konta nie zwrócił sesji. Zaloguj się ponownie.", "refresh_empty", 401);
            }

            DateTimeOffset? expiresAt = null;
            // This uses the same expiry rule as the login path. Keep both in step if the parsing
            // changes.
            if (root.TryGetProperty("expires_in", out JsonElement expiresInElement) && expiresInElement.TryGetInt32(out int expiresInSeconds))
            {
                // The expiry is computed locally from expires_in. For example, expires_in = 3600
                // received at 12:00 UTC gives 13:00 UTC. A missing or non-integer value leaves the
                // expiry unknown (null).
                expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
            }

            // The refresh response may omit the user object. The session e-mail is then an empty
            // string, never null.
            string? email = root.TryGetProperty("user", out JsonElement userElement) && userElement.ValueKind == JsonValueKind.Object
                ? ReadString(userElement, "email")
                : null;

            return AuthResult.Ok(new AuthSession(
                (email ?? string.Empty).Trim(),
                accessToken,
                ReadString(root, "refresh_token"),
                expiresAt));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuthResult.Failed(SupabaseAuthErrors.Timeout, "timeout");
        }
        catch (HttpRequestException)
        {
            return AuthResult.Failed(SupabaseAuthErrors.NoConnection, "network");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return AuthResult.Failed("Błąd komunikacji z serwerem konta: " + ex.Message);
        }
    }

    public Task<AuthResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default) =>
        SignUpAsync(email, password, null, cancellationToken);

    /// <summary>
    /// Creates an email+password account. When the project has "Confirm email" enabled,
    /// the account starts unconfirmed and login fails until the verification link is
    /// opened — hence the result message, not just success/failure.
    /// </summary>
    /// <param name="emailRedirectTo">
    /// Where Supabase sends the user after they click the verification link (query
    /// <c>redirect_to</c>). The target must already be allowed in the project's
    /// Auth → URL Configuration; otherwise Supabase silently falls back to Site URL
    /// and the user stays on the Supabase "Email confirmed" landing page.
    /// </param>
    public Task<AuthResult> SignUpAsync(string email, string password, string? emailRedirectTo, CancellationToken cancellationToken = default)
    {
        string path = "auth/v1/signup";
        if (!string.IsNullOrWhiteSpace(emailRedirectTo))
        {
            // The redirect target is escaped so that its own query characters (&, ?, =) stay
            // inside the redirect_to value.
            path += "?redirect_to=" + Uri.EscapeDataString(emailRedirectTo.Trim());
        }

        return PostAuthAsync(path, email, password, isSignUp: true, cancellationToken);
    }

    /// <summary>
    /// Revokes the session server-side, best effort. Local sign-out never depends on the
    /// network, so any failure of the request is deliberately swallowed.
    /// </summary>
    public async Task SignOutAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "auth/v1/logout");
        ApplyKeys(request);
        // Logout identifies the session by the user's access token. The apikey header alone does
        // not name the session.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            // The response status is ignored on purpose. A 401 for an already-expired token is as
            // acceptable as success.
            await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Ignore: the caller clears the local session regardless.
        }
    }

    private async Task<AuthResult> PostAuthAsync(string path, string email, string password, bool isSignUp, CancellationToken cancellationToken)
    {
        // The e-mail must contain a non-space character, but the password is checked only for
        // emptiness. A password made of spaces is sent as typed and never trimmed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return AuthResult.Failed("Podaj e-mail i hasło.");
        }

        using HttpRequestMessage request = new(HttpMethod.Post, path);
        ApplyKeys(request);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { email = email.Trim(), password }), System.Text.Encoding.UTF8, "application/json");

        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonElement root = ParseObject(body);

            if (!response.IsSuccessStatusCode)
            {
                string? errorCode = ReadErrorCode(root, response);
                string? serverMessage = ReadServerMessage(root);
                return AuthResult.Failed(
                    SupabaseAuthErrors.ToPolish(errorCode, serverMessage, (int)response.StatusCode),
                    errorCode);
            }

            // A 2xx answer can still carry an OAuth-style error_description. It is mapped as if it
            // were a 400, so ToPolish falls through to the message checks rather than the 5xx
            // branch.
            string? authError = ReadString(root, "error_description");
            if (!string.IsNullOrEmpty(authError))
            {
                return AuthResult.Failed(
                    SupabaseAuthErrors.ToPolish(ReadString(root, "error"), authError, 400));
            }

            string? accessToken = ReadString(root, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // Success with no session means "check your inbox" (email confirmation on).
                // Gotrue's anti-enumeration also answers this way for a re-signup of an
                // existing account — but then the user object carries an empty identities
                // array, which is the ONLY signal telling that apart from a fresh signup.
                if (isSignUp && HasEmptyIdentities(root))
                {
                    return AuthResult.Failed(SupabaseAuthErrors.AlreadyRegistered, "user_already_exists");
                }

                // A success with an empty access token and no refresh token or expiry means the
                // account awaits e-mail confirmation. Callers must not treat this as a signed-in
                // session.
                return AuthResult.Ok(new AuthSession(email.Trim(), string.Empty, null, null));
            }

            DateTimeOffset? expiresAt = null;
            if (root.TryGetProperty("expires_in", out JsonElement expiresInElement) && expiresInElement.TryGetInt32(out int expiresInSeconds))
            {
                expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
            }

            return AuthResult.Ok(new AuthSession(
                email.Trim(),
                accessToken,
                ReadString(root, "refresh_token"),
                expiresAt));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuthResult.Failed(SupabaseAuthErrors.Timeout, "timeout");
        }
        catch (HttpRequestException)
        {
            return AuthResult.Failed(SupabaseAuthErrors.NoConnection, "network");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return AuthResult.Failed("Błąd komunikacji z serwerem konta: " + ex.Message);
        }
    }

    private void ApplyKeys(HttpRequestMessage request)
    {
        // TryAddWithoutValidation adds the custom apikey header without the strict format checks
        // that Add applies.
        request.Headers.TryAddWithoutValidation("apikey", _settings.AnonKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private static JsonElement ParseObject(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            // Clone is required because the JsonDocument is disposed at the end of this scope. An
            // uncloned RootElement would then point at returned buffers.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : EmptyObject();
        }
        catch (JsonException)
        {
            return EmptyObject();
        }
    }

    private static JsonElement EmptyObject()
    {
        using JsonDocument document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Detects Supabase's duplicate-signup answer. <c>POST /auth/v1/signup</c> with an
    /// email that already owns a confirmed account returns a normal 200 carrying a user
    /// object whose <c>identities</c> array is empty — no error_code, no session — so
    /// registration kept displaying the “check your inbox” message even though no mail
    /// was sent (rate-limited) and no account was created. A freshly created but
    /// unconfirmed account carries one pending identity, so an empty array is specific
    /// to re-signup. Supports both response shapes: user fields flattened at the root
    /// and under a "user" object.
    /// </summary>
    private static bool HasEmptyIdentities(JsonElement root)
    {
        JsonElement user = root.TryGetProperty("user", out JsonElement userElement) && userElement.ValueKind == JsonValueKind.Object
            ? userElement
            : root;
        // A missing or non-array identities property returns false, so an unknown response shape
        // is treated as a fresh signup, not a duplicate.
        return user.TryGetProperty("identities", out JsonElement identities)
            && identities.ValueKind == JsonValueKind.Array
            && identities.GetArrayLength() == 0;
    }

    private static string? ReadErrorCode(JsonElement root, HttpResponseMessage response)
    {
        string? value = ReadString(root, "error_code");
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Some Gotrue versions only send the error code in a response header.
        if (response.Headers.TryGetValues("x-sb-error-code", out IEnumerable<string>? headerValues))
        {
            string? headerValue = headerValues.FirstOrDefault();
            if (!string.IsNullOrEmpty(headerValue))
            {
                return headerValue;
            }
        }

        // The last fallback is the OAuth-style "error" field, as in {"error":"invalid_grant"}. It
        // is used only when neither error_code nor the header gave a value.
        return ReadString(root, "error");
    }

    private static string? ReadString(JsonElement root, string name)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static string? ReadServerMessage(JsonElement root) =>
        ReadString(root, "error_description") ?? ReadString(root, "msg") ?? ReadString(root, "message");
}

/// <summary>Maps Supabase Auth error codes (from v2 JSON bodies or x-sb-error-code) to polish text.</summary>
public static class SupabaseAuthErrors
{
    public const string InvalidCredentials = "Nieprawidłowy e-mail lub hasło. Sprawdź dane (wielkość liter, układ klawiatury) i spróbuj ponownie.";
    public const string EmailNotConfirmed = "Adres e-mail nie jest jeszcze potwierdzony. Kliknij raz link z maila, potem „Zaloguj”.";
    public const string AlreadyRegistered = "Konto z tym adresem już istnieje. Wpisz hasło i kliknij „Zaloguj”.";
    public const string EmailRateLimited = "Mail potwierdzający został już wysłany. Sprawdź skrzynkę (także spam) i odczekaj kilka minut przed kolejną próbą.";
    public const string RequestRateLimited = "Za dużo prób w krótkim czasie. Odczekaj chwilę i spróbuj ponownie.";
    public const string NoConnection = "Brak połączenia z serwerem konta. Sprawdź internet i spróbuj ponownie.";
    public const string Timeout = "Serwer konta nie odpowiada (przekroczony czas). Spróbuj ponownie.";

    public static string ToPolish(string? errorCode, string? serverMessage, int statusCode)
    {
        // Codes are compared trimmed and lower-case, so " Invalid_Credentials " from a header
        // matches like the JSON form. Null maps to an empty string and falls through.
        switch ((errorCode ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "invalid_credentials":
                return InvalidCredentials;
            case "email_not_confirmed":
                return EmailNotConfirmed;
            case "user_already_exists":
            case "email_exists":
                return AlreadyRegistered;
            case "weak_password":
                return "Hasło jest za słabe. Użyj co najmniej 6 znaków (najlepiej litery i cyfry).";
            case "over_email_send_rate_limit":
                return EmailRateLimited;
            case "over_request_rate_limit":
            case "too_many_requests":
                return RequestRateLimited;
            case "validation_failed":
            case "email_address_invalid":
                return "Nieprawidłowy adres e-mail lub hasło. Sprawdź wpisane dane.";
            case "email_provider_disabled":
            case "signup_disabled":
                return "Rejestracja nowych kont jest chwilowo wyłączona.";
            case "user_banned":
                return "To konto jest zablokowane. Skontaktuj się ze sprzedawcą.";
            case "user_not_found":
                return "Nie znaleziono konta z tym adresem. Użyj „Utwórz konto”.";
        }

        // Message matching is a fallback for servers that send no code. The English phrases
        // checked here are matched case-insensitively.
        string message = (serverMessage ?? string.Empty).Trim();
        if (message.Contains("Invalid login credentials", StringComparison.OrdinalIgnoreCase))
        {
            return InvalidCredentials;
        }

        if (message.Contains("Email not confirmed", StringComparison.OrdinalIgnoreCase))
        {
            return EmailNotConfirmed;
        }

        if (message.Contains("already registered", StringComparison.OrdinalIgnoreCase))
        {
            return AlreadyRegistered;
        }

        // Order matters here. Specific codes and messages win first, then a generic 429, then any
        // 5xx, and only then the raw server text.
        if (statusCode == 429)
        {
            return RequestRateLimited;
        }

        if (statusCode >= 500)
        {
            return "Serwer konta zgłosił błąd (" + statusCode + "). Spróbuj za chwilę.";
        }

        // Unmapped errors keep the status and any server text. For example, 403 with "forbidden"
        // becomes "…nie powiodła się (403): forbidden".
        return string.IsNullOrWhiteSpace(message)
            ? "Operacja na koncie nie powiodła się (" + statusCode + ")."
            : "Operacja na koncie nie powiodła się (" + statusCode + "): " + message;
    }
}
