/*
 * Keeps price-list documents as one JSON file per id in a single directory, with settings.json
 * beside them. Every operation runs under one lock and goes through the shared codec. Loads and
 * listings decode bytes straight from disk. Saves encode first, stage the bytes and decode them
 * back, and only then replace the target. I/O and access errors come back as a failed result
 * carrying the exception message instead of being thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

public sealed class FileSystemPriceListStore : IPriceListStore
{
    private readonly PriceListJsonV1Codec _codec = new();
    /// <summary>
    /// Lock taken by every public operation, so a listing or load on this instance never runs while
    /// a save on the same instance is half done.
    /// </summary>
    private readonly object _gate = new();

    public FileSystemPriceListStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = Path.GetFullPath(directory);
        // settings.json żyje obok dokumentów.
        SettingsPath = Path.Combine(DirectoryPath, "settings.json");
    }

    public string DirectoryPath { get; }

    public string SettingsPath { get; }

    public PriceListStoreResult TryList()
    {
        lock (_gate)
        {
            try
            {
                // A missing directory is treated as an empty store rather than an error; the save
                // methods create it on demand.
                if (!Directory.Exists(DirectoryPath))
                    return PriceListStoreResult.OkList(Array.Empty<PriceListDocument>());

                var result = new List<PriceListDocument>();
                foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.json"))
                {
                    // settings.json matches the *.json pattern but is not a price list, so it is
                    // skipped, compared case-insensitively.
                    if (string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var decoded = _codec.TryDecode(File.ReadAllBytes(path));
                    // Files that fail to decode are dropped silently instead of failing the whole
                    // listing.
                    if (decoded.Succeeded && decoded.Document is not null)
                        result.Add(decoded.Document);
                }

                // Rok i kwartał malejąco, potem status.
                return PriceListStoreResult.OkList(result
                    .OrderByDescending(d => d.Quarter.Year)
                    .ThenByDescending(d => d.Quarter.Quarter)
                    .ThenBy(d => d.Status)
                    .ToArray());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission failures are caught here; any other exception from the
                // codec or the sort reaches the caller.
                return PriceListStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public PriceListStoreResult TryLoad(string id)
    {
        // Checked before taking the lock, so a blank id throws ArgumentException instead of
        // returning a failed result.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        lock (_gate)
        {
            try
            {
                var path = DocumentPath(id);
                if (!File.Exists(path))
                    return PriceListStoreResult.Failed("CYSATOR_DOC_SOURCE_MISSING", "Brak pliku cennika.");
                return _codec.TryDecode(File.ReadAllBytes(path));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return PriceListStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public PriceListStoreResult TrySave(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            try
            {
                var encoded = _codec.TryEncode(document);
                // An encoding failure is returned unchanged before any directory or file is
                // touched.
                if (!encoded.Succeeded || encoded.Utf8Json is null)
                    return encoded;

                Directory.CreateDirectory(DirectoryPath);
                var path = DocumentPath(document.Id);
                // Same-directory temp file, verified before it overwrites the document.
                var staging = path + ".writing";
                File.WriteAllBytes(staging, encoded.Utf8Json);
                // Reading the staged bytes back and decoding them checks what actually reached the
                // disk, not just the in-memory buffer.
                var verified = _codec.TryDecode(File.ReadAllBytes(staging));
                if (!verified.Succeeded)
                {
                    // On a failed check the staging file is removed and the existing document
                    // stays as it was.
                    TryDelete(staging);
                    return verified;
                }

                // The move with overwrite swaps in the verified file in one rename; staging sits
                // in the same directory, so the rename stays on one volume.
                File.Move(staging, path, overwrite: true);
                return PriceListStoreResult.Ok(document);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return PriceListStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    /// <summary>Brak pliku ⇒ ustawienia domyślne.</summary>
    public PriceListStoreResult TryLoadSettings()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return PriceListStoreResult.OkSettings(PriceListSettings.Default);
                return _codec.TryDecodeSettings(File.ReadAllBytes(SettingsPath));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return PriceListStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    public PriceListStoreResult TrySaveSettings(PriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            try
            {
                var encoded = _codec.TryEncodeSettings(settings);
                if (!encoded.Succeeded || encoded.Utf8Json is null)
                    return encoded;
                Directory.CreateDirectory(DirectoryPath);
                // Unlike TrySave, settings are written directly onto settings.json with no staging
                // file and no read-back check.
                File.WriteAllBytes(SettingsPath, encoded.Utf8Json);
                return PriceListStoreResult.OkSettings(settings);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return PriceListStoreResult.Failed("CYSATOR_DOC_IO_ERROR", exception.Message);
            }
        }
    }

    /// <summary>
    /// The id is used as the file name as given, e.g. id "abc" gives DirectoryPath/abc.json.
    /// </summary>
    private string DocumentPath(string id) =>
        Path.Combine(DirectoryPath, $"{id}.json");

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; a staging file that is already gone is a no-op.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}
