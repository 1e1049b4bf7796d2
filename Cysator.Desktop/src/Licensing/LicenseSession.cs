/*
 * Keeps the desktop app's licence state and signed-in account in step with a file-backed cache,
 * which methods reload before each read or write instead of holding a copy. Sign-in and sign-up
 * call the auth client and store its tokens, then run activation. Activation, refresh and
 * deactivation call the licence API with the cached access token, then store or drop the signed
 * licence token. Paths that change the cached token end in Reevaluate, which checks the token
 * offline and replaces Snapshot. Feature gates, chrome and status text all read Snapshot. Seat
 * rows and transfer counters come only from licence API replies.
 */
using System.Text.Json;
using Cysator.Domain;
using Cysator.Licensing;

namespace Cysator.Desktop.Licensing;

/// <summary>The desktop app's licence and account session state.</summary>
public sealed class LicenseSession
{
    /// <summary>
    /// Holds the email, auth tokens, signed licence token and last-seen time; each method calls
    /// Load for a fresh record rather than keeping one in memory.
    /// </summary>
    private readonly LicenseCacheStore _cache;
    /// <summary>
    /// Starts as demo until the constructor's Reevaluate replaces it; later replacements also go
    /// through Reevaluate, except ForTests, which sets it directly.
    /// </summary>
    public LicenseSnapshot Snapshot { get; private set; } = LicenseSnapshot.Demo("Brak licencji — wersja demo.");
    public IReadOnlyList<LicenseSeatRow> Seats { get; private set; } = Array.Empty<LicenseSeatRow>();
    /// <summary>
    /// Stays 1 until a licence API reply carries transfers_limit as an integer.
    /// </summary>
    public int TransfersLimit { get; private set; } = 1;
    private readonly IMachineGuidSource _machine;
    private readonly ILicenseClock _clock;
    private readonly byte[] _publicKey;
    private readonly Func<SharedPriceListSettings> _settings;
    private readonly Func<HttpClient> _httpFactory;
    private readonly Func<string> _siteUrl;
    /// <summary>
    /// Computed once at construction from the machine source; it is sent with every licence API
    /// call and compared against device_hash in seat lists.
    /// </summary>
    public string DeviceHash { get; }
    public string DeviceName { get; }

    public LicenseSession(
        LicenseCacheStore cache,
        IMachineGuidSource? machine = null,
        ILicenseClock? clock = null,
        byte[]? publicKey = null,
        Func<SharedPriceListSettings>? settings = null,
        Func<HttpClient>? httpFactory = null,
        Func<string>? siteUrl = null)
    {
        // Only the cache is required; every other dependency falls back to a default, so tests can
        // swap any one of them.
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _machine = machine ?? LocalMachineGuidSource.Instance;
        _clock = clock ?? SystemLicenseClock.Instance;
        _publicKey = publicKey ?? LicensePublicKey.EmbeddedBytes;
        _settings = settings ?? (static () => LicenseClientSettings.Resolve("CallaTia"));
        _httpFactory = httpFactory ?? (static () => new HttpClient());
        _siteUrl = siteUrl ?? (static () => LicenseClientSettings.ResolveSiteUrl("CallaTia"));
        // DeviceHash must be set before the Reevaluate below, which passes it to the evaluator to
        // match the token to this device.
        DeviceHash = DeviceFingerprint.GetLocalHash(_machine);
        DeviceName = Environment.MachineName;
        // Constructing a session therefore reads the cache and may write back a newer last-seen
        // time.
        Reevaluate(fromOnlineRefresh: false);
    }

    public string StatusText => Snapshot.Reason;
    /// <summary>
    /// Falls back to the cached email when the snapshot has none, for example after a sign-up that
    /// is waiting for confirmation; a blank value becomes null.
    /// </summary>
    public string? Email => Snapshot.Email ?? NullIfBlank(_cache.Load().Email);
    public bool HasAccessToken => !string.IsNullOrWhiteSpace(_cache.Load().AccessToken);
    public const string MissingSettingsMessage = "Połączenie z Koszto jest wyłączone lokalnym plikiem. Uzupełnij license/client.json albo shared-price-list/settings.json — albo usuń pusty plik, żeby użyć wbudowanych ustawień.";

    /// <summary>Returns false when cloud search is disabled or the user is not signed into Koszto.</summary>
    public bool TryCopyPriceSearch(out SharedPriceListSettings settings, out string accessToken)
    {
        settings = _settings();
        var record = _cache.Load();
        accessToken = record.AccessToken?.Trim() ?? string.Empty;
        // Requires enabled settings and a trimmed access token of at least 20 characters; the
        // token's expiry is not checked here.
        return settings.IsEnabled && accessToken.Length >= 20;
    }

    /// <summary>Renews the access token with the refresh token once it expires within two minutes.</summary>
    public async Task RenewAccessAsync(CancellationToken cancellationToken = default)
    {
        var record = _cache.Load();
        // Nothing happens without an access token or while it has more than two minutes left; a
        // record with no expiry time never renews.
        if (string.IsNullOrWhiteSpace(record.AccessToken) || !AccessNeedsRenewal(record))
            return;

        var settings = RequireSettings();
        // Without enabled settings or a refresh token, renewal is impossible, so all three access
        // fields are cleared and the user must sign in again.
        if (settings is null || string.IsNullOrWhiteSpace(record.RefreshToken))
        {
            ForgetAccess(record);
            return;
        }

        AuthResult outcome;
        using (var http = _httpFactory())
        {
            var auth = new SupabaseAuthClient(http, settings);
            outcome = await auth.RefreshAsync(record.RefreshToken!, cancellationToken).ConfigureAwait(false);
        }

        if (outcome.Succeeded && outcome.Session?.AccessToken is { Length: > 0 })
        {
            PersistAuth(outcome.Session);
            return;
        }

        // Network trouble or a server-side error says nothing about the account, so the tokens are kept.
        if (outcome.ErrorCode is "network" or "timeout" || outcome.StatusCode is null or >= 500)
            return;
        // Any other failure, such as status 400, drops the tokens, while a null status or 503
        // keeps them; the cache is reloaded so the clearing applies to the latest saved record.
        ForgetAccess(_cache.Load());
    }

    /// <summary>
    /// Example: with the clock at 12:00, an expiry of 12:02 or earlier triggers renewal and an
    /// expiry of 12:03 does not.
    /// </summary>
    private bool AccessNeedsRenewal(LicenseCacheRecord record) =>
        record.AccessExpiresAt is { } expiresAt && expiresAt <= _clock.UtcNow.AddMinutes(2);

    /// <summary>
    /// Clears only the auth fields; the licence token, email and last-seen time stay, so offline
    /// licence evaluation is unaffected.
    /// </summary>
    private void ForgetAccess(LicenseCacheRecord record)
    {
        record.AccessToken = null;
        record.RefreshToken = null;
        record.AccessExpiresAt = null;
        _cache.Save(record);
    }

    /// <summary>
    /// Resolved on each read, so a changed site setting takes effect without rebuilding the
    /// session; invalid or non-https values become the default site.
    /// </summary>
    public string PublicSiteUrl => LicenseWebUrls.NormalizeSiteUrl(_siteUrl());
    public string EmailConfirmationUrl => LicenseWebUrls.EmailConfirmation(PublicSiteUrl);
    public string ForgotPasswordUrl => LicenseWebUrls.ForgotPassword(PublicSiteUrl);
    /// <summary>
    /// Zero until a licence API reply carries transfers_used_this_year as an integer.
    /// </summary>
    public int TransfersUsedThisYear { get; private set; }

    /// <summary>Builds a session over the real app data folder.</summary>
    public static LicenseSession CreateDefault() => new(LicenseCacheStore.UnderAppData("CallaTia"));

    /// <summary>Builds a session over a temporary folder with a fixed machine and clock, for tests.</summary>
    public static LicenseSession ForTests(LicenseState state, string? directory = null)
    {
        // Each call gets a unique folder unless one is given, so parallel tests do not share cache
        // files.
        var cache = new LicenseCacheStore(directory ?? Path.Combine(Path.GetTempPath(), "cysator-lic-test-" + Guid.NewGuid().ToString("N")));
        var session = new LicenseSession(
            cache,
            machine: new FixedMachineGuidSource("test-machine"),
            clock: new FixedLicenseClock(new DateTimeOffset(2026, 10, 29, 12, 0, 0, TimeSpan.Zero)));
        // Overwrites the snapshot the constructor evaluated from the empty cache, so tests get the
        // requested state without a signed token; only Demo gets no email.
        session.Snapshot = new LicenseSnapshot(state, "test", null, null, state == LicenseState.Demo ? null : "test@local");
        return session;
    }

    public LicenseChromePlan Chrome => LicenseChromePlan.From(Snapshot.State);
    /// <summary>
    /// These read the current Snapshot state, so they change only after Reevaluate or ForTests.
    /// </summary>
    public bool Allows(Feature feature) => FeatureGate.Allows(Snapshot.State, feature);
    public string Refusal(Feature feature) => FeatureGate.RefusalMessage(Snapshot.State, feature);

    // --- Network actions -------------------------------------------------------------

    public async Task<LicenseActionResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // Disabled settings stop the call before any HTTP client is created.
        var settings = RequireSettings();
        if (settings is null)
            return LicenseActionResult.Fail(MissingSettingsMessage);
        AuthResult result;
        using (var http = _httpFactory())
        {
            var auth = new SupabaseAuthClient(http, settings);
            result = await auth.SignInAsync(email, password, cancellationToken).ConfigureAwait(false);
        }
        if (!result.Succeeded || result.Session is null)
            return LicenseActionResult.Fail(result.FailureReason ?? "Logowanie nie powiodło się.");
        // A success without an access token counts as a failure here, unlike in SignUpAsync.
        if (string.IsNullOrWhiteSpace(result.Session.AccessToken))
            return LicenseActionResult.Fail("Serwer konta nie zwrócił sesji. Spróbuj zalogować się ponownie.");

        // Tokens are stored before activation so that ActivateAsync finds the access token in the
        // cache; if activation then fails, the user stays signed in.
        PersistAuth(result.Session);
        var activate = await ActivateAsync(cancellationToken).ConfigureAwait(false);
        var label = $"Zalogowano jako {result.Session.Email}.";
        return activate.Succeeded
            ? LicenseActionResult.Ok($"{label} {activate.Message}")
            : LicenseActionResult.Fail($"{label} Nie udało się aktywować licencji: {activate.Message}");
    }

    public async Task<LicenseActionResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var settings = RequireSettings();
        if (settings is null)
            return LicenseActionResult.Fail(MissingSettingsMessage);
        AuthResult result;
        using (var http = _httpFactory())
        {
            var auth = new SupabaseAuthClient(http, settings);
            result = await auth.SignUpAsync(email, password, EmailConfirmationUrl, cancellationToken).ConfigureAwait(false);
        }
        if (!result.Succeeded || result.Session is null)
            return LicenseActionResult.Fail(result.FailureReason ?? "Rejestracja nie powiodła się.");

        PersistAuth(result.Session);
        // With no access token the account still awaits e-mail confirmation; PersistAuth has
        // already saved the email, and Reevaluate updates the snapshot without activating.
        if (string.IsNullOrWhiteSpace(result.Session.AccessToken))
        {
            Reevaluate(fromOnlineRefresh: false);
            return LicenseActionResult.Ok(SignUpConfirmationMessage(result.Session.Email));
        }

        var activate = await ActivateAsync(cancellationToken).ConfigureAwait(false);

        return activate.Succeeded
            ? LicenseActionResult.Ok($"Konto utworzone. {activate.Message}")
            : LicenseActionResult.Fail($"Konto utworzone, ale nie udało się aktywować licencji: {activate.Message}");
    }

    public static string SignUpConfirmationMessage(string email) =>
        $"Wysłaliśmy link potwierdzający na {email.Trim()}. Kliknij go raz, potem Zaloguj.";

    /// <summary>Registers this device against the subscription and, on success, persists the
    /// signed token so the app can run offline afterward.</summary>
    public Task<LicenseActionResult> ActivateAsync(CancellationToken cancellationToken = default) =>
        CallLicenseAsync((api, token) => api.ActivateAsync(token, DeviceHash, DeviceName, cancellationToken), verb: "aktywować");


    /// <summary>Asks the server for a fresh signed token for this device and persists it.</summary>
    public Task<LicenseActionResult> RefreshAsync(CancellationToken cancellationToken = default) =>
        CallLicenseAsync((api, token) => api.RefreshAsync(token, DeviceHash, DeviceName, cancellationToken), verb: "odświeżyć");

    /// <summary>Frees this device's activation seat on the server. Unlike <see cref="CallLicenseAsync"/>,
    /// success clears the locally-cached token instead of storing a fresh one.</summary>
    public async Task<LicenseActionResult> DeactivateThisComputerAsync(CancellationToken cancellationToken = default)
    {
        // Needs enabled settings and a cached access token, the same preconditions as
        // CallLicenseAsync.
        var settings = RequireSettings();
        if (settings is null)
            return LicenseActionResult.Fail(MissingSettingsMessage);
        var record = _cache.Load();
        if (string.IsNullOrWhiteSpace(record.AccessToken))
            return LicenseActionResult.Fail("Zaloguj się, aby dezaktywować stanowisko.");

        LicenseApiResult result;
        using (var http = _httpFactory())
        {
            var api = new LicenseApiClient(http, settings);
            result = await api.DeactivateAsync(record.AccessToken!, DeviceHash, DeviceName, cancellationToken).ConfigureAwait(false);
        }

        if (!result.Succeeded)
            return LicenseActionResult.Fail(result.FailureReason ?? "Serwer licencji odmówił dezaktywacji.");

        // Only the licence token is dropped; the account stays signed in, so the user can activate
        // again without re-entering a password.
        record.Token = null;
        _cache.Save(record);
        // The reply's seat list and counters are read before Reevaluate, which then evaluates a
        // missing token.
        ReadSeatPayload(result.RawJson);
        Reevaluate(fromOnlineRefresh: false);
        return LicenseActionResult.Ok("Stanowisko dezaktywowane. Możesz aktywować licencję na innym komputerze.");
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var record = _cache.Load();
        // The server sign-out is attempted only when there is an access token and settings are
        // enabled; the local clearing below happens either way.
        if (!string.IsNullOrWhiteSpace(record.AccessToken))
        {
            var settings = RequireSettings();
            if (settings is not null)
            {
                using var http = _httpFactory();
                var auth = new SupabaseAuthClient(http, settings);
                await auth.SignOutAsync(record.AccessToken!, cancellationToken).ConfigureAwait(false);
            }
        }

        // Passes the recorded last-seen time, or the current time when none exists, to the store
        // as it clears the tokens.
        _cache.ClearTokensKeepingClock(record.LastSeenUtc ?? _clock.UtcNow);
        // Seats come only from licence API replies, so the previous account's list is dropped
        // here.
        Seats = Array.Empty<LicenseSeatRow>();
        Reevaluate(fromOnlineRefresh: false);
    }

    /// <summary>Evaluates the cached licence token offline and records the last-seen time it reports.</summary>
    public void Reevaluate(bool fromOnlineRefresh = false)
    {
        var record = _cache.Load();
        // Evaluates offline using the public key, this device's hash, the current and last-seen
        // times, and whether the token was just fetched online.
        Snapshot = LicenseEvaluator.Evaluate(
            record.Token, DeviceHash, _clock.UtcNow, record.LastSeenUtc,
            _publicKey, fromOnlineRefresh, record.Email);

        // The reported last-seen time is saved only for non-demo results, so a rejected or missing
        // token does not move the stored clock here.
        if (Snapshot.LastSeenUtc is { } observed && Snapshot.State != LicenseState.Demo)
        {
            record.LastSeenUtc = observed;
            _cache.Save(record);
        }
    }

    private async Task<LicenseActionResult> CallLicenseAsync(
        Func<LicenseApiClient, string, Task<LicenseApiResult>> call,
        string verb)
    {
        var settings = RequireSettings();
        if (settings is null)
            return LicenseActionResult.Fail(MissingSettingsMessage);
        var record = _cache.Load();
        if (string.IsNullOrWhiteSpace(record.AccessToken))
            return LicenseActionResult.Fail($"Najpierw zaloguj się (e-mail i hasło → „Zaloguj”), aby {verb} licencję.");

        LicenseApiResult result;
        using (var http = _httpFactory())
        {
            var api = new LicenseApiClient(http, settings);
            // The delegate receives the client and the cached access token; ActivateAsync and
            // RefreshAsync differ only in the API method they call and the verb used in messages.
            result = await call(api, record.AccessToken!).ConfigureAwait(false);
        }
        // A refusal may still carry the seat list and transfer counters.
        if (!result.Succeeded)
        {
            ReadSeatPayload(result.RawJson);
            return LicenseActionResult.Fail(result.FailureReason ?? "Serwer licencji odmówił.");
        }
        // A success without a token is refused before anything is saved, so the cached token is
        // never replaced by an empty one here.
        if (string.IsNullOrWhiteSpace(result.Token))
            return LicenseActionResult.Fail("Serwer nie zwrócił tokenu licencji.");

        // The new token, with the current time as last-seen, is saved before evaluation, because
        // Reevaluate reads both from the cache.
        record.Token = result.Token;
        record.LastSeenUtc = _clock.UtcNow;
        _cache.Save(record);

        ReadSeatPayload(result.RawJson);
        Reevaluate(fromOnlineRefresh: true);
        // Reports failure when the evaluator rejects the server-issued token, even though that
        // token stays saved.
        return Snapshot.AllowsWork
            ? LicenseActionResult.Ok($"Licencja aktywna na tym komputerze. {Snapshot.Reason}")
            : LicenseActionResult.Fail($"Serwer wydał licencję, ale aplikacja jej nie przyjęła: {Snapshot.Reason}");
    }

    private void PersistAuth(AuthSession session)
    {
        var record = _cache.Load();
        if (!string.IsNullOrWhiteSpace(session.Email))
            record.Email = session.Email;
        // Blank tokens from the server keep the stored ones, but the expiry is always overwritten,
        // even with null, and a null expiry stops renewal until a new one arrives.
        record.AccessToken = string.IsNullOrWhiteSpace(session.AccessToken) ? record.AccessToken : session.AccessToken;
        record.RefreshToken = string.IsNullOrWhiteSpace(session.RefreshToken) ? record.RefreshToken : session.RefreshToken;
        record.AccessExpiresAt = session.ExpiresAt;
        _cache.Save(record);
    }

    private void ReadSeatPayload(string? json)
    {
        // Each field is read independently: a missing or non-integer counter keeps its old value,
        // and Seats is replaced only when activations is an array.
        if (string.IsNullOrWhiteSpace(json))
            return;
        try
        {
            // Malformed JSON is swallowed below, so seats and counters keep their previous values.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return;
            if (root.TryGetProperty("transfers_used_this_year", out var used) && used.TryGetInt32(out var usedInt))
                TransfersUsedThisYear = usedInt;
            if (root.TryGetProperty("transfers_limit", out var limit) && limit.TryGetInt32(out var limitInt))
                TransfersLimit = limitInt;
            if (root.TryGetProperty("activations", out var activations) && activations.ValueKind == JsonValueKind.Array)
            {
                var rows = new List<LicenseSeatRow>();
                foreach (var item in activations.EnumerateArray())
                {
                    string? hash = item.TryGetProperty("device_hash", out var dh) ? dh.GetString() : null;
                    // A row is this device when the server flags it or when its device_hash
                    // matches DeviceHash ignoring case; a missing name or last-seen value becomes
                    // an empty string.
                    var isThis = (item.TryGetProperty("is_this_device", out var t) && t.ValueKind == JsonValueKind.True)
                        || string.Equals(hash, DeviceHash, StringComparison.OrdinalIgnoreCase);
                    rows.Add(new LicenseSeatRow(
                        item.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? "" : "",
                        isThis,
                        item.TryGetProperty("last_seen_at", out var ls) ? ls.GetString() ?? "" : ""));
                }
                Seats = rows;
            }
        }
        catch (JsonException)
        {
        }
    }
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Null means the settings are disabled: the network actions then return
    /// MissingSettingsMessage, and RenewAccessAsync clears the access tokens.
    /// </summary>
    private SharedPriceListSettings? RequireSettings()
    {
        var settings = _settings();
        return settings.IsEnabled ? settings : null;
    }
}

/// <summary>One activated device seat as reported by the licence server.</summary>
public sealed class LicenseSeatRow(string deviceName, bool isThisDevice, string lastSeenAt)
{
    public string DeviceName { get; } = deviceName;
    public bool IsThisDevice { get; } = isThisDevice;
    public string LastSeenAt { get; } = lastSeenAt;
    /// <summary>
    /// The current device shows the fixed this-computer text instead of its name, and last-seen
    /// text is appended only when present, so a seat named PC-1 with last-seen x reads "PC-1 · x".
    /// </summary>
    public string Label => (IsThisDevice ? "Ten komputer" : DeviceName)
        + (string.IsNullOrWhiteSpace(LastSeenAt) ? "" : $" · {LastSeenAt}");
}
