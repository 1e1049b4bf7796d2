using Cysator.Desktop.ImportViewer;
using Cysator.Domain;

namespace Cysator.Desktop.Documents;

/// <summary>
/// Import-with-replace: session import commit before document workspace release.
/// UI may bind workspace to published import state after success.
/// </summary>
public static class CysatorImportSessionReplace
{
    public readonly struct Result
    {
        public bool Succeeded { get; private init; }
        public bool ReleasedDocumentSession { get; private init; }
        public string? FailureMessage { get; private init; }

        public static Result Ok() => new()
        {
            Succeeded = true,
            ReleasedDocumentSession = true,
        };

        public static Result ImportFailed(string message) => new()
        {
            Succeeded = false,
            ReleasedDocumentSession = false,
            FailureMessage = message,
        };

        public static Result StaleGeneration() => new()
        {
            Succeeded = false,
            ReleasedDocumentSession = false,
            FailureMessage = "Import CYSATOR nie został zastosowany (nieaktualna generacja wczytywania). Sesja dokumentu bez zmian.",
        };
    }

    /// <summary>
    /// Commits the CYSATOR snapshot on the import session first. Failed import leaves previous Working/import intact;
    /// stale generation also leaves session intact.
    /// </summary>
    public static Result TryCompleteImportThenReleaseDocument(
        ImportViewerSession session,
        DocumentWorkspace documents,
        byte[] rawBytes,
        string filePath,
        int generation)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(rawBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        CompleteImportOutcome outcome;
        try
        {
            // The import is committed on the session before anything on the document workspace is
            // touched.
            outcome = session.CompleteImport(rawBytes, filePath, generation);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure result; the document session is not released and the
            // previous working state stays as it was.
            return Result.ImportFailed("Nie udało się zaimportować pliku CYSATOR: " + ex.Message);
        }

        // A newer load has superseded this generation, so the document is left as is.
        if (!outcome.Applied)
            return Result.StaleGeneration();

        // Release happens only after a successful, current import, so a failed import never leaves
        // the user with no document.
        documents.ReleaseBeforeImportReplace();
        return Result.Ok();
    }
}
