namespace Cysator.Persistence;

/// <summary>
/// Deterministic on-disk layout for the persistence application service: all names are pure functions of `rootDirectory + documentId`, which
/// is what makes `ListSummaries` able to skip a `<guid>.writing/` leftover without
/// false-positively treating it as an active document.
/// </summary>
public sealed class DocumentStoreLayout
{
    public const string DocumentsFolderName = "documents";
    public const string LocksFolderName = "locks";
    public const string DocumentJsonFileName = "document.json";
    public const string SourceCysatorFileName = "source.cysator";
    public const string WritingSuffix = ".writing";
    public const string BakSuffix = ".bak";
    public const string LockFileExtension = ".lock";

    public DocumentStoreLayout(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = Path.GetFullPath(rootDirectory);
        DocumentsDirectory = Path.Combine(RootDirectory, DocumentsFolderName);
        LocksDirectory = Path.Combine(RootDirectory, LocksFolderName);
    }

    public string RootDirectory { get; }

    public string DocumentsDirectory { get; }

    public string LocksDirectory { get; }

    public string FinalDirectory(Guid documentId) => Path.Combine(DocumentsDirectory, FormatId(documentId));

    public string WritingDirectory(Guid documentId) => Path.Combine(DocumentsDirectory, FormatId(documentId) + WritingSuffix);

    public string BakDirectory(Guid documentId) => Path.Combine(DocumentsDirectory, FormatId(documentId) + BakSuffix);

    public string LockFilePath(Guid documentId) => Path.Combine(LocksDirectory, FormatId(documentId) + LockFileExtension);

    public string DocumentJsonPath(string documentDirectory) => Path.Combine(documentDirectory, DocumentJsonFileName);

    public string SourceCysatorPath(string documentDirectory) => Path.Combine(documentDirectory, SourceCysatorFileName);

    /// <summary>
    /// "D" format (lowercase, hyphenated, no braces) keeps every derived path identical for the
    /// same id.
    /// </summary>
    public static string FormatId(Guid documentId) => documentId.ToString("D");

    /// <summary>
    /// Recognizes only the exact `<guid>`, `<guid>.writing` and `<guid>.bak` shapes;
    /// anything else (`<guid>.corrupt-…`, arbitrary names) is rejected so the store never
    /// treats unrelated directories as documents.
    /// </summary>
    public static bool TryParseDocumentDirectoryName(string directoryName, out Guid documentId)
    {
        documentId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(directoryName))
        {
            return false;
        }

        // Checked before suffix stripping, so a name such as `<guid>.corrupt-x.bak` is still
        // rejected.
        if (directoryName.Contains(".corrupt-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var core = directoryName;
        // At most one suffix is removed; `<guid>.bak.writing` leaves `<guid>.bak`, which fails to
        // parse.
        if (core.EndsWith(WritingSuffix, StringComparison.OrdinalIgnoreCase))
        {
            core = core[..^WritingSuffix.Length];
        }
        else if (core.EndsWith(BakSuffix, StringComparison.OrdinalIgnoreCase))
        {
            core = core[..^BakSuffix.Length];
        }

        // Guid.TryParse also accepts other formats such as braced ids, so a name need not match
        // FormatId to be recognized.
        return Guid.TryParse(core, out documentId) && documentId != Guid.Empty;
    }

    /// <summary>
    /// Idempotent; Directory.CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public void EnsureRootScaffold()
    {
        Directory.CreateDirectory(DocumentsDirectory);
        Directory.CreateDirectory(LocksDirectory);
    }
}
