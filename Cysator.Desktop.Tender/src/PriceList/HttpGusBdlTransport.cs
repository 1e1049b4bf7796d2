using Cysator.Desktop.Tender;
using Cysator.Domain;

namespace Cysator.Desktop.PriceList;

/// <summary>
/// GUS BDL API (Bank Danych Lokalnych). Ścieżki i parametry budują <see cref="GusBdlQueries"/>; klucz API,
/// gdy jest, idzie w nagłówku <c>X-ClientId</c>. Adres bazowy domyślnie publiczny; inny (np. zastępnik na
/// tym komputerze) podaje się w <paramref name="baseAddress"/>.
/// </summary>
public sealed class HttpGusBdlTransport(HttpClient http, string? apiKey, Uri? baseAddress = null) : IGusBdlTransport
{
    public const string DefaultBaseAddress = "https://bdl.stat.gov.pl/api/v1/";

    private readonly Uri _base = baseAddress ?? new Uri(DefaultBaseAddress);

    public GusBdlTransportResult Get(string relativePath, IReadOnlyDictionary<string, string> query)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(query);
        var target = new Uri(_base, relativePath.TrimStart('/') + (query.Count == 0 ? string.Empty : "?" + HttpFetch.Query(query)));
        using var request = new HttpRequestMessage(HttpMethod.Get, target);
        request.Headers.Accept.ParseAdd("application/json");
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("X-ClientId", apiKey.Trim());
        }

        var response = HttpFetch.Send(http, request, CancellationToken.None);
        if (!response.Succeeded)
        {
            return GusBdlTransportResult.Failed("GUS BDL: " + (response.FailureReason ?? "błąd"), response.RetryAfter);
        }

        var json = response.Text();
        return string.IsNullOrWhiteSpace(json)
            ? GusBdlTransportResult.Failed("GUS BDL: pusta odpowiedź")
            : GusBdlTransportResult.Ok(json);
    }
}
