/*
 * Saves a document workspace only after the session's pending working drafts are applied. If
 * applying fails, nothing is saved and a failed result is returned with the apply step's code and
 * reason, or fixed fallbacks when those are null.
 */
using System;
using Cysator.Persistence;

namespace Cysator.Desktop.Documents;

/// <summary>Zastosuj szkice przed zapisem pliku .cysator.</summary>
public static class DocumentSaveWithDrafts
{
    public static DocumentStoreOperationResult TrySave(
        ImportViewer.ImportViewerSession session,
        ImportViewer.WorkingDualDraftCoordinator drafts,
        DocumentWorkspace workspace,
        bool asNew = false)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(workspace);

        var apply = ImportViewer.WorkingDraftCommit.TryApplyPending(session, drafts);
        if (!apply.Succeeded)
        {
            return DocumentStoreOperationResult.Failed(
                apply.FailureCode ?? "CYSATOR_DRAFT_NO_BOUND_LINE",
                apply.FailureReason ?? "Nie udało się zastosować szkiców przed zapisem.");
        }

        // The workspace is marked as edited only when at least one draft was actually applied;
        // zero applied drafts leave its state as it was.
        if (apply.AppliedCount > 0)
        {
            workspace.NotifyWorkingEdited();
        }

        // asNew picks a save into a new document instead of the current one.
        return asNew ? workspace.TrySaveAsNew() : workspace.TrySave();
    }
}
