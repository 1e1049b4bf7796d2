namespace Cysator.Domain;

/// <summary>Migawka postępu zasilania, pokazywana na ekranie.</summary>
/// <param name="Stage">Co robi proces teraz.</param>
/// <param name="DayIndex">Numer obecnego dnia okna.</param>
/// <param name="DayCount">Ile dni należy przejść.</param>
/// <param name="Notices">Ile postępowań z okna zostało już rozpatrzonych.</param>
/// <param name="Documents">Ile dokumentów zostało już sprawdzonych przez model.</param>
/// <param name="Prices">Ile linii cenowych dojechało z postępowań.</param>
/// <param name="Review">Ile dokumentów czeka na człowieka.</param>
/// <param name="Manual">Ile postępowań nie udało się pobrać i trzeba je zrobić ręcznie.</param>
/// <param name="CurrentTitle">Tytuł postępowania, nad którym właśnie pracuje.</param>
/// <param name="CurrentBuyer">Zamawiający — ten z dokumentu, skąd właśnie pochodzi cena.</param>
/// <param name="Fraction">Postęp w <c>0..1</c>; wartości spoza przedziału są przycinane.</param>
/// <param name="Running">Czy trwa poszukiwanie.</param>
/// <param name="Cancelled">Czy użytkownik poprosił o przerwanie.</param>
/// <param name="Status">Zdanie wprost o tym, co się dzieje i na co czeka — a nie techniczny komunikat.</param>
public sealed class TenderRunProgress(string stage, int dayIndex, int dayCount, int notices, int documents, int prices,
    int review, int manual, string currentTitle, string currentBuyer, double fraction, bool running, bool cancelled,
    string status)
{
    /// <summary>
    /// A null stage throws ArgumentNullException, and a blank stage throws ArgumentException.
    /// </summary>
    public string Stage { get; } = !string.IsNullOrWhiteSpace(stage) ? stage
        : throw (stage is null
            ? new ArgumentNullException(nameof(stage))
            : new ArgumentException("Etap postępu zasilania jest wymagany.", nameof(stage)));

    public int DayIndex { get; } = dayIndex;

    public int DayCount { get; } = dayCount;

    public int Notices { get; } = notices;

    public int Documents { get; } = documents;

    public int Prices { get; } = prices;

    public int Review { get; } = review;

    public int Manual { get; } = manual;

    /// <summary>
    /// The title and buyer are stored unchecked and may be null.
    /// </summary>
    public string CurrentTitle { get; } = currentTitle;

    public string CurrentBuyer { get; } = currentBuyer;

    /// <summary>
    /// Clamped for display: 1.3 gives 1 and -0.2 gives 0.
    /// </summary>
    public double Fraction { get; } = Math.Clamp(fraction, 0, 1);

    public bool Running { get; } = running;

    public bool Cancelled { get; } = cancelled;

    /// <summary>
    /// Status may be empty but not null.
    /// </summary>
    public string Status { get; } = status ?? throw new ArgumentNullException(nameof(status));

    /// <summary>Liczniki w jednym zdaniu.</summary>
    public string Counters =>
        $"Ogłoszenia {Notices} · dzień {DayIndex}/{DayCount} · dokumenty {Documents} · ceny {Prices} · do sprawdzenia {Review}";
}
