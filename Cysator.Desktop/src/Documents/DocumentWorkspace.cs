/*
 * Manages one estimate document session by linking the import viewer to a document store and
 * tracking the document's id, creation time, last saved or opened envelope, writer lock and dirty
 * flag. Opening a document re-runs the importer on the stored source bytes and changes session
 * state only after that succeeds. Saving builds an envelope from the viewer's Working copy plus
 * source bytes, then writes it under a writer lock that is reused or acquired on demand. Failures
 * are recorded in LastErrorCode and LastError and returned as failed results, and each public
 * operation calls ClearError first, so the error fields describe only the latest call.
 */
using Cysator.Desktop.ImportViewer;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;

namespace Cysator.Desktop.Documents;

/// <summary>
/// Document session facade: <b>Source</b> is set only via CYSATOR import (file or document store open).
/// Save / Save as write <see cref="DocumentEnvelope"/> without CYSATOR serializer reverse path.
/// </summary>
public class DocumentWorkspace : IDisposable
{
    /// <summary>
    /// Public so callers can compare them with LastErrorCode; other failure codes are inline
    /// literals or come from the store.
    /// </summary>
    public const string NoWorkingSaveCode = "CYSATOR_DOC_UI_NO_WORKING";
    public const string NoSourceBytesSaveCode = "CYSATOR_DOC_UI_NO_SOURCE_BYTES";
    public const string OpenFailedCode = "CYSATOR_DOC_UI_OPEN_FAILED";
    public const string DiscardRestoreFailedCode = "CYSATOR_DOC_UI_DISCARD_RESTORE_FAILED";

    private readonly ImportViewerSession _viewer;
    private readonly IEstimateDocumentStore _store;
    private readonly ICysatorImporter _importer;

    /// <summary>
    /// After each public operation at most one of _opened and _writerLock is set, and
    /// ReleaseLockOnly disposes both.
    /// </summary>
    private OpenedDocument? _opened;
    private IDocumentLockSession? _writerLock;
    /// <summary>
    /// The envelope last saved or opened. ListSummaries uses it to fill gaps in the store listing,
    /// and discard uses it to restore from.
    /// </summary>
    private DocumentEnvelope? _lastSavedEnvelope;
    private Guid? _documentId;
    private DateTimeOffset? _createdUtc;
    private bool _isDirty;
    private bool _disposed;

    public DocumentWorkspace(
        ImportViewerSession viewer,
        IEstimateDocumentStore store,
        ICysatorImporter? importer = null)
    {
        _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Without an importer argument, a CysatorImportScaffold is used.
        _importer = importer ?? new CysatorImportScaffold();
    }

    public static string DefaultStoreRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KosztownyTajski");

    public bool IsDocumentDirty => _isDirty;
    public Guid? DocumentId => _documentId;
    /// <summary>
    /// A lock counts whether it came with an opened document or was acquired separately for saving.
    /// </summary>
    public bool HasActiveWriterLock => _opened?.LockSession.IsHeld == true || _writerLock?.IsHeld == true;

    public string? LastError { get; private set; }
    public string? LastErrorCode { get; private set; }

    /// <summary>Workspace document summaries, plus the just-saved document when the store listing does not contain it yet.</summary>
    public DocumentListResult ListSummaries()
    {
        var fromStore = _store.ListSummaries();

        // Merging is needed only when this session has saved or opened a document and has its id.
        if (_lastSavedEnvelope is null || _documentId is null)
            return fromStore;

        // If the store already lists this id, the store's entry wins and the result is returned
        // unchanged.
        if (fromStore.Summaries.Any(s => s.DocumentId == _documentId.Value))
            return fromStore;

        var env = _lastSavedEnvelope;
        var savedSummary = new DocumentSummary(
            env.DocumentId,
            env.Title,
            env.CreatedUtc,
            env.ModifiedUtc,
            env.SourceFileName);

        // The merged list is re-sorted newest ModifiedUtc first, so the added summary takes its
        // place by time.
        var merged = fromStore.Summaries
            .Concat(new[] { savedSummary })
            .OrderByDescending(s => s.ModifiedUtc)
            .ToList();

        // Drops skipped entries with the same id, so the document is not reported as both listed
        // and skipped; entries without an id stay.
        var skipped = fromStore.Skipped
            .Where(s => s.DocumentId is null || s.DocumentId.Value != _documentId.Value)
            .ToList();

        return new DocumentListResult(merged, skipped);
    }

    public void MarkDirty() => _isDirty = true;

    public void NotifyWorkingEdited() => MarkDirty();

    /// <summary>Release document lock/identity before a foreign CYSATOR import replaces <c>Source</c>.</summary>
    public virtual void ReleaseBeforeImportReplace() => ReleaseLockAndIdentity(clearDirty: true);

    public DocumentStoreOperationResult TrySave()
    {
        ClearError();
        // forceNewId false reuses the current id and creation time when they are known.
        var build = TryBuildEnvelope(forceNewId: false);
        if (build.Failure is not null) return build.Failure;

        return Persist(build.Envelope!, acquireLockIfNeeded: true);
    }

    public DocumentStoreOperationResult TrySaveAsNew()
    {
        ClearError();
        var build = TryBuildEnvelope(forceNewId: true);
        if (build.Failure is not null) return build.Failure;

        var envelope = build.Envelope!;
        // A brand new id cannot match any held lock, so the lock is acquired directly instead of
        // going through Persist.
        var lockResult = _store.TryAcquireWriterLock(envelope.DocumentId);
        if (!lockResult.Succeeded || lockResult.LockSession is null)
        {
            return Fail(
                lockResult.FailureCode ?? "CYSATOR_DOC_LOCKED",
                lockResult.FailureReason ?? "Nie udało się przejąć blokady nowego dokumentu.");
        }

        var saveResult = _store.Save(envelope, lockResult.LockSession);
        if (!saveResult.Succeeded)
        {
            // The lock on the new id is released when the write fails, and the current session's
            // lock and identity stay as they were.
            lockResult.LockSession.Dispose();
            return Fail(
                saveResult.FailureCode ?? "CYSATOR_DOC_IO_ERROR",
                saveResult.FailureReason ?? "Zapis nowego dokumentu nie powiódł się.");
        }

        // Only after a successful write are the old locks released and the session switched to the
        // new id, so the previous document is no longer locked here.
        ReleaseLockOnly();
        _writerLock = lockResult.LockSession;
        _opened = null;
        _lastSavedEnvelope = envelope;
        _documentId = envelope.DocumentId;
        _createdUtc = envelope.CreatedUtc;
        _isDirty = false;
        _viewer.SetWorkingStatusMessage($"Zapisano jako nowy dokument „{envelope.Title}” ({envelope.DocumentId:D}).");
        return DocumentStoreOperationResult.Success();
    }

    public DocumentOpenResult TryOpenDocument(Guid documentId)
    {
        ClearError();
        // An empty id throws instead of returning a failed result.
        ArgumentOutOfRangeException.ThrowIfEqual(documentId, Guid.Empty);

        var open = _store.TryOpen(documentId);
        if (!open.Succeeded || open.Opened is null)
        {
            // The store's code and reason are used when present, with local defaults otherwise.
            LastErrorCode = open.FailureCode ?? OpenFailedCode;
            LastError = open.FailureReason ?? "Nie udało się otworzyć dokumentu.";
            return open;
        }

        var doc = open.Opened.Document;
        SourceEstimate source;
        try
        {
            // Source is rebuilt from the stored CYSATOR bytes; if this fails the just-acquired open
            // session is disposed and the current session is left untouched.
            source = _importer.Import(doc.SourceCysatorBytes.ToArray());
        }
        catch (Exception ex)
        {
            open.Opened.Dispose();
            LastErrorCode = "CYSATOR_DOC_IO_ERROR";
            LastError = "Nie udało się odtworzyć Source z source.cysator: " + ex.Message;
            return DocumentOpenResult.Failed(LastErrorCode, LastError);
        }

        // The previous session is released only after the import succeeded, and before the viewer
        // and fields take the new document.
        ReleaseLockAndIdentity(clearDirty: false);
        // The label gives the document id in hyphenated D format.
        _viewer.ApplyPersistedDocument(source, doc.Working, $"dokument:{doc.DocumentId:D}");
        _opened = open.Opened;
        _writerLock = null;
        _lastSavedEnvelope = doc;
        _documentId = doc.DocumentId;
        _createdUtc = doc.CreatedUtc;
        _isDirty = false;
        return open;
    }

    /// <summary>Discard Working edits; restore from last saved document (or clear without document).</summary>
    public DocumentStoreOperationResult DiscardUnsavedEditsKeepingSession()
    {
        ClearError();
        // The last saved envelope is preferred, with the opened document as the fallback.
        var envelope = _lastSavedEnvelope ?? _opened?.Document;
        if (envelope is not null)
        {
            SourceEstimate source;
            try
            {
                source = _importer.Import(envelope.SourceCysatorBytes.ToArray());
            }
            catch (Exception ex)
            {
                // If the import fails, the viewer is not touched and the dirty flag keeps its
                // value.
                return Fail(
                    DiscardRestoreFailedCode,
                    "Nie udało się odtworzyć Source z source.cysator przy odrzucaniu zmian: " + ex.Message +
                    ". Kopia robocza pozostaje bez zmian.");
            }

            _viewer.ApplyPersistedDocument(source, envelope.Working, $"dokument:{envelope.DocumentId:D}");
            _isDirty = false;
            return DocumentStoreOperationResult.Success();
        }

        // With no saved or opened document, the Working copy is cleared.
        _viewer.ClearWorkingDocument();
        _isDirty = false;
        return DocumentStoreOperationResult.Success();
    }

    /// <summary>
    /// Only lock and identity are released; the viewer's contents are left as they are.
    /// </summary>
    public void DiscardUnsavedAndCloseDocumentSession() => ReleaseLockAndIdentity(clearDirty: true);

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        ReleaseLockAndIdentity(clearDirty: true);
    }

    private DocumentStoreOperationResult Persist(DocumentEnvelope envelope, bool acquireLockIfNeeded)
    {
        // The opened document's lock takes precedence over a separately acquired writer lock.
        var lockSession = _opened?.LockSession ?? _writerLock;
        // A lock is reused only if it is still held and covers this envelope's id. For example, a
        // held lock for document A while saving B leads to acquiring a lock for B.
        if (lockSession is null || !lockSession.IsHeld || lockSession.DocumentId != envelope.DocumentId)
        {
            if (!acquireLockIfNeeded)
                return Fail("CYSATOR_DOC_LOCKED", "Brak aktywnej blokady zapisu dokumentu.");

            // The old lock is dropped before acquiring, so if acquisition fails the session holds
            // no lock.
            ReleaseLockOnly();
            var lockResult = _store.TryAcquireWriterLock(envelope.DocumentId);
            if (!lockResult.Succeeded || lockResult.LockSession is null)
            {
                return Fail(
                    lockResult.FailureCode ?? "CYSATOR_DOC_LOCKED",
                    lockResult.FailureReason ?? "Nie udało się przejąć blokady dokumentu.");
            }

            lockSession = lockResult.LockSession;
            _writerLock = lockSession;
        }

        var saveResult = _store.Save(envelope, lockSession);
        if (!saveResult.Succeeded)
        {
            // On a failed write, any newly acquired lock stays held and the identity fields are
            // unchanged.
            return Fail(
                saveResult.FailureCode ?? "CYSATOR_DOC_IO_ERROR",
                saveResult.FailureReason ?? "Zapis dokumentu nie powiódł się.");
        }

        // Identity is recorded only after a successful write, so a failed first save leaves the id
        // null and the next attempt generates a fresh one.
        _documentId = envelope.DocumentId;
        _createdUtc = envelope.CreatedUtc;
        _lastSavedEnvelope = envelope;
        _isDirty = false;
        _viewer.SetWorkingStatusMessage($"Zapisano dokument „{envelope.Title}” ({envelope.DocumentId:D}).");
        return DocumentStoreOperationResult.Success();
    }

    private EnvelopeBuild TryBuildEnvelope(bool forceNewId)
    {
        if (_viewer.Working is null)
        {
            return EnvelopeBuild.Fail(Fail(NoWorkingSaveCode, "Brak aktywnej kopii roboczej — nie można zapisać dokumentu."));
        }

        byte[] sourceBytes;
        string encoding;
        string? sourceFileName;
        // Bytes from the viewer's Source take precedence over the opened document's stored bytes,
        // and the file name comes from the viewer's path.
        if (_viewer.Source is not null)
        {
            // ToArray copies the bytes, so the envelope holds its own buffer.
            sourceBytes = _viewer.Source.RawBytes.ToArray();
            encoding = _viewer.Source.EncodingName;
            sourceFileName = TryFileName(_viewer.FilePath);
        }
        else if (_opened is not null)
        {
            sourceBytes = _opened.Document.SourceCysatorBytes.ToArray();
            encoding = _opened.Document.EncodingName;
            sourceFileName = _opened.Document.SourceFileName;
        }
        else
        {
            return EnvelopeBuild.Fail(Fail(NoSourceBytesSaveCode, "Brak bajtów źródła CYSATOR w sesji — zapis wymaga zaimportowanego lub otwartego dokumentu."));
        }

        // The first save creates a new Guid, later saves reuse it, and save-as always creates one.
        var documentId = forceNewId || _documentId is null
            ? Guid.NewGuid()
            : _documentId.Value;

        // The original creation time is kept unless the id is new or the time is unknown, in which
        // case the current time is used.
        var created = forceNewId || _documentId is null || _createdUtc is null
            ? DateTimeOffset.UtcNow
            : _createdUtc.Value;

        // The digest and length describe exactly the bytes stored in the envelope, under the fixed
        // entry name.
        var digest = SourceCysatorIntegrity.ComputeSha256HexLower(sourceBytes);
        var descriptor = new SourceCysatorDescriptor("source.cysator", digest, sourceBytes.Length);

        var envelope = new DocumentEnvelope(
            documentId: documentId,
            createdUtc: created,
            modifiedUtc: DateTimeOffset.UtcNow,
            encodingName: encoding,
            sourceFileName: sourceFileName,
            sourceCysator: descriptor,
            sourceCysatorBytes: sourceBytes,
            working: _viewer.Working);

        return EnvelopeBuild.Ok(envelope);
    }

    private static string? TryFileName(string? path)
    {
        // Blank paths, and paths that Path.GetFileName rejects with ArgumentException, give null
        // instead of a file name.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private void ReleaseLockAndIdentity(bool clearDirty)
    {
        ReleaseLockOnly();
        _documentId = null;
        _createdUtc = null;
        _lastSavedEnvelope = null;
        // Callers choose whether the dirty flag survives; opening passes false because it resets
        // the flag itself afterwards.
        if (clearDirty) _isDirty = false;
    }

    private void ReleaseLockOnly()
    {
        _opened?.Dispose();
        _opened = null;
        _writerLock?.Dispose();
        _writerLock = null;
    }

    /// <summary>
    /// Records the code and reason, then returns them as a failed result.
    /// </summary>
    private DocumentStoreOperationResult Fail(string code, string reason)
    {
        LastErrorCode = code;
        LastError = reason;
        return DocumentStoreOperationResult.Failed(code, reason);
    }

    private void ClearError()
    {
        LastError = null;
        LastErrorCode = null;
    }

    /// <summary>
    /// Exactly one of Envelope or Failure is set by its factory, and callers check Failure first.
    /// </summary>
    private readonly struct EnvelopeBuild
    {
        public DocumentEnvelope? Envelope { get; private init; }
        public DocumentStoreOperationResult? Failure { get; private init; }

        public static EnvelopeBuild Ok(DocumentEnvelope envelope) => new() { Envelope = envelope };
        public static EnvelopeBuild Fail(DocumentStoreOperationResult failure) => new() { Failure = failure };
    }
}
