/*
 * Carries the inputs for one stored-value report: the required estimate plus optional observation,
 * working copy, session overlay, file name and licence number. The print time defaults to the
 * current local time, and resource rows are included unless turned off.
 */
using Cysator.Domain;

namespace Cysator.Reporting.Stored;

public sealed class StoredValueReportRequest
{
    public const string Disclaimer = "wartości z pliku — bez przeliczenia";

    public required CysatorReadonlyEstimate Estimate { get; init; }

    public CysatorStructuralObservation? Observation { get; init; }

    public WorkingEstimate? Working { get; init; }

    public string? FileName { get; init; }

    public DateTimeOffset PrintedAt { get; init; } = DateTimeOffset.Now;

    public string ProductName { get; init; } = "KosztownyTajski";

    public StoredSessionOverlay? Session { get; init; }

    public string? LicenseNumber { get; init; }

    public bool IncludeResourceDetails { get; init; } = true;
}
