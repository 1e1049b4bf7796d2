using System.Text.Json.Serialization;

namespace Cysator.Domain;

/// Wynik pobrania wspoldzielonej listy cen: surowy JSON albo powod porazki z opcjonalnym kodem statusu.
public sealed class SharedPriceListTransportResult
{
    private SharedPriceListTransportResult(string? json, string? failureReason, int? statusCode)
    {
        Json = json;
        FailureReason = failureReason;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Success needs both a JSON body and no reason; the factories guarantee exactly one of the two
    /// is set.
    /// </summary>
    public bool Succeeded => FailureReason is null && Json is not null;

    /// Surowy JSON tylko na sukcesie.
    public string? Json { get; }

    /// Powod porazki; null na sukcesie.
    public string? FailureReason { get; }

    /// Kod statusu odpowiedzi, jesli znany.
    public int? StatusCode { get; }

    /// Fabryka powodzenia: trzyma surowy JSON.
    public static SharedPriceListTransportResult Ok(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The status is fixed at 200 because a successful fetch carries no other code here.
        return new SharedPriceListTransportResult(json, null, 200);
    }

    /// Fabryka porazki: trzyma powod i opcjonalny kod statusu.
    public static SharedPriceListTransportResult Failed(string reason, int? statusCode = null)
    {
        // A blank reason is rejected so a failure always has printable text for the user.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new SharedPriceListTransportResult(null, reason, statusCode);
    }
}
