namespace Cysator.Desktop.Documents;

/// <summary>
/// UX łańca zapisu po Save/SaveAs: PENDING/parse gap przed <c>working.json</c>.
/// Użytkownik może anulować zapis lub kontynuować.
/// </summary>
public static class SaveImportGapFlow
{
    public enum Outcome
    {
        Cancelled,
        Saved,
        SaveFailed,
    }

    /// <summary>
    /// <paramref name="decision"/> decyduje, czy wywołać <paramref name="trySave"/>.
    /// </summary>
    public static Outcome Resolve(
        SaveImportGapDecision decision,
        Func<bool> trySave)
    {
        // trySave is checked even for Cancel, so a null delegate fails on every call.
        ArgumentNullException.ThrowIfNull(trySave);

        // trySave runs only on Continue. Any undefined enum value is treated as Cancel, so no save
        // is attempted.
        return decision switch
        {
            Documents.SaveImportGapDecision.Cancel => Outcome.Cancelled,
            Documents.SaveImportGapDecision.Continue =>
                trySave() ? Outcome.Saved : Outcome.SaveFailed,
            _ => Outcome.Cancelled,
        };
    }
}
