/*
 * Reasons that block applying an update; None is the zero and default value.
 */
namespace Cysator.Desktop.Updates;

public enum UpdateApplyBlock
{
    None,
    PeriodEnded,
    MissingReleaseDate
}
