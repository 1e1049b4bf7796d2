namespace Cysator.Domain;

/// <summary>
/// Wynik odczytu wskaźników GUS (wynagrodzenia i wskaźnik cen): dwa kolejne okresy,
/// opis źródła, data pobrania i data wytworzenia danych.
/// </summary>
public sealed class GusValorizationRecord
{
    /// <summary>
    /// Only the source note is validated; every index value may be null, and a null pair leaves the
    /// matching factor unset so the revaluation keeps those prices unchanged.
    /// </summary>
    public GusValorizationRecord(
        decimal? wagePrevious,
        decimal? wageCurrent,
        decimal? priceIndexPrevious,
        decimal? priceIndexCurrent,
        string sourceNote,
        DateTimeOffset fetchedAt,
        DateTimeOffset? producedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceNote);

        WagePrevious = wagePrevious;
        WageCurrent = wageCurrent;
        PriceIndexPrevious = priceIndexPrevious;
        PriceIndexCurrent = priceIndexCurrent;
        SourceNote = sourceNote;
        FetchedAt = fetchedAt;
        ProducedAt = producedAt;
    }

    /// <summary>
    /// Previous and current values form a pair; the factor is current divided by previous, so a
    /// zero previous value also yields no factor.
    /// </summary>
    public decimal? WagePrevious { get; }

    public decimal? WageCurrent { get; }

    public decimal? PriceIndexPrevious { get; }

    public decimal? PriceIndexCurrent { get; }

    public string SourceNote { get; }

    public DateTimeOffset FetchedAt { get; }

    public DateTimeOffset? ProducedAt { get; }
}
