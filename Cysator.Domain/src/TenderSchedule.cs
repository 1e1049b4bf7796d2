namespace Cysator.Domain;

/// <summary>Czy samodzielne zasilanie powinno ruszyć samo po aktywacji widgetu.</summary>
public static class TenderSchedule
{
    /// <summary>Tak — gdy samodzielność jest włączona, a kwartał albo się zmienił, albo nigdy nie liczył się.</summary>
    public static bool ShouldRunAtStartup(TenderSettings settings, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.AutonomyEnabled)
        {
            return false;
        }

        PriceListQuarter quarter = PriceListQuarter.FromDate(now);
        // It has never run, so it starts at once.
        if (settings.LastRunAt is not { } lastRunAt)
        {
            return true;
        }

        PriceListQuarter last = PriceListQuarter.FromDate(lastRunAt);
        // Both year and quarter are compared, so the same quarter of a different year also
        // triggers a run.
        return last.Year != quarter.Year || last.Quarter != quarter.Quarter;
    }
}
