/*
 * Stores tender evidence under one root directory: settings.json, review.json and manual.json at
 * the root, one JSON file per run under runs, and one subfolder per document id holding the
 * downloaded file and its meta.json. Every operation takes the same lock. Fixed-name files and
 * runs are written through Write, which stages a .writing file and renames it over the target.
 * Document saves are deduplicated by the SHA-256 of their content, found by scanning every
 * meta.json. Missing files or folders read as defaults or empty lists, and I/O or access errors
 * become failed results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

/// <summary>Append-mostly evidence store under one explicitly chosen directory.</summary>
public sealed class FileSystemTenderSourceStore : ITenderSourceStore
{
    /// <summary>
    /// One lock per instance, shared by reads, Write and TrySaveDocument, so the SHA scan and the
    /// write that follows it form one step for callers of this instance.
    /// </summary>
    private readonly object _gate = new();

    public FileSystemTenderSourceStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = Path.GetFullPath(directory);
        SettingsPath = Path.Combine(DirectoryPath, "settings.json");
        ReviewPath = Path.Combine(DirectoryPath, "review.json");
        ManualPath = Path.Combine(DirectoryPath, "manual.json");
        // runs lies inside the root, so the folder enumerations in TryListDocuments and
        // TryFindBySha visit it like any document folder.
        RunsDirectory = Path.Combine(DirectoryPath, "runs");
    }

    public string DirectoryPath { get; }
    public string SettingsPath { get; }
    public string ReviewPath { get; }
    public string ManualPath { get; }
    public string RunsDirectory { get; }

    public TenderSourceStoreResult TryLoadSettings()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return TenderSourceStoreResult.OkSettings(TenderSettings.Default);
                var settings = TenderSourceJsonV1.ReadSettings(File.ReadAllBytes(SettingsPath));
                // A settings file that parses to null is reported as invalid JSON rather than
                // replaced by defaults.
                return settings is null
                    ? TenderSourceStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "Niepoprawne ustawienia przetargów.")
                    : TenderSourceStoreResult.OkSettings(settings);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public TenderSourceStoreResult TrySaveSettings(TenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The success result is built through the callback, so it is produced only after the
        // rename has succeeded.
        return Write(SettingsPath, TenderSourceJsonV1.Settings(settings), () => TenderSourceStoreResult.OkSettings(settings));
    }

    public TenderSourceStoreResult TrySaveDocument(TenderDocumentRecord document, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(bytes);
        lock (_gate)
        {
            try
            {
                // The hash comes from the bytes passed in, so the record written below carries the
                // content's hash, not whatever the caller's record held.
                var sha = TenderSha256.Of(bytes);
                var existing = TryFindBySha(sha);
                // The same content stored under another id is reused instead of stored again.
                if (existing is not null && !string.Equals(existing.Id, document.Id, StringComparison.OrdinalIgnoreCase))
                    return TenderSourceStoreResult.OkDocument(existing);
                // Reached when no stored document has this hash, or when the match has the same id
                // (compared case-insensitively), in which case its file and meta.json are
                // rewritten.
                var folder = Path.Combine(DirectoryPath, document.Id);
                Directory.CreateDirectory(folder);
                // Sanitize keeps only the last path segment of FileName, so directory parts are
                // dropped and the file is written directly into the id folder.
                var filePath = Path.Combine(folder, Sanitize(document.FileName));
                File.WriteAllBytes(filePath, bytes);
                // The stored record copies the caller's fields but swaps in the computed hash and
                // a path relative to the root, e.g. id "a1" with FileName "sub/x.pdf" gives the
                // file name x.pdf inside folder a1.
                var stored = new TenderDocumentRecord(document.Id, document.SchemaVersion, document.Url, document.NoticeId,
                    document.Ocid, document.Buyer, document.Voivodeship, document.PriceLevel, document.DeclaredPriceSource,
                    document.DownloadedAt, sha, document.FileName, Path.Combine(document.Id, Path.GetFileName(filePath)));
                // meta.json is written after the content file and directly, without staging;
                // listing and the SHA scan recognise a document only through this file.
                File.WriteAllBytes(Path.Combine(folder, "meta.json"), TenderSourceJsonV1.Document(stored));
                return TenderSourceStoreResult.OkDocument(stored);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public TenderSourceStoreResult TryListDocuments()
    {
        lock (_gate)
        {
            try
            {
                if (!Directory.Exists(DirectoryPath)) return TenderSourceStoreResult.OkDocuments(Array.Empty<TenderDocumentRecord>());
                var result = new List<TenderDocumentRecord>();
                foreach (var directory in Directory.EnumerateDirectories(DirectoryPath))
                {
                    var meta = Path.Combine(directory, "meta.json");
                    // Folders whose meta.json is missing or reads as null are skipped rather than
                    // failing the list, and the result keeps directory enumeration order,
                    // unsorted.
                    if (File.Exists(meta) && TenderSourceJsonV1.ReadDocument(File.ReadAllBytes(meta)) is { } document)
                        result.Add(document);
                }
                return TenderSourceStoreResult.OkDocuments(result);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public TenderSourceStoreResult TrySaveRun(TenderRunSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // The run id becomes the file name, so saving a run with an existing id replaces that
        // run's file.
        return Write(Path.Combine(RunsDirectory, $"{summary.Id}.json"), TenderSourceJsonV1.Run(summary), () => TenderSourceStoreResult.OkRun(summary));
    }

    public TenderSourceStoreResult TryListRuns()
    {
        lock (_gate)
        {
            try
            {
                if (!Directory.Exists(RunsDirectory)) return TenderSourceStoreResult.OkRuns(Array.Empty<TenderRunSummary>());
                var items = new List<TenderRunSummary>();
                foreach (var file in Directory.EnumerateFiles(RunsDirectory, "*.json"))
                    if (TenderSourceJsonV1.ReadRun(File.ReadAllBytes(file)) is { } run) items.Add(run);
                // Run files that read as null are skipped, and the rest are ordered newest first
                // by StartedAt.
                return TenderSourceStoreResult.OkRuns(items.OrderByDescending(r => r.StartedAt).ToArray());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public TenderSourceStoreResult TrySaveReview(IReadOnlyList<TenderReviewItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return Write(ReviewPath, TenderSourceJsonV1.Review(items), () => TenderSourceStoreResult.OkReview(items));
    }

    public TenderSourceStoreResult TryLoadReview()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(ReviewPath))
                    return TenderSourceStoreResult.OkReview(Array.Empty<TenderReviewItem>());
                return TenderSourceStoreResult.OkReview(TenderSourceJsonV1.ReadReview(File.ReadAllBytes(ReviewPath)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public TenderSourceStoreResult TrySaveManual(IReadOnlyList<TenderManualLink> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        return Write(ManualPath, TenderSourceJsonV1.Manual(links), () => TenderSourceStoreResult.OkManual(links));
    }

    public TenderSourceStoreResult TryLoadManual()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(ManualPath))
                    return TenderSourceStoreResult.OkManual(Array.Empty<TenderManualLink>());
                return TenderSourceStoreResult.OkManual(TenderSourceJsonV1.ReadManual(File.ReadAllBytes(ManualPath)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    /// <summary>
    /// Shared writer for fixed-name files and runs. It creates the parent folder, writes
    /// path.writing, then renames it over the target with overwrite, so the target is replaced by a
    /// completed file rather than written in place.
    /// </summary>
    private TenderSourceStoreResult Write(string path, byte[] utf8, Func<TenderSourceStoreResult> ok)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temporary = path + ".writing";
                // Unlike the price-list store, the staged bytes are not decoded back before the
                // rename.
                File.WriteAllBytes(temporary, utf8);
                File.Move(temporary, path, overwrite: true);
                return ok();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return TenderSourceStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    /// <summary>
    /// A linear scan of every folder's meta.json, so its cost grows with the number of stored
    /// documents. Hashes are compared ignoring case. It takes no lock itself and is called from
    /// inside TrySaveDocument's lock.
    /// </summary>
    private TenderDocumentRecord? TryFindBySha(string sha)
    {
        if (!Directory.Exists(DirectoryPath)) return null;
        foreach (var dir in Directory.EnumerateDirectories(DirectoryPath))
        {
            var meta = Path.Combine(dir, "meta.json");
            if (File.Exists(meta) && TenderSourceJsonV1.ReadDocument(File.ReadAllBytes(meta)) is { } document
                && string.Equals(document.Sha256, sha, StringComparison.OrdinalIgnoreCase)) return document;
        }
        return null;
    }

    private static string Sanitize(string fileName)
    {
        var name = Path.GetFileName(fileName);
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        // A name that is empty or whitespace after stripping falls back to dokument.bin, e.g. a
        // FileName ending in a directory separator, for which GetFileName returns an empty string.
        return string.IsNullOrWhiteSpace(name) ? "dokument.bin" : name;
    }
}
