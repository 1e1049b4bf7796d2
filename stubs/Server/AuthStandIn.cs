// STAND-IN for the shared backend's account sign-in (hosts.md §1): POST auth/v1/token?grant_type=password,
// POST auth/v1/token?grant_type=refresh_token, POST auth/v1/signup and POST auth/v1/logout, written from the
// caller SupabaseAuthClient (Cysator.Desktop/src/Licensing/SupabaseAuthClient.cs). A plain stand-in, not the
// real service: the accounts are data/accounts.json plus the sign-ups kept in state/accounts.json (passwords as
// SHA-256 of "email:password"); tokens are random opaque strings kept in memory only (a restart signs everyone
// out). Refusals carry the error codes the client maps in SupabaseAuthErrors (invalid_credentials,
// email_not_confirmed, user_banned, user_already_exists, weak_password, email_address_invalid, validation_failed,
// signup_disabled).
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cysator.Stubs.Server;

/// <summary>The signed-in sessions: access tokens (with expiry) and refresh tokens, in memory.</summary>
public sealed class AuthSessions
{
    private sealed record Access(string Email, string Refresh, DateTimeOffset ExpiresAt);

    private readonly ConcurrentDictionary<string, Access> _access = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _refresh = new(StringComparer.Ordinal);

    public (string Access, string Refresh, DateTimeOffset ExpiresAt) Issue(string email, int seconds)
    {
        var access = StandInData.RandomToken();
        var refresh = StandInData.RandomToken();
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(seconds);
        _refresh[refresh] = email;
        _access[access] = new Access(email, refresh, expiresAt);
        return (access, refresh, expiresAt);
    }

    /// <summary>Trades a refresh token for its e-mail; the token is used up (a new pair is issued).</summary>
    public string? Redeem(string refreshToken) => _refresh.TryRemove(refreshToken, out var email) ? email : null;

    /// <summary>The e-mail of a live access token sent as <c>Authorization: Bearer</c>; null otherwise.</summary>
    public string? User(HttpRequest request)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header)
            || !string.Equals(header.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
            || header.Parameter is not { } token
            || !_access.TryGetValue(token, out var access))
        {
            return null;
        }

        return access.ExpiresAt > DateTimeOffset.UtcNow ? access.Email : null;
    }

    /// <summary>Ends the session of an access token: it and its refresh token stop working.</summary>
    public bool SignOut(string accessToken)
    {
        if (!_access.TryRemove(accessToken, out var access))
        {
            return false;
        }

        _refresh.TryRemove(access.Refresh, out _);
        return true;
    }
}

public static partial class AuthStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/auth/v1/token", async (HttpRequest request, StandInData data, AuthSessions sessions) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            var body = await StandInData.ReadObject(request);
            if (body is null) return Error(400, "validation_failed", "Could not read the request body as a JSON object.");
            var settings = data.Load("accounts.json");
            switch (request.Query["grant_type"].ToString())
            {
                case "password":
                {
                    var email = Normalize((string?)body["email"]);
                    var password = (string?)body["password"];
                    if (email.Length == 0 || string.IsNullOrEmpty(password))
                        return Error(400, "validation_failed", "email and password are required.");
                    var account = Find(data, email);
                    if (account is null || (string?)account["passwordSha256"] != Hash(email, password))
                        return Error(400, "invalid_credentials", "Invalid login credentials");
                    if ((bool?)account["banned"] == true) return Error(400, "user_banned", "User is banned");
                    if ((bool?)account["confirmed"] != true) return Error(400, "email_not_confirmed", "Email not confirmed");
                    return Session(account, sessions, settings);
                }
                case "refresh_token":
                {
                    var token = ((string?)body["refresh_token"] ?? string.Empty).Trim();
                    if (token.Length == 0) return Error(400, "validation_failed", "refresh_token is required.");
                    var email = sessions.Redeem(token);
                    var account = email is null ? null : Find(data, email);
                    if (account is null)
                        return Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    if ((bool?)account["banned"] == true) return Error(400, "user_banned", "User is banned");
                    return Session(account, sessions, settings);
                }
                default:
                    return Error(400, "validation_failed", "Unsupported grant_type.");
            }
        });

        app.MapPost("/auth/v1/signup", async (HttpRequest request, StandInData data, AuthSessions sessions) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            var body = await StandInData.ReadObject(request);
            if (body is null) return Error(400, "validation_failed", "Could not read the request body as a JSON object.");
            var settings = data.Load("accounts.json");
            if ((bool?)settings["signupEnabled"] == false) return Error(422, "signup_disabled", "Signups not allowed for this instance");
            var email = Normalize((string?)body["email"]);
            var password = (string?)body["password"] ?? string.Empty;
            if (!EmailPattern().IsMatch(email))
                return Error(400, "email_address_invalid", "Unable to validate email address: invalid format");
            var minimum = (int?)settings["minPasswordLength"] ?? 6;
            if (password.Length < minimum)
                return Error(422, "weak_password", $"Password should be at least {minimum} characters.");
            if (Find(data, email) is not null) return Error(422, "user_already_exists", "User already registered");

            var confirmed = (bool?)settings["autoConfirmSignUps"] == true;
            var account = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["email"] = email,
                ["passwordSha256"] = Hash(email, password),
                ["confirmed"] = confirmed,
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["redirectTo"] = request.Query["redirect_to"].ToString(),
            };
            data.AppendState("accounts.json", account);
            // Confirmed at once: a session, as after sign-in. Otherwise the user alone (no access_token),
            // with one pending identity — the client then says "check your inbox".
            return confirmed ? Session(account, sessions, settings) : Results.Json(User(account));
        });

        app.MapPost("/auth/v1/logout", (HttpRequest request, StandInData data, AuthSessions sessions) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            // Only the session of the sent access token ends here, and any scope query is ignored;
            // in Supabase, logout defaults to the global scope, which signs the user out of every
            // session.
            return AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header)
                   && header.Parameter is { } token && sessions.SignOut(token)
                ? Results.NoContent()
                : Error(401, "bad_jwt", "Invalid or expired access token.");
        });
    }

    /// <summary>An account from the data file or from the sign-ups; e-mails compare case-insensitively.</summary>
    private static JsonObject? Find(StandInData data, string email) =>
        (data.Load("accounts.json")["accounts"] as JsonArray ?? [])
            .Concat(data.LoadState("accounts.json"))
            .OfType<JsonObject>()
            .FirstOrDefault(a => Normalize((string?)a["email"]) == email);

    private static IResult Session(JsonObject account, AuthSessions sessions, JsonNode settings)
    {
        var seconds = (int?)settings["accessTokenSeconds"] ?? 3600;
        var (access, refresh, expiresAt) = sessions.Issue(Normalize((string?)account["email"]), seconds);
        return Results.Json(new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "bearer",
            ["expires_in"] = seconds,
            ["expires_at"] = expiresAt.ToUnixTimeSeconds(),
            ["refresh_token"] = refresh,
            ["user"] = User(account),
        });
    }

    private static JsonObject User(JsonObject account)
    {
        var id = (string?)account["id"] ?? Guid.Empty.ToString();
        var email = Normalize((string?)account["email"]);
        return new JsonObject
        {
            ["id"] = id,
            ["aud"] = "authenticated",
            ["role"] = "authenticated",
            ["email"] = email,
            ["email_confirmed_at"] = (bool?)account["confirmed"] == true ? (string?)account["createdAt"] : null,
            ["created_at"] = (string?)account["createdAt"],
            ["identities"] = new JsonArray(new JsonObject
            {
                ["identity_id"] = StandInData.Sha256Hex("identity:" + id)[..32],
                ["user_id"] = id,
                ["provider"] = "email",
                ["identity_data"] = new JsonObject { ["email"] = email, ["sub"] = id },
            }),
        };
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code = status, error_code = code, msg = message }, statusCode: status);

    private static string Normalize(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    private static string Hash(string email, string password) => StandInData.Sha256Hex(email + ":" + password);

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
}
