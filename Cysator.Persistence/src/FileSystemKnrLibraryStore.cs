/*
 * Keeps the KNR library in a single JSON file at a fixed path. Loading decodes the file or returns
 * an empty library when it does not exist. Saving writes the encoded JSON to a .writing file
 * beside the target, decodes that file back from disk and only then moves it over the target. Both
 * operations take one instance lock and return IO and permission errors as CYSATOR_DOC_IO_ERROR
 * results.
 */
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

public sealed class FileSystemKnrLibraryStore : IKnrLibraryStore
{
    private readonly KnrLibraryJsonV1Codec _codec = new();
    /// <summary>
    /// Serialises load and save within this instance only; other instances or processes using the
    /// same file are not coordinated.
    /// </summary>
    private readonly object _gate = new();

    public FileSystemKnrLibraryStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The full path is resolved once, against the current directory at construction, so later
        // working-directory changes do not move the file.
        FilePath = Path.GetFullPath(filePath);
    }

    public string FilePath { get; }

    public KnrLibraryStoreResult TryLoad()
    {
        lock (_gate)
        {
            try
            {
                // A missing file is not an error; the caller simply starts from an empty library.
                if (!File.Exists(FilePath))
                    return KnrLibraryStoreResult.Ok(KnrLibraryDocument.Empty);

                var bytes = File.ReadAllBytes(FilePath);
                return _codec.TryDecode(bytes);
            }
            catch (IOException ex)
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
        }
    }

    public KnrLibraryStoreResult TrySave(KnrLibraryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        lock (_gate)
        {
            try
            {
                var encoded = _codec.TryEncode(document);
                if (!encoded.Succeeded || encoded.Utf8Json is null)
                    return encoded;

                var directory = Path.GetDirectoryName(FilePath);
                // GetDirectoryName yields null or empty for a root or bare path, in which case no
                // directory is created.
                if (!String.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                var stagingPath = FilePath + ".writing";
                File.WriteAllBytes(stagingPath, encoded.Utf8Json);

                // The staged file is read back from disk instead of reusing the in-memory bytes,
                // so what gets moved in is exactly what decoded.
                var verified = _codec.TryDecode(File.ReadAllBytes(stagingPath));
                if (!verified.Succeeded)
                {
                    TryDelete(stagingPath);
                    return verified;
                }

                // Until this move the existing file is untouched; overwrite: true lets the staged
                // file replace it.
                File.Move(stagingPath, FilePath, overwrite: true);
                return KnrLibraryStoreResult.Ok(document);
            }
            catch (IOException ex)
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
        }
    }

    /// <summary>
    /// Only IOException is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
