/*
 * Persists estimate documents on disk, one directory per document id, with a lock file per id that
 * holds an exclusive handle while a writer works. Save and TryOpen share one flow: take the writer
 * lock, run RecoverDocumentDirectory to settle any final, .writing or .bak left by an interrupted
 * save, then work with the final directory. Save stages the new copy in an empty .writing slot and
 * reloads it through the same decode, id and SHA-256/length checks used on open. It then rotates
 * final to .bak, promotes .writing and validates once more, restoring from .bak if that fails.
 * Damaged copies are moved to .corrupt- siblings instead of being deleted, and ListSummaries reads
 * only JSON headers without taking any writer lock.
 */
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

/// <summary>
/// Stores each document as a directory holding source.cysator and document.json, with `.writing` and
/// `.bak` sibling slots used during a save. A single instance serialises its own filesystem work on
/// _gate, and a per-document lock file excludes other writers.
/// </summary>
public sealed class FileSystemEstimateDocumentStore : IEstimateDocumentStore
{
    /// <summary>
    /// Resolves every path the store touches: the final, .writing and .bak directories, the lock
    /// file, the documents root, and the two file names inside a document directory.
    /// </summary>
    private readonly DocumentStoreLayout _layout;
    /// <summary>
    /// Used to encode on save and to decode on load and validation, so a save is committed only if
    /// the bytes it wrote decode again with the same codec.
    /// </summary>
    private readonly DocumentJsonV1Codec _codec = new();
    /// <summary>
    /// Excludes concurrent calls on this instance only; exclusion between instances or processes
    /// rests on the lock file.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Optional hooks run just before each file creation and directory move in a save; the
    /// one-argument constructor passes null, so the null-conditional calls then do nothing.
    /// </summary>
    private readonly DocumentStoreIoFaultInjector? _ioFaults;

    public FileSystemEstimateDocumentStore(string rootDirectory)
        : this(rootDirectory, ioFaults: null)
    {
    }

    /// <summary>
    /// The scaffold is built eagerly here and rebuilt by later calls, because the root may be
    /// removed while the store is alive.
    /// </summary>
    public FileSystemEstimateDocumentStore(string rootDirectory, DocumentStoreIoFaultInjector? ioFaults)
    {
        _layout = new DocumentStoreLayout(rootDirectory);
        _ioFaults = ioFaults;
        _layout.EnsureRootScaffold();
    }

    public DocumentStoreLayout Layout => _layout;

    /// <summary>
    /// The lock lasts as long as the FileShare.None stream handed to the session stays open, so the
    /// document stays locked until the caller releases that session.
    /// </summary>
    public DocumentStoreOperationResult TryAcquireWriterLock(Guid documentId)
    {
        // Guid.Empty is refused before any file is touched, so no lock file is ever created for
        // it.
        if (documentId == Guid.Empty)
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_GUID_INVALID", "documentId cannot be empty.");

        lock (_gate)
        {
            try
            {
                // DirectoryNotFoundException derives from IOException, so without rebuilding the
                // scaffold a missing folder would be reported as CYSATOR_DOC_LOCKED.
                _layout.EnsureRootScaffold();
                // FileShare.None is the whole locking mechanism. A second open, from this or
                // another process, throws an IOException, which is reported as CYSATOR_DOC_LOCKED.
                var stream = new FileStream(
                    _layout.LockFilePath(documentId),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return DocumentStoreOperationResult.LockAcquired(new DocumentFileLockSession(documentId, stream));
            }
            catch (IOException ex)
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_LOCKED",
                    $"Document '{documentId:D}' is locked by another writer: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException is not an IOException, so permission problems get
                // CYSATOR_DOC_IO_ERROR instead of looking like contention.
                return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
        }
    }

    public DocumentStoreOperationResult Save(DocumentEnvelope document, IDocumentLockSession writerLock)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(writerLock);

        // A session that is no longer held, or one taken for a different document, is refused
        // before any disk work or validation.
        if (!writerLock.IsHeld || writerLock.DocumentId != document.DocumentId)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_LOCKED",
                "Save requires an active writer lock for the same documentId.");
        }

        // 64 MiB, the same ceiling enforced on source.cysator when loading, so anything saved can also
        // be read back.
        if (document.SourceCysatorBytes.Length > DocumentJsonLimits.MaxSourceCysatorBytes)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_SIZE_LIMIT",
                $"source.cysator size {document.SourceCysatorBytes.Length} exceeds limit {DocumentJsonLimits.MaxSourceCysatorBytes}.");
        }

        // The line cap is checked here as well, so an oversized working set never reaches the
        // encoder.
        if (document.Working.Lines.Count > DocumentJsonLimits.MaxWorkingLines)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_SIZE_LIMIT",
                $"Working lines count {document.Working.Lines.Count} exceeds limit {DocumentJsonLimits.MaxWorkingLines}.");
        }

        lock (_gate)
        {
            try
            {
                // The prepared envelope, not the caller's, is encoded and written, so the JSON
                // descriptor and the sidecar describe the same bytes.
                var prepared = PrepareEnvelopeForSave(document);
                var encode = _codec.TryEncode(prepared);
                // Codec failure codes are passed through; the defaults apply only when the codec
                // leaves them null.
                if (!encode.Succeeded || encode.Utf8Json is null)
                {
                    return DocumentStoreOperationResult.Failed(
                        encode.FailureCode ?? "CYSATOR_DOC_JSON_INVALID",
                        encode.FailureReason ?? "JSON encode failed.");
                }

                // Slots left by an earlier interrupted save are resolved before .writing is reused
                // and final is rotated; a recovery failure returns before anything is written.
                var recovery = RecoverDocumentDirectory(document.DocumentId);
                if (!recovery.Succeeded)
                    return recovery;

                var writing = _layout.WritingDirectory(document.DocumentId);
                var final = _layout.FinalDirectory(document.DocumentId);
                var backup = _layout.BakDirectory(document.DocumentId);

                // Starting from an empty slot keeps files from an earlier attempt out of the new
                // copy.
                PrepareEmptyWritingDirectory(writing);
                WriteSidecarAndJson(writing, prepared.SourceCysatorBytes.Span, encode.Utf8Json);

                // The staged copy must pass the full open-time validation; nothing is moved unless
                // it would open.
                var writingCheck = TryLoadValidatedEnvelope(document.DocumentId, writing, requireIdMatch: true);
                if (!writingCheck.Succeeded)
                {
                    TryDeleteDirectory(writing);
                    return DocumentStoreOperationResult.Failed(
                        writingCheck.FailureCode!,
                        writingCheck.FailureReason!);
                }

                // Final is rotated to .bak before promotion, so a crash between the two moves
                // leaves a valid .bak that recovery rolls back into final.
                if (Directory.Exists(final))
                {
                    // A leftover .bak is dropped only when final is valid, since final is about to
                    // become the new .bak; with a broken final the .bak may be the only good copy,
                    // so the save stops. Directory.Move throws if the destination exists, so a
                    // .bak that survives deletion makes the next move fail with IOException.
                    if (Directory.Exists(backup))
                    {
                        if (TryLoadValidatedEnvelope(document.DocumentId, final, requireIdMatch: true).Succeeded)
                            TryDeleteDirectory(backup);
                        else
                        {
                            TryDeleteDirectory(writing);
                            return DocumentStoreOperationResult.Failed(
                                "CYSATOR_DOC_RECOVERY_FAILED",
                                "Cannot save: existing final is invalid while .bak is still present.");
                        }
                    }

                    MoveDirectory(final, backup);
                }

                MoveDirectory(writing, final);

                // Validates what actually sits at the final path after the move, not the staged
                // copy checked earlier.
                var postCheck = TryLoadValidatedEnvelope(document.DocumentId, final, requireIdMatch: true);
                if (!postCheck.Succeeded)
                {
                    // Rollback: with final gone the .bak moves back; with both present the new
                    // final is quarantined and the .bak restored; on a first save there is no
                    // .bak, so the failed final stays and only the error is returned.
                    if (Directory.Exists(backup) && !Directory.Exists(final))
                    {
                        Directory.Move(backup, final);
                    }
                    else if (Directory.Exists(backup) && Directory.Exists(final))
                    {
                        QuarantineDirectory(final, document.DocumentId, role: "copy");
                        Directory.Move(backup, final);
                    }

                    return DocumentStoreOperationResult.Failed(
                        postCheck.FailureCode ?? "CYSATOR_DOC_IO_ERROR",
                        postCheck.FailureReason ?? "Post-commit validation failed.");
                }

                // Dropping the previous version is best effort; a .bak that survives is deleted by
                // a later TryOpen or handled by the next Save.
                if (Directory.Exists(backup))
                    TryDeleteDirectory(backup);

                return DocumentStoreOperationResult.Success();
            }
            catch (IOException ex)
            {
                // An IOException, including one from a directory move, leaves the slots as they
                // stand; the next recovery run works from that layout.
                return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
        }
    }

    /// <summary>
    /// On success the lock session travels inside OpenedDocument, so the document stays locked for
    /// the caller; each failure path disposes the session before returning.
    /// </summary>
    public DocumentOpenResult TryOpen(Guid documentId)
    {
        if (documentId == Guid.Empty)
            return DocumentOpenResult.Failed("CYSATOR_DOC_GUID_INVALID", "documentId cannot be empty.");

        lock (_gate)
        {
            // Lock acquisition and recovery both happen under one hold of _gate, so no other call
            // on this instance can touch the slots in between.
            var lockAttempt = TryAcquireWriterLockUnlocked(documentId);
            if (!lockAttempt.Succeeded || lockAttempt.LockSession is null)
            {
                return DocumentOpenResult.Failed(
                    lockAttempt.FailureCode ?? "CYSATOR_DOC_LOCKED",
                    lockAttempt.FailureReason ?? "Failed to acquire writer lock.");
            }

            var session = lockAttempt.LockSession;
            var recover = RecoverDocumentDirectory(documentId);
            if (!recover.Succeeded)
            {
                session.Dispose();
                return DocumentOpenResult.Failed(recover.FailureCode!, recover.FailureReason!);
            }

            var final = _layout.FinalDirectory(documentId);
            // Reached for an id that never existed and for one whose copies were all quarantined;
            // HasQuarantineFor tells the two apart.
            if (!Directory.Exists(final))
            {
                session.Dispose();
                if (HasQuarantineFor(documentId))
                {
                    return DocumentOpenResult.Failed(
                        "CYSATOR_DOC_DAMAGED_QUARANTINED",
                        $"Uszkodzone kopie dokumentu '{documentId:D}' przeniesiono do kwarantanny (.corrupt-*), bez kasowania. Brak poprawnego final — użyj Zapisz jako nowy.");
                }

                return DocumentOpenResult.Failed(
                    "CYSATOR_DOC_RECOVERY_FAILED",
                    $"No durable document directory for '{documentId:D}'.");
            }

            // Recovery can report success without leaving a valid final, so final is validated
            // again here and its reloaded envelope is what the caller receives.
            var load = TryLoadValidatedEnvelope(documentId, final, requireIdMatch: true);
            if (!load.Succeeded || load.Envelope is null)
            {
                session.Dispose();
                return DocumentOpenResult.Failed(load.FailureCode ?? "CYSATOR_DOC_RECOVERY_FAILED", load.FailureReason ?? "Document validation failed.");
            }

            // Final has just been validated, so the older version in .bak is no longer needed; a
            // failed delete is ignored.
            var leftoverBackup = _layout.BakDirectory(documentId);
            if (Directory.Exists(leftoverBackup))
                TryDeleteDirectory(leftoverBackup);

            return DocumentOpenResult.Success(new OpenedDocument(load.Envelope, session));
        }
    }

    /// <summary>
    /// Only the directory listing happens under _gate; header reads happen outside it and take no
    /// writer lock, so they may observe a save in progress.
    /// </summary>
    public DocumentListResult ListSummaries()
    {
        var items = new List<DocumentSummary>();
        var skipped = new List<DocumentListSkip>();

        string[] dirs;
        lock (_gate)
        {
            _layout.EnsureRootScaffold();
            dirs = Directory.EnumerateDirectories(_layout.DocumentsDirectory)
                .Select(Path.GetFileName)
                .Where(static n => !String.IsNullOrEmpty(n))
                .Cast<String>()
                .ToArray();
        }

        var seenIds = new HashSet<Guid>();
        foreach (var name in dirs!)
        {
            // Parsed ids go into a set, so each document is summarised once.
            if (DocumentStoreLayout.TryParseDocumentDirectoryName(name, out var directoryId))
            {
                seenIds.Add(directoryId);
                continue;
            }

            // Quarantined copies are left out silently; any other unparsable folder is reported as
            // a skip with no document id.
            if (!name.Contains(".corrupt-", StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add(new DocumentListSkip(null, "CYSATOR_DOC_GUID_INVALID", $"Ignoring non-document folder '{name}'."));
            }
        }

        foreach (var documentId in seenIds)
        {
            var read = TryListSummaryReadOnly(documentId);
            if (read.Summary is not null)
                items.Add(read.Summary);
            else
                skipped.Add(new DocumentListSkip(documentId, read.FailureCode ?? "CYSATOR_DOC_JSON_INVALID", read.FailureReason ?? "Summary parse failed."));
        }

        // Arguments are reversed (b against a), giving newest ModifiedUtc first.
        items.Sort((a, b) => b.ModifiedUtc.CompareTo(a.ModifiedUtc));
        return new DocumentListResult(items, skipped);
    }

    /// <summary>
    /// Tries final, then .bak, then .writing and returns the first header that parses; missing or
    /// unreadable JSON moves on and is remembered. An id mismatch ends the search at once. Only
    /// document.json is read; source.cysator and its hash are not checked here.
    /// </summary>
    private ListRead TryListSummaryReadOnly(Guid documentId)
    {
        var candidates = new[]
        {
            _layout.FinalDirectory(documentId),
            _layout.BakDirectory(documentId),
            _layout.WritingDirectory(documentId),
        };

        DocumentStoreOperationResult? lastFailure = null;
        foreach (var directory in candidates)
        {
            if (!Directory.Exists(directory))
                continue;

            var jsonPath = _layout.DocumentJsonPath(directory);
            if (!File.Exists(jsonPath))
            {
                lastFailure = DocumentStoreOperationResult.Failed("CYSATOR_DOC_JSON_INVALID", "document.json missing.");
                continue;
            }

            var read = DocumentSummaryJsonReader.TryReadFromFile(jsonPath, out var parsed, out var id);
            if (!read.Succeeded || parsed is null)
            {
                lastFailure = read;
                continue;
            }

            if (id != documentId)
                return ListRead.Fail("CYSATOR_DOC_ID_MISMATCH", "Folder name does not match documentId in JSON.");

            return ListRead.Ok(parsed);
        }

        // Reports the failure from the last slot tried; if no slot directory exists at all, the
        // generic message is used.
        return ListRead.Fail(
            lastFailure?.FailureCode ?? "CYSATOR_DOC_JSON_INVALID",
            lastFailure?.FailureReason ?? "No readable document.json header for this documentId.");
    }

    /// <summary>
    /// Same acquisition as TryAcquireWriterLock but without taking _gate; its only caller shown is
    /// TryOpen, which already holds it.
    /// </summary>
    private DocumentStoreOperationResult TryAcquireWriterLockUnlocked(Guid documentId)
    {
        try
        {
            _layout.EnsureRootScaffold();
            var stream = new FileStream(
                _layout.LockFilePath(documentId),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            return DocumentStoreOperationResult.LockAcquired(new DocumentFileLockSession(documentId, stream));
        }
        catch (IOException ex)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_LOCKED",
                $"Document '{documentId:D}' is locked by another writer: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Before durable save we refresh <see cref="DocumentEnvelope.SourceCysator"/> from the bytes in memory,
    /// so live edits that updated <see cref="DocumentEnvelope.SourceCysatorBytes"/> persist a true SHA-256 + length.
    /// </summary>
    private static DocumentEnvelope PrepareEnvelopeForSave(DocumentEnvelope document)
    {
        var bytes = document.SourceCysatorBytes;
        var sha = SourceCysatorIntegrity.ComputeSha256HexLower(bytes.Span);
        // The sidecar name is always source.cysator; the user's original file name is kept
        // separately in SourceFileName.
        var descriptor = new SourceCysatorDescriptor(
            "source.cysator",
            sha,
            bytes.Length);

        // CreatedUtc is carried over while ModifiedUtc becomes the current time, so every save
        // moves the document to the top of ListSummaries.
        return new DocumentEnvelope(
            document.DocumentId,
            document.CreatedUtc,
            DateTimeOffset.UtcNow,
            document.EncodingName,
            document.SourceFileName,
            descriptor,
            bytes,
            document.Working);
    }

    /// <summary>
    /// The sidecar is written before the JSON, and each is flushed to disk before its stream
    /// closes, so both files are on disk before the directory is validated and moved.
    /// </summary>
    private void WriteSidecarAndJson(string directory, ReadOnlySpan<byte> sourceBytes, byte[] utf8Json)
    {
        var sidecarPath = _layout.SourceCysatorPath(directory);
        var jsonPath = _layout.DocumentJsonPath(directory);

        _ioFaults?.BeforeCreateFile?.Invoke(sidecarPath);
        using (var sidecar = new FileStream(sidecarPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            sidecar.Write(sourceBytes);
            sidecar.Flush(flushToDisk: true);
        }

        _ioFaults?.BeforeCreateFile?.Invoke(jsonPath);
        using (var json = new FileStream(jsonPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            json.Write(utf8Json);
            json.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Directory moves in the save path go through here so the hook sees them; recovery and
    /// rollback call Directory.Move directly and are not hooked.
    /// </summary>
    private void MoveDirectory(string source, string destination)
    {
        _ioFaults?.BeforeMoveDirectory?.Invoke(source, destination);
        Directory.Move(source, destination);
    }

    /// <summary>
    /// Branches are checked in order and the first match wins; Success means nothing blocks the
    /// caller, not that a final exists. Example: final missing, invalid .bak, any .writing matches
    /// no branch and falls to the last return, and TryOpen then reports no final.
    /// </summary>
    private DocumentStoreOperationResult RecoverDocumentDirectory(Guid documentId)
    {
        try
        {
            _layout.EnsureRootScaffold();

            var final = _layout.FinalDirectory(documentId);
            var backup = _layout.BakDirectory(documentId);
            var writing = _layout.WritingDirectory(documentId);

            // Each slot gets the full decode, id and integrity check, so a directory that exists
            // but would not open counts as broken.
            var finalOk = Directory.Exists(final) && TryLoadValidatedEnvelope(documentId, final, requireIdMatch: true).Succeeded;
            var backupOk = Directory.Exists(backup) && TryLoadValidatedEnvelope(documentId, backup, requireIdMatch: true).Succeeded;
            // Existence and validity of .writing are kept apart because several branches remove or
            // quarantine a .writing whether or not it is valid.
            var writingExists = Directory.Exists(writing);
            var writingOk = writingExists && TryLoadValidatedEnvelope(documentId, writing, requireIdMatch: true).Succeeded;

            // Healthy final: drop stray `.writing` and complete the cycle.
            if (finalOk)
            {
                if (writingExists && !writingOk)
                    TryDeleteDirectory(writing);
                return DocumentStoreOperationResult.Success();
            }

            // No final but a usable backup: a previous save rotated final away and crashed before
            // promoting the new `.writing`. Drop the `.writing` and roll the backup back into final.
            if (!Directory.Exists(final) & backupOk)
            {
                // Example: final missing, .bak valid, .writing valid: the .writing is deleted and
                // the .bak becomes final.
                if (writingExists)
                    TryDeleteDirectory(writing);
                Directory.Move(backup, final);
                return DocumentStoreOperationResult.Success();
            }

            // Aborted first save: only `.writing` exists and there is nothing to roll back to.
            if ((!Directory.Exists(final) && !Directory.Exists(backup)) & writingExists)
            {
                if (writingOk)
                {
                    Directory.Move(writing, final);
                    return DocumentStoreOperationResult.Success();
                }
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_RECOVERY_FAILED",
                    "Only an invalid .writing copy exists; refusing to promote.");
            }

            // All three slots present: a broken final with a healthy backup is set aside and the
            // backup is promoted.
            if (writingExists && Directory.Exists(final) && Directory.Exists(backup))
            {
                // If the .bak is not healthy, this branch does nothing and control continues to
                // the later checks.
                if (!finalOk & backupOk)
                {
                    QuarantineDirectory(final, documentId, role: "copy");
                    if (writingExists)
                        TryDeleteDirectory(writing);
                    Directory.Move(backup, final);
                    return DocumentStoreOperationResult.Success();
                }
            }

            // Broken final and a healthy `.bak`: move the broken final aside and promote the `.bak`.
            if (!finalOk & backupOk)
            {
                if (Directory.Exists(final))
                    QuarantineDirectory(final, documentId, role: "copy");
                if (writingExists)
                    TryDeleteDirectory(writing);
                // Directory.Move throws when the destination exists, so the .bak is moved only if
                // final is no longer there.
                if (!Directory.Exists(final))
                    Directory.Move(backup, final);
                return DocumentStoreOperationResult.Success();
            }

            // Nothing to recover (no final, no backup, no writing) — fresh state.
            if (!Directory.Exists(final) && !Directory.Exists(backup) && !writingExists)
                return DocumentStoreOperationResult.Success();

            // Both final and `.bak` are broken: quarantine them, quarantine a broken `.writing`
            // as well, or promote a healthy one.
            if (Directory.Exists(final) && Directory.Exists(backup) && !finalOk && !backupOk)
            {
                // Each quarantined copy gets a role suffix; HasQuarantineFor matches any of them
                // by prefix, so a later TryOpen reports CYSATOR_DOC_DAMAGED_QUARANTINED unless a
                // valid .writing was promoted.
                QuarantineDirectory(final, documentId, role: "final");
                QuarantineDirectory(backup, documentId, role: "bak");
                if (writingExists && !writingOk)
                {
                    QuarantineDirectory(writing, documentId, role: "writing");
                }
                else if (writingExists & writingOk)
                {
                    Directory.Move(writing, final);
                }
                return DocumentStoreOperationResult.Success();
            }

            // Unrecognized layout. Leave it as it is; TryOpen reports a broken state to the caller.
            return DocumentStoreOperationResult.Success();
        }
        catch (IOException ex)
        {
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Checks run in this order: both files present, sizes against the caps, JSON decode, id match,
    /// then hash and length of the sidecar. Every call shown passes requireIdMatch as true.
    /// </summary>
    private LoadResult TryLoadValidatedEnvelope(
        Guid expectedDocumentId,
        string documentDirectory,
        bool requireIdMatch)
    {
        try
        {
            var jsonPath = _layout.DocumentJsonPath(documentDirectory);
            var sourcePath = _layout.SourceCysatorPath(documentDirectory);

            if (!File.Exists(jsonPath))
                return LoadResult.Fail("CYSATOR_DOC_JSON_INVALID", "document.json missing.");

            if (!File.Exists(sourcePath))
                return LoadResult.Fail("CYSATOR_DOC_SOURCE_MISSING", "source.cysator missing.");

            // Sizes come from file metadata before any read, so an oversized file is never loaded
            // into memory.
            var jsonInfo = new FileInfo(jsonPath);
            if (jsonInfo.Length > DocumentJsonLimits.MaxJsonBytes)
            {
                return LoadResult.Fail(
                    "CYSATOR_DOC_SIZE_LIMIT",
                    $"document.json size {jsonInfo.Length} exceeds limit {DocumentJsonLimits.MaxJsonBytes}.");
            }

            var sourceInfo = new FileInfo(sourcePath);
            if (sourceInfo.Length > DocumentJsonLimits.MaxSourceCysatorBytes)
            {
                return LoadResult.Fail(
                    "CYSATOR_DOC_SIZE_LIMIT",
                    $"source.cysator size {sourceInfo.Length} exceeds limit {DocumentJsonLimits.MaxSourceCysatorBytes}.");
            }

            var jsonBytes = File.ReadAllBytes(jsonPath);
            var decode = _codec.TryDecode(jsonBytes);
            if (!decode.Succeeded || decode.Document is null)
            {
                return LoadResult.Fail(
                    decode.FailureCode ?? "CYSATOR_DOC_JSON_INVALID",
                    decode.FailureReason ?? "JSON decode failed.");
            }

            // The id inside the JSON must equal the id the path was built from, which catches a
            // folder copied or renamed under another id.
            if (requireIdMatch && decode.Document.DocumentId != expectedDocumentId)
            {
                return LoadResult.Fail("CYSATOR_DOC_ID_MISMATCH", "Folder documentId does not match documentId in JSON.");
            }

            var sourceBytes = File.ReadAllBytes(sourcePath);
            // A null result means the bytes match the descriptor's hash and length; otherwise it
            // carries the failure code and reason.
            var integrity = SourceCysatorIntegrity.TryVerifyAgainstBytes(decode.Document.SourceCysator, sourceBytes);
            if (integrity is not null)
            {
                return LoadResult.Fail(integrity.FailureCode!, integrity.FailureReason!);
            }

            // The envelope carries the bytes just read from disk, which were verified against the
            // descriptor from the JSON.
            var reconciled = new DocumentEnvelope(
                decode.Document.DocumentId,
                decode.Document.CreatedUtc,
                decode.Document.ModifiedUtc,
                decode.Document.EncodingName,
                decode.Document.SourceFileName,
                decode.Document.SourceCysator,
                sourceBytes,
                decode.Document.Working);

            return LoadResult.Ok(reconciled);
        }
        catch (IOException ex)
        {
            return LoadResult.Fail("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// If deletion fails, CreateDirectory leaves the existing folder in place; the two files
    /// written next use FileMode.Create and so replace any old ones.
    /// </summary>
    private static void PrepareEmptyWritingDirectory(string writing)
    {
        if (Directory.Exists(writing))
            TryDeleteDirectory(writing);

        Directory.CreateDirectory(writing);
    }

    /// <summary>
    /// Damaged copies are moved rather than deleted; the timestamp has one-second resolution, so
    /// two quarantines of the same role within a second collide.
    /// </summary>
    private void QuarantineDirectory(string directory, Guid documentId, string role = "copy")
    {
        // Format `<doc>.corrupt-<timestamp>-<role>`; on a name collision a short random suffix is appended.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var quarantinePath = Path.Combine(
            _layout.DocumentsDirectory,
            $"{DocumentStoreLayout.FormatId(documentId)}.corrupt-{stamp}-{role}");
        if (Directory.Exists(quarantinePath))
            quarantinePath = $"{quarantinePath}-{Guid.NewGuid():N}"[..(quarantinePath.Length + 9)];

        Directory.Move(directory, quarantinePath);
    }

    /// <summary>
    /// A case-insensitive prefix match over the direct children of the documents directory, so a
    /// quarantine of any role counts.
    /// </summary>
    private bool HasQuarantineFor(Guid documentId)
    {
        var prefix = $"{DocumentStoreLayout.FormatId(documentId)}.corrupt-";
        if (!Directory.Exists(_layout.DocumentsDirectory)) return false;

        foreach (var name in Directory.EnumerateDirectories(_layout.DocumentsDirectory))
        {
            var leaf = Path.GetFileName(name);
            if (leaf is not null && leaf.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// IO and permission errors are ignored, so callers cannot assume the directory is gone
    /// afterwards.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Envelope is set only by Ok, and FailureCode and FailureReason only by Fail.
    /// </summary>
    private readonly struct LoadResult
    {
        public bool Succeeded { get; private init; }
        public DocumentEnvelope? Envelope { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static LoadResult Ok(DocumentEnvelope envelope) => new()
        {
            Succeeded = true,
            Envelope = envelope,
        };

        public static LoadResult Fail(string code, string reason) => new()
        {
            Succeeded = false,
            FailureCode = code,
            FailureReason = reason,
        };
    }

    /// <summary>
    /// Success is signalled only by a non-null Summary; there is no separate flag.
    /// </summary>
    private readonly struct ListRead
    {
        public DocumentSummary? Summary { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static ListRead Ok(DocumentSummary summary) => new()
        {
            Summary = summary,
        };

        public static ListRead Fail(string code, string reason) => new()
        {
            FailureCode = code,
            FailureReason = reason,
        };
    }
}
