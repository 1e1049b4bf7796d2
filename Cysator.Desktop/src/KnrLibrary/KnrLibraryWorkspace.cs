using Cysator.Desktop.Documents;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;

namespace Cysator.Desktop.KnrLibrary;

/// <summary>
/// Warstwa desktopowa ekranu biblioteki KNR: wczytuje bibliotekę KNR z <see cref="IKnrLibraryStore"/>, scala
/// dodawane pliki .cysator przez <see cref="KnrLibraryMerger"/>, zapisuje bibliotekę i opisuje wynik
/// każdej operacji w <see cref="LastStatus"/> i <see cref="LastError"/>.
/// </summary>
public sealed class KnrLibraryWorkspace
{
    private readonly IKnrLibraryStore _store;
    private readonly ICysatorImporter _importer;
    /// <summary>
    /// Stays false until a load succeeds; every write path checks it so an unreadable file on disk
    /// is never overwritten.
    /// </summary>
    private bool _loadSucceeded;
    private KnrLibraryDocument _document = KnrLibraryDocument.Empty;

    public KnrLibraryWorkspace(IKnrLibraryStore store, ICysatorImporter? importer = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Domyślnie strict: pierwsze nieobsługiwane bajty pliku kończą wczytanie
        // tego pliku (zasada sieci bezpieczeństwa – nowy znacznik nie może się wykonać po cichu).
        _importer = importer ?? new CysatorImportScaffold(CysatorUnknownKeyPolicy.StopFile);
    }

    /// <summary>Plik biblioteki KNR w katalogu danych użytkownika – tam samo dodane ręcznie pozycje.</summary>
    public static string DefaultLibraryFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "KosztownyTajski",
        "knr-library.json");

    public KnrLibraryDocument Document => _document;

    /// <summary>Komunikat po systemowemu o ostatniej operacji (co wczytało się / co odrzucono).</summary>
    public string? LastStatus { get; private set; }

    public string? LastError { get; private set; }

    public bool IsLoaded => _loadSucceeded;

    /// <summary>Wczytuj bibliotekę z dysku. Nieczytelny plik → pusta biblioteka z komunikatem, zapis zablokowany.</summary>
    public bool Load()
    {
        var result = _store.TryLoad();
        // A success without a document is also treated as failure, so the current document stays
        // as it was.
        if (!result.Succeeded || result.Document is null)
        {
            _loadSucceeded = false;
            LastError = result.FailureReason ?? "Nie udało się wczytać biblioteki KNR.";
            LastStatus = LastError + " Zapis zablokowany, aby nie nadpisać pliku.";
            return false;
        }

        _document = result.Document;
        _loadSucceeded = true;
        LastError = null;
        LastStatus = FormatCount();
        return true;
    }

    public bool Save()
    {
        if (!_loadSucceeded)
        {
            LastError = "Nie zapisano: biblioteka na dysku jest nieczytelna. Popraw plik albo usuń go ręcznie.";
            LastStatus = LastError;
            return false;
        }

        var result = _store.TrySave(_document);
        if (!result.Succeeded)
        {
            LastError = result.FailureReason ?? "Nie udało się zapisać biblioteki KNR.";
            LastStatus = LastError;
            return false;
        }

        LastError = null;
        LastStatus = FormatCount();
        return true;
    }

    /// <summary>
    /// Wczytuje każdy plik i scala pozycje przez <see cref="KnrLibraryMerger"/>.
    /// Plik, którego nie da się wczytać, jest pomijany i liczony jako odrzucony.
    /// </summary>
    public KnrLibraryIngestSummary AddCysatorFiles(IEnumerable<(string Name, byte[] Data)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Files are not read at all while saving is blocked; the summary reports zero files and
        // Saved false.
        if (!_loadSucceeded)
        {
            LastError = "Nie dodano plików: biblioteka na dysku jest nieczytelna.";
            LastStatus = LastError;
            return new KnrLibraryIngestSummary(0, 0, 0, Saved: false);
        }

        int okFiles = 0;
        int failedFiles = 0;
        int positions = 0;
        // One timestamp is shared by every file in this batch.
        var now = DateTimeOffset.UtcNow;
        foreach (var file in files)
        {
            var result = KnrLibraryCysatorIngest.TryIngest(_importer, file.Data, file.Name, now);
            if (!result.Succeeded)
            {
                failedFiles++;
                continue;
            }

            okFiles++;
            positions += result.Drafts.Count;
            // Each file is merged right after it is read, so later files merge against earlier
            // ones from the same batch.
            _document = KnrLibraryMerger.Merge(_document, result.Drafts);
        }

        // When no file was read, nothing is saved and the disk file stays untouched.
        if (okFiles == 0)
        {
            LastStatus = $"Nie dodano pozycji (odrzucone pliki: {failedFiles}). Plik biblioteki bez zmian.";
            return new KnrLibraryIngestSummary(okFiles, failedFiles, positions, Saved: false);
        }

        var saved = Save();
        // On a failed save the status from Save, which holds the error text, is kept.
        LastStatus = saved
            ? $"{FormatCount()} Dodano z {okFiles} plików ({positions} pozycji; odrzucone pliki: {failedFiles})."
            : LastStatus;
        return new KnrLibraryIngestSummary(okFiles, failedFiles, positions, saved);
    }

    /// <summary>Dodaje ręczną pozycję – trafia do tej samej biblioteki KNR. False przy nieczytelnej bibliotece.</summary>
    public bool TryAddManual(KnrLibraryPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (!_loadSucceeded)
        {
            LastError = "Nie dodano wpisu: biblioteka na dysku jest nieczytelna.";
            LastStatus = LastError;
            return false;
        }

        // Merge does not check the flag; Save's result is what reports success.
        _document = KnrLibraryMerger.Merge(_document, new[] { position });
        return Save();
    }

    /// <summary>
    /// Dołącza pozycje ze wspólnego pakietu (<c>biblioteka-cysator-v1</c>) do lokalnej biblioteki –
    /// ta sama scalarka co przy <c>.cysator</c>. Pozycje już obecne z tego samego źródła
    /// są pomijane. Zwraca dla komunikatu liczbę dodanych i pominiętych.
    /// </summary>
    public bool TryMergeShared(IReadOnlyList<KnrLibraryPosition> positions, string sourceLabel,
        out int added, out int skipped)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);
        added = 0;
        skipped = 0;
        // Unlike the other write paths, this one tries to load again before giving up.
        if (!_loadSucceeded && !Load())
        {
            LastError = "Nie zaimportowano: biblioteka na dysku jest nieczytelna.";
            LastStatus = LastError;
            return false;
        }

        // pozycje już obecne po tym samym źródle (np. ponowny import paczki) – pominięte jako całość,
        // żeby nie zwiększać OccurrenceCount ani liczby wystąpień przy każdym pobraniu
        var existingFromSource = _document.Positions
            .Where(p => p.Sources.Any(s => string.Equals(s.FileName, sourceLabel, StringComparison.Ordinal)))
            .Select(p => p.DedupKey)
            .ToHashSet(StringComparer.Ordinal);

        var toMerge = new List<KnrLibraryPosition>();
        foreach (var p in positions)
        {
            // Add also records the key, so a key that repeats within the package is counted as
            // skipped after its first copy.
            if (!existingFromSource.Add(p.DedupKey))
            {
                skipped++;
                continue;
            }

            toMerge.Add(p);
        }

        added = toMerge.Count;
        // When everything was skipped there is nothing to save; this still counts as success.
        if (toMerge.Count == 0)
        {
            LastError = null;
            LastStatus = FormatCount();
            return true;
        }

        // The earlier document is kept so a failed save rolls the merge back. The other write
        // paths keep the changed document in memory.
        var before = _document;
        _document = KnrLibraryMerger.Merge(_document, toMerge);
        if (!Save())
        {
            _document = before;
            return false;
        }

        return true;
    }

    /// <summary>Zastępuje pozycję o tym samym <c>ImportedFrom.MarkerRawId</c> (edycja w GUI) i zapisuje bibliotekę.</summary>
    public bool TryReplace(KnrLibraryPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (!_loadSucceeded)
        {
            LastError = "Nie zapisano edycji: biblioteka na dysku jest nieczytelna.";
            LastStatus = LastError;
            return false;
        }

        _document = KnrLibraryMerger.ReplaceById(_document, position);
        return Save();
    }

    /// <summary>Usuwa pozycję o podanym MarkerRawId i zapisuje bibliotekę. False przy nieczytelnej bibliotece.</summary>
    public bool TryRemove(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        if (!_loadSucceeded)
        {
            LastError = "Nie usunięto pozycji: biblioteka na dysku jest nieczytelna.";
            LastStatus = LastError;
            return false;
        }

        _document = KnrLibraryMerger.RemoveById(_document, id);
        return Save();
    }

    public IReadOnlyList<KnrLibraryPosition> Search(string? query, string? catalogKind)
        => KnrLibraryMerger.Search(_document, query, catalogKind);

    public IReadOnlyList<string> CatalogKinds() => KnrLibraryMerger.CatalogKinds(_document);

    /// <summary>
    /// Zbiera ścieżki plików .cysator z wskazanych plików i folderów (folder = rekurencyjnie wszystkie
    /// .cysator). Kolejność deterministyczna (porządkowa).
    /// </summary>
    public static IReadOnlyList<string> CollectCysatorPaths(IEnumerable<string> filesAndFolders)
    {
        ArgumentNullException.ThrowIfNull(filesAndFolders);
        var paths = new List<string>();
        foreach (var raw in filesAndFolders)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (Directory.Exists(raw))
            {
                // The file is matched by extension in code, with no case check, and searched
                // through all subfolders.
                paths.AddRange(Directory.EnumerateFiles(raw, "*", SearchOption.AllDirectories)
                    .Where(p => p.EndsWith(".cysator", StringComparison.OrdinalIgnoreCase)));
            }
            else if (File.Exists(raw) && raw.EndsWith(".cysator", StringComparison.OrdinalIgnoreCase))
            {
                paths.Add(raw);
            }
        }

        // Duplicates are removed and sorted without regard to case, so the same input always gives
        // the same order.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Otwiera plik i przekazuje strumień do ograniczonego odczytu importu CYSATOR.</summary>
    public static CysatorImportBoundedRead.Result TryReadCysatorFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        // The stream is closed when this method returns, so the read must finish here.
        return CysatorImportBoundedRead.TryRead(stream, null, CysatorImportBoundedRead.DefaultChunkBytes);
    }

    private string FormatCount()
        => $"Biblioteka KNR: {_document.Positions.Count} pozycji. Zapis: {DefaultLibraryFilePathDisplay()}.";

    private string DefaultLibraryFilePathDisplay()
        => _store is FileSystemKnrLibraryStore fs ? fs.FilePath : DefaultLibraryFilePath;
}

public readonly record struct KnrLibraryIngestSummary(int FilesOk, int FilesFailed, int PositionsRead, bool Saved);
