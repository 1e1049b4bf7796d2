/*
 * Exercises account sign-in, licence activation and shared KNR library import against FakeHttp.
 * FakeHttp answers each request through a function and records request lines, bodies and messages
 * for later checks. LicenseSession signs in with a password grant, then posts the device hash to
 * an activation function. The tests check that a failure at activation leaves the account signed
 * in but the licence in demo, and that a failed sign-in stops before activation.
 * SharedKnrLibraryWorkspace lists libraries over HTTP, refuses when the licence does not allow it,
 * and merges entries into a local KNR library file without duplicating them.
 */
using System.Net;
using Cysator.Desktop.KnrLibrary;
using Cysator.Desktop.Licensing;
using Cysator.Domain;
using Cysator.Licensing;
using Cysator.Persistence;

namespace Cysator.Tests.Jobs;

/// <summary>Account and licence, shared KNR libraries — over a fake HTTP handler.</summary>
public class AccountAndSharedLibraryTests
{
    /// <summary>
    /// The fake token endpoint returns this value, and it is expected back both as the Bearer
    /// header of the activation call and from TryCopyPriceSearch.
    /// </summary>
    private const string AccessToken = "access-token-0123456789abcdef";

    // ---- Account sign-in and licence ----

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"message\":\"Brak aktywnej subskrypcji.\",\"transfers_limit\":3,\"activations\":[{\"device_name\":\"Biuro\",\"last_seen_at\":\"2026-10-01\"}]}", "Brak aktywnej subskrypcji.", 1)]
    [InlineData(HttpStatusCode.OK, "{\"token\":\"eyJhbGciOiJFZERTQSJ9.eyJsaWNlbnNlSWQiOiJ4In0.c2ln\"}", "aplikacja jej nie przyjęła", 0)]
    public async Task Sign_in_keeps_the_account_but_a_refused_or_unverified_licence_stays_demo(
        HttpStatusCode activation, string activationBody, string reason, int seats)
    {
        // A path ending in the token endpoint gets a session; every other request, which here is
        // the activation, gets the case's status and body.
        var http = new FakeHttp(r => r.RequestUri!.AbsolutePath.EndsWith("/auth/v1/token", StringComparison.Ordinal)
            ? (HttpStatusCode.OK, $"{{\"access_token\":\"{AccessToken}\",\"refresh_token\":\"r1\",\"expires_in\":3600}}")
            : (activation, activationBody));
        // The clock is fixed. The settings supply the auth origin and the anon key from which both
        // request URLs and headers are built.
        var session = new LicenseSession(new LicenseCacheStore(TestDirectory.Create()), new FixedMachineGuidSource("komputer-1"),
            new FixedLicenseClock(new DateTimeOffset(2026, 10, 29, 12, 0, 0, TimeSpan.Zero)),
            settings: () => new SharedPriceListSettings("https://auth.example", "anon-key"), httpFactory: http.Client);

        var result = await session.SignInAsync("jan@firma.example", "tajne-haslo");

        Assert.False(result.Succeeded);
        Assert.StartsWith("Zalogowano jako jan@firma.example. Nie udało się aktywować licencji:", result.Message);
        Assert.Contains(reason, result.Message);
        Assert.Equal(LicenseState.Demo, session.Snapshot.State);
        Assert.False(session.Allows(Feature.SaveDocument));
        // The refused case lists one activation in its body, so one seat is expected; the case
        // with a token the session does not accept lists none.
        Assert.Equal(seats, session.Seats.Count);
        // The account stays signed in: e-mail and access token are kept for price search and a later activation.
        Assert.Equal("jan@firma.example", session.Email);
        Assert.True(session.TryCopyPriceSearch(out _, out var token));
        Assert.Equal(AccessToken, token);
        // Exactly two calls are made, in this order: the password grant, then the activation
        // function.
        Assert.Equal(["POST https://auth.example/auth/v1/token?grant_type=password", "POST https://auth.example/functions/v1/license-activate"], http.Requests);
        Assert.Contains("\"password\":\"tajne-haslo\"", http.Bodies[0]);
        var activate = http.Messages[1];
        Assert.Equal("Bearer " + AccessToken, activate.Headers.Authorization!.ToString());
        Assert.Equal("anon-key", Assert.Single(activate.Headers.GetValues("apikey")));
        Assert.Contains($"\"device_hash\":\"{session.DeviceHash}\"", http.Bodies[1]);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, "{\"error_code\":\"invalid_credentials\"}", SupabaseAuthErrors.InvalidCredentials)]
    [InlineData(HttpStatusCode.BadRequest, "{\"error_code\":\"email_not_confirmed\"}", SupabaseAuthErrors.EmailNotConfirmed)]
    [InlineData(HttpStatusCode.OK, "{\"user\":{\"email\":\"jan@firma.example\"}}", "Serwer konta nie zwrócił sesji")]
    public async Task Failed_sign_in_makes_no_activation_call_and_stores_no_token(HttpStatusCode status, string body, string message)
    {
        // Every request gets the same answer, so an activation call, if one were made, would show
        // up as a second request.
        var http = new FakeHttp(_ => (status, body));
        var session = new LicenseSession(new LicenseCacheStore(TestDirectory.Create()), new FixedMachineGuidSource("komputer-1"),
            settings: () => new SharedPriceListSettings("https://auth.example", "anon-key"), httpFactory: http.Client);

        var result = await session.SignInAsync("jan@firma.example", "zle");

        Assert.False(result.Succeeded);
        Assert.StartsWith(message, result.Message);
        Assert.Single(http.Requests);
        Assert.False(session.HasAccessToken);
        Assert.Equal(LicenseState.Demo, session.Snapshot.State);
    }

    // ---- Shared KNR libraries ----

    private const string LibrariesJson =
        "[{\"id\":\"lib-1\",\"title\":\"Tynki firmowe\",\"legal_origin\":\"własne kosztorysy\",\"published_at\":\"2026-01-10T00:00:00Z\",\"notes\":null},"
        + "{\"id\":\"\",\"title\":\"bez id\"}]";

    /// <summary>
    /// Builds one shared-library entry as JSON with a single labour resource. The norm is formatted
    /// with the invariant culture so the JSON gets a dot decimal.
    /// </summary>
    private static string Entry(string code, string description, decimal norm) =>
        $"{{\"base_code\":\"{code}\",\"description\":\"{description}\",\"unit\":\"m2\",\"content_hash\":\"h\",\"source_declaration\":\"s\","
        + "\"payload\":{\"schemaVersion\":1,\"catalogKind\":\"KNR\",\"catalog\":\"2-02\",\"tableColumn\":null,\"publisher\":\"Firma\",\"occurrenceCount\":3,"
        + $"\"resources\":[{{\"type\":\"R\",\"name\":\"Robotnicy\",\"unit\":\"r-g\",\"baseNorm\":{norm.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"normOrigin\":\"Parsed\"}}]}}}}";

    [Fact]
    public void Shared_library_is_listed_previewed_and_merged_once_into_the_local_library()
    {
        // Requests for the library list get LibrariesJson; every other request gets the two
        // entries.
        var http = new FakeHttp(r => r.RequestUri!.AbsolutePath.EndsWith("/shared_libraries", StringComparison.Ordinal)
            ? (HttpStatusCode.OK, LibrariesJson)
            : (HttpStatusCode.OK, "[" + Entry("KNR 2-02 0803 03", "Tynk cementowo-wapienny", 0.5m) + "," + Entry("KNR 2-02 1505 02", "Malowanie ścian", 0.2m) + "]"));
        // The path of the settings URL is dropped: PostgREST sits at the origin.
        var source = new HttpSharedKnrLibrarySource(http.Client(), new SharedPriceListSettings("https://kt.example/projekt", "anon-key"));
        // An active test licence lets the listing through.
        var shared = new SharedKnrLibraryWorkspace(source, LicenseSession.ForTests(LicenseState.Active));
        var path = Path.Combine(TestDirectory.Create(), "knr-library.json");
        var local = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(local.Load());

        Assert.True(shared.TryRefresh());
        // LibrariesJson holds two items, but the one with an empty id is not listed.
        var library = Assert.Single(shared.Libraries);
        var first = shared.ImportInto(library, local);
        var again = shared.ImportInto(library, local);

        // The first import adds both entries. The second finds them already present and skips
        // both.
        Assert.Equal((true, 2, 0), (first.Succeeded, first.Added, first.Skipped));
        Assert.Equal((true, 0, 2), (again.Succeeded, again.Added, again.Skipped));
        // Only two requests are made for the two imports: the listing, and one entries fetch
        // filtered by the library id.
        Assert.Equal(2, http.Requests.Count);
        Assert.StartsWith("GET https://kt.example/rest/v1/shared_libraries?", http.Requests[0]);
        Assert.StartsWith("GET https://kt.example/rest/v1/shared_library_entries?", http.Requests[1]);
        Assert.Contains("library_id=eq.lib-1", http.Requests[1]);
        // The anon key is sent as the Bearer authorization on every request.
        Assert.All(http.Messages, m => Assert.Equal("Bearer anon-key", Assert.Single(m.Headers.GetValues("Authorization"))));
        // A new workspace reading the same file shows that the merge was saved, with each entry
        // sourced to the shared library by its title.
        var reloaded = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(reloaded.Load());
        Assert.Equal(2, reloaded.Document.Positions.Count);
        var tynk = reloaded.Document.Positions.Single(p => p.BasisCode == "KNR 2-02 0803 03");
        Assert.Equal("Wspólna biblioteka: Tynki firmowe", Assert.Single(tynk.Sources).FileName);
        Assert.Equal(0.5m, Assert.Single(tynk.Resources).BaseNorm);
    }

    [Theory]
    [InlineData(LicenseState.Demo, HttpStatusCode.OK, "[]", null, 0)]
    [InlineData(LicenseState.Active, HttpStatusCode.InternalServerError, "{}", "Wspólne biblioteki KNR HTTP 500.", 1)]
    [InlineData(LicenseState.Active, HttpStatusCode.OK, "{\"id\":\"lib-1\"}", "Wspólne biblioteki KNR: odpowiedź nie jest tablicą.", 1)]
    public void Shared_library_listing_is_refused_by_the_licence_or_a_bad_answer(LicenseState state, HttpStatusCode status, string body, string? expected, int requests)
    {
        // In the demo row the licence refuses before any request is made. The other rows make one
        // request each and fail either on the status or on a body that is an object rather than an
        // array.
        var http = new FakeHttp(_ => (status, body));
        var shared = new SharedKnrLibraryWorkspace(
            new HttpSharedKnrLibrarySource(http.Client(), new SharedPriceListSettings("https://kt.example", "anon-key")),
            LicenseSession.ForTests(state));

        Assert.False(shared.TryRefresh());

        // A null expected message stands for FeatureGate's refusal text for the local KNR
        // catalogue feature in that state. In every row the library list stays empty.
        Assert.Equal(expected ?? FeatureGate.RefusalMessage(state, Feature.KnrCatalogLocal), shared.LastStatus);
        Assert.Equal(requests, http.Requests.Count);
        Assert.Empty(shared.Libraries);
    }
}
