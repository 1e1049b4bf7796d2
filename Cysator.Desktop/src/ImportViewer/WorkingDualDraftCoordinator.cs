using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Each flag says whether that field's editor should be reloaded from the working line; false keeps
/// the user's draft text.
/// </summary>
public readonly record struct WorkingDraftSyncPlan(bool SyncName, bool SyncUnit, bool SyncQuantity);

/// <summary>
/// Per-field dual-draft authority + clear-aware soft re-select.
/// </summary>
public sealed class WorkingDualDraftCoordinator
{
    public WorkingRawFieldEditState NameEdit { get; } = new();
    public WorkingRawFieldEditState UnitEdit { get; } = new();
    public WorkingRawFieldEditState QuantityEdit { get; } = new();

    public Guid? BoundLineId { get; private set; }
    /// <summary>After Remove+Insert</summary>
    public Guid? SoftReselectLineId { get; private set; }
    /// <summary>Clear-on-remove — reloaded editor text wins over stale focused control</summary>
    public WorkingEditableRawField? ForceSyncField { get; private set; }

    /// <summary>
    /// Call before a Remove+Insert so the listbox clear and re-select it causes are treated as
    /// staying on the same line; forceSyncField makes that one field reload even if dirty.
    /// </summary>
    public void BeginSoftReselect(Guid lineId, WorkingEditableRawField? forceSyncField = null)
    {
        SoftReselectLineId = lineId;
        ForceSyncField = forceSyncField;
    }

    public void EndSoftReselect()
    {
        SoftReselectLineId = null;
        ForceSyncField = null;
    }

    /// <summary>
    /// False when dispatch listbox clear is the Remove+Insert re-select artifact.
    /// Real selection clear must call OnWorkingCleared.
    /// </summary>
    public bool OnSelectionCleared()
    {
        // While a soft re-select is pending, the clear is ignored and BoundLineId is kept, so the
        // following OnLineSelected still counts as a re-select.
        if (SoftReselectLineId is not null)
            return false;
        BoundLineId = null;
        return true;
    }

    public WorkingDraftSyncPlan OnLineSelected(Guid lineId)
    {
        var priorLine = BoundLineId;
        BoundLineId = lineId;
        // A re-select keeps dirty drafts; selecting a different line reloads every field, which
        // discards any unapplied edits.
        var isReselect = priorLine == lineId || SoftReselectLineId == lineId;
        return new WorkingDraftSyncPlan(
            !isReselect || !NameEdit.CanApply || ForceSyncField == WorkingEditableRawField.Name,
            !isReselect || !UnitEdit.CanApply || ForceSyncField == WorkingEditableRawField.Unit,
            !isReselect || !QuantityEdit.CanApply || ForceSyncField == WorkingEditableRawField.Quantity);
    }

    /// <summary>
    /// A real clear drops the binding, any pending soft re-select and all three drafts, so a later
    /// selection of any line always reloads.
    /// </summary>
    public void OnWorkingCleared()
    {
        BoundLineId = null;
        SoftReselectLineId = null;
        ForceSyncField = null;
        NameEdit.ResetCleared();
        UnitEdit.ResetCleared();
        QuantityEdit.ResetCleared();
    }

    /// <summary>The applied field and clean peers sync after success; dirty peers keep their drafts.</summary>
    public WorkingDraftSyncPlan PlanSyncAfterSuccessfulApply(WorkingEditableRawField appliedField) =>
        new(
            appliedField == WorkingEditableRawField.Name || !NameEdit.CanApply,
            appliedField == WorkingEditableRawField.Unit || !UnitEdit.CanApply,
            appliedField == WorkingEditableRawField.Quantity || !QuantityEdit.CanApply);
}
