namespace Cysator.Desktop.ImportViewer;

using Cysator.Domain;

/// <summary>
/// Ensures the session has a working estimate; on success the document
/// workspace, when given, is notified of the edit.
/// </summary>
public static class CysatorImportWorkingBootstrap
{
    /// <returns>
    /// The attempt (refusal is data, never a throw). Callers that notify
    /// DocumentWorkspace may pass its instance; null skips the notification.
    /// </returns>
    public static WorkingEstimateCreateResult TryEnsureWorking(
        ImportViewerSession session,
        Documents.DocumentWorkspace? documents = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A refusal comes back in the result; the workspace is notified only when creation
        // succeeded.
        var attempt = session.TryCreateWorking();
        if (attempt.Succeeded)
        {
            documents?.NotifyWorkingEdited();
        }

        return attempt;
    }
}
