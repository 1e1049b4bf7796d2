/*
 * Chooses the source of a price draft and gives a reason when no source yields lines. A server
 * answer ends the search whenever it carries a draft, even an empty one with a message; only an
 * outage lets the personal keys run. The key stores are read on every call and on every HasKey
 * access, so a key saved in the meantime is used at once.
 */
namespace Cysator.Desktop.PriceDraft;

/// <summary>
/// Price search: the server first, then the user's own xAI key, then the Gemini key.
/// </summary>
public static class PublicOfferSearch
{
    public readonly record struct ServerCall(
        Cysator.Domain.SharedPriceListSettings Settings,
        string AccessToken,
        string DeviceHash);

    public static bool HasKey =>
        !string.IsNullOrWhiteSpace(XaiKeyStore.Read())
        || !string.IsNullOrWhiteSpace(GeminiKeyStore.Read());

    public static bool CanSearch(ServerCall? server) => ServerReady(server) || HasKey;

    /// <summary>
    /// Without a ServerCall the server step is skipped and only the personal keys are tried.
    /// </summary>
    public static Task<Cysator.Domain.RmsPriceDraft> SearchAsync(
        HttpClient http,
        string positionName,
        string unit,
        string requestedKind,
        CancellationToken cancellationToken) =>
        SearchAsync(http, positionName, unit, requestedKind, cancellationToken, null);

    public static async Task<Cysator.Domain.RmsPriceDraft> SearchAsync(
        HttpClient http,
        string positionName,
        string unit,
        string requestedKind,
        CancellationToken cancellationToken,
        ServerCall? server)
    {
        var serverFailed = false;
        if (ServerReady(server))
        {
            var s = server!.Value;
            var result = await KosztoPriceSearch.SearchAsync(
                http, s.Settings, s.AccessToken, s.DeviceHash,
                positionName, unit, requestedKind, cancellationToken);
            // For example, a 401 returns the re-login draft here, and the xAI and Gemini keys are
            // never tried.
            if (result.Draft is not null) return result.Draft;
            serverFailed = result.Unavailable;
        }

        Cysator.Domain.RmsPriceDraft? grok = null;
        var xaiKey = XaiKeyStore.Read();
        if (!string.IsNullOrWhiteSpace(xaiKey))
        {
            grok = await new XaiRmsDraftClient(http)
                .SearchAsync(xaiKey, positionName, unit, requestedKind, cancellationToken);
            if (grok.Lines.Count > 0) return grok;
        }

        var geminiKey = GeminiKeyStore.Read();
        if (!string.IsNullOrWhiteSpace(geminiKey))
        {
            var gemini = await new GeminiRmsDraftClient(http)
                .SearchAsync(geminiKey, positionName, unit, requestedKind, cancellationToken);
            // Gemini's draft is returned if it has lines or if xAI was not tried; otherwise xAI's
            // empty draft is kept, so its message is shown.
            if (gemini.Lines.Count > 0 || grok is null) return gemini;
        }

        // The outage text appears only if the server was tried and was unavailable; a skipped or
        // unready server leads to the login prompt.
        return grok ?? Cysator.Domain.RmsPriceDraft.Empty(serverFailed
            ? "Serwer cen KT nie odpowiada."
            : "Zaloguj się na licencję KT. Wyszukiwanie cen jest na serwerze.");
    }

    private static bool ServerReady(ServerCall? server)
    {
        // Besides the settings checks that KosztoPriceSearch repeats, it requires a non-blank
        // token and a 64-character device hash; QuoteVatLookup.FindAsync writes the same test out
        // inline.
        if (server is not { } s) return false;
        return s.Settings.IsEnabled
               && !Cysator.Domain.SharedPriceListSecrets.LooksLikeServiceRoleKey(s.Settings.AnonKey)
               && !string.IsNullOrWhiteSpace(s.AccessToken)
               && s.DeviceHash.Length == 64;
    }
}
