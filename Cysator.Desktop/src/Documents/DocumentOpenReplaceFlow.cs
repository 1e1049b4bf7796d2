/*
 * Runs the steps for opening another document over the current one: the picker choice, then the
 * unsaved-changes decision with an optional save, then the replace. Each early stop maps to its
 * own StepResult. ResolveUnsavedGate reduces UnsavedChangesFlow's outcome to whether the flow may
 * go on.
 */
namespace Cysator.Desktop.Documents;

/// <summary>Open-other-document replace gate — picker → unsaved/save → replace.</summary>
public static class DocumentOpenReplaceFlow
{
    public enum UnsavedGate
    {
        Cancelled = 0,
        SaveFailed = 1,
        ProceedDeferDiscard = 2,
        ProceedAfterSave = 3,
    }

    public enum StepResult
    {
        PickerCancelled = 0,
        UnsavedCancelled = 1,
        SaveFailed = 2,
        ReplaceFailed = 3,
        Succeeded = 4,
    }

    public static UnsavedGate ResolveUnsavedGate(
        UnsavedChangesDecision decision,
        Func<bool> trySave)
    {
        ArgumentNullException.ThrowIfNull(trySave);
        // Any outcome not listed maps to Cancelled, so an unexpected outcome stops the flow
        // instead of replacing the document.
        return UnsavedChangesFlow.Resolve(decision, trySave) switch
        {
            UnsavedChangesFlow.Outcome.Cancelled => UnsavedGate.Cancelled,
            UnsavedChangesFlow.Outcome.SaveFailedKeepSession => UnsavedGate.SaveFailed,
            UnsavedChangesFlow.Outcome.Discarded => UnsavedGate.ProceedDeferDiscard,
            UnsavedChangesFlow.Outcome.SavedAndProceed => UnsavedGate.ProceedAfterSave,
            _ => UnsavedGate.Cancelled,
        };
    }

    /// <param name="onReplaceSucceeded">
    /// Optional post-step invoked only after a successful replace.
    /// </param>
    public static StepResult AfterTargetSelected(
        bool targetSelected,
        bool hasUnsavedWork,
        Func<UnsavedChangesDecision> decideUnsaved,
        Func<bool> trySave,
        Func<bool> tryReplace,
        Action? onReplaceSucceeded = null)
    {
        // The delegates are checked before targetSelected, so a null one throws even when the
        // picker was cancelled.
        ArgumentNullException.ThrowIfNull(decideUnsaved);
        ArgumentNullException.ThrowIfNull(trySave);
        ArgumentNullException.ThrowIfNull(tryReplace);

        if (!targetSelected)
            return StepResult.PickerCancelled;

        // decideUnsaved and trySave are called only when there is unsaved work, and both Proceed
        // gates fall through to the replace.
        if (hasUnsavedWork)
        {
            var gate = ResolveUnsavedGate(decideUnsaved(), trySave);
            if (gate == UnsavedGate.Cancelled)
                return StepResult.UnsavedCancelled;
            if (gate == UnsavedGate.SaveFailed)
                return StepResult.SaveFailed;
        }

        if (!tryReplace())
            return StepResult.ReplaceFailed;

        // Runs only after tryReplace returned true; any exception it throws propagates to the
        // caller.
        onReplaceSucceeded?.Invoke();
        return StepResult.Succeeded;
    }
}
