/*
 * Applies the pending name, unit and quantity drafts from WorkingDualDraftCoordinator to the
 * session's working estimate in one call. It then resets each applied editor from the value the
 * working copy now holds. Steps run in a fixed order: collect the drafts that can be applied,
 * require a working copy and a bound line, send every change together, and sync the editors only
 * after success. The outcome is a Result carrying either the applied count or a failure code and
 * reason.
 */
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Commit szkiców pól roboczych (nazwa, jm., ilość) z [WorkingDualDraftCoordinator] do [ImportViewerSession].</summary>
public static class WorkingDraftCommit
{
    /// <summary>
    /// The properties have private init, so outside code gets values only through Ok and Failed;
    /// default(Result) reads as a failure with no code.
    /// </summary>
    public readonly struct Result
    {
        public bool Succeeded
        {
            get;
            private init;
        }

        public string? FailureCode
        {
            get;
            private init;
        }

        public string? FailureReason
        {
            get;
            private init;
        }

        public int AppliedCount
        {
            get;
            private init;
        }

        public static Result Ok(int appliedCount) =>
            new()
            {
                Succeeded = true,
                AppliedCount = appliedCount,
            };

        public static Result Failed(string code, string reason) =>
            new()
            {
                Succeeded = false,
                FailureCode = code,
                FailureReason = reason,
            };
    }

    public const string NoBoundLineCode = "CYSATOR_DRAFT_NO_BOUND_LINE";
    public const string NoWorkingCode = "CYSATOR_DRAFT_NO_WORKING";

    /// <summary>
    /// Stosuje wszystkie szkice z [CanApply] w jednej operacji na kopii roboczej.
    /// </summary>
    public static Result TryApplyPending(ImportViewerSession session, WorkingDualDraftCoordinator drafts)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(drafts);

        var pending = CollectPending(drafts);
        // Having nothing to apply counts as success with zero, even when there is no working copy
        // or bound line, because those checks come later.
        if (pending.Count == 0)
            return Result.Ok(0);

        if (session.Working is null)
        {
            return Result.Failed(
                NoWorkingCode,
                "Brak aktywnej kopii roboczej — nie można zastosować szkiców edycji przed zapisem.");
        }

        if (!drafts.BoundLineId.HasValue)
        {
            return Result.Failed(
                NoBoundLineCode,
                "Szkice edycji nie są powiązane z pozycją — wybierz linię lub zastosuj pola ręcznie przed zapisem.");
        }

        var lineId = drafts.BoundLineId.Value;
        // Changes keep the collection order of Name, Unit, Quantity, and each one carries the
        // editor's raw text.
        var changes = new (WorkingEditableRawField Field, string Text)[pending.Count];
        for (var index = 0; index < pending.Count; index++)
            changes[index] = (pending[index].Field, pending[index].State.EditorText);

        // If the session reports failure, no edit state is reset, so the drafts stay for
        // correction. Missing failure details are replaced with a generic code and message.
        var result = session.TryUpdateWorkingLineRawFields(lineId, changes);
        if (!result.Succeeded)
        {
            return Result.Failed(
                result.FailureCode ?? "CYSATOR_WORKING_RAW_INVALID_VALUE",
                result.FailureReason ?? "Nie udało się zastosować szkiców edycji do kopii roboczej.");
        }

        // When the line or field cannot be found again, the editor is still reset, marked as
        // having a value and keeping its own text.
        foreach (var item in pending)
        {
            var editState = item.State;
            var field = item.Field;
            if (!TrySyncEditStateFromWorking(session.Working, lineId, field, editState))
                editState.ResetFromWorkingField(WorkingFieldPresence.Value, editState.EditorText);
        }

        return Result.Ok(pending.Count);
    }

    private static List<(WorkingRawFieldEditState State, WorkingEditableRawField Field)> CollectPending(
        WorkingDualDraftCoordinator drafts)
    {
        // The capacity of 3 matches the three editable fields checked below.
        var pending = new List<(WorkingRawFieldEditState State, WorkingEditableRawField Field)>(3);

        if (drafts.NameEdit.CanApply)
            pending.Add((drafts.NameEdit, WorkingEditableRawField.Name));

        if (drafts.UnitEdit.CanApply)
            pending.Add((drafts.UnitEdit, WorkingEditableRawField.Unit));

        if (drafts.QuantityEdit.CanApply)
            pending.Add((drafts.QuantityEdit, WorkingEditableRawField.Quantity));

        return pending;
    }

    private static bool TrySyncEditStateFromWorking(
        WorkingEstimate working,
        Guid lineId,
        WorkingEditableRawField field,
        WorkingRawFieldEditState editState)
    {
        WorkingLine? workingLine = null;
        // Linear search by LineId; the first matching line is used.
        foreach (var candidate in working.Lines)
        {
            if (candidate.LineId == lineId)
            {
                workingLine = candidate;
                break;
            }
        }

        if (workingLine is null)
            return false;

        var rawField = field switch
        {
            WorkingEditableRawField.Name => workingLine.Name,
            WorkingEditableRawField.Unit => workingLine.Unit,
            WorkingEditableRawField.Quantity => workingLine.Quantity,
            _ => null,
        };

        // An unknown field or a line without that raw field leaves the caller to fall back.
        if (rawField is null)
            return false;

        // The editor takes the presence and current raw text from the working line, so it shows
        // what the working copy now stores.
        editState.ResetFromWorkingField(rawField.Presence, rawField.CurrentRaw);
        return true;
    }
}
