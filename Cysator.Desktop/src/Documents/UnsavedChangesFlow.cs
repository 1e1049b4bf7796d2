/*
 * Maps the user's unsaved-changes decision to an outcome. Only Save invokes trySave, and a false
 * return gives SaveFailedKeepSession rather than proceeding. A null trySave throws even for Cancel
 * or Discard, and unknown decision values fall back to Cancelled.
 */
namespace Cysator.Desktop.Documents;

/// <summary>
/// UX decisions before Open / Import / Demo / New replaces a dirty document session.
/// </summary>
public static class UnsavedChangesFlow
{
    public enum Outcome
    {
        Cancelled,
        Discarded,
        SavedAndProceed,
        SaveFailedKeepSession,
    }

    public static Outcome Resolve(UnsavedChangesDecision decision, Func<bool> trySave)
    {
        ArgumentNullException.ThrowIfNull(trySave);

        return decision switch
        {
            UnsavedChangesDecision.Cancel => Outcome.Cancelled,
            UnsavedChangesDecision.Discard => Outcome.Discarded,
            UnsavedChangesDecision.Save => trySave()
                ? Outcome.SavedAndProceed
                : Outcome.SaveFailedKeepSession,
            _ => Outcome.Cancelled,
        };
    }
}
