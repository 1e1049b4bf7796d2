using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>Wynik pobrania katalogu KNR.</summary>
/// <param name="Succeeded">Czy pobranie zakończone sukcesem.</param>
/// <param name="Value">Wartość przy sukcesie; <see langword="null"/> przy porażce.</param>
/// <param name="Error">Kod błędu przy porażce; <see langword="null"/> przy sukcesie.</param>
public sealed record SharedKnrFetchResult<T>(bool Succeeded, T? Value, string? Error) where T : class
{
    /// <summary>
    /// Success always carries a value and no error; Failed sets the opposite pair, keeping the
    /// documented null rules.
    /// </summary>
    public static SharedKnrFetchResult<T> Ok(T value) => new(true, value, null);

    public static SharedKnrFetchResult<T> Failed(string error) => new(false, null, error);
}
