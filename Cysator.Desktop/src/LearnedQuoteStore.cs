using Cysator.Domain;

namespace Cysator.Desktop;

/// <summary>
/// Dysk biblioteki wyceny zachowań z korekty: jeden plik
/// <c>%LOCALAPPDATA%/CallaTia/biblioteka-wycen/pozycje.json</c>
/// (wersjonowane JSON, zob. <c>LearnedQuoteLibrary</c>).
/// </summary>
public static class LearnedQuoteStore
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CallaTia", "biblioteka-wycen", "pozycje.json");

    /// <summary>Wczytuje bibliotekę; brak pliku to pusta biblioteka. Błąd odczytu lub
    /// nieudane odczytanie JSON zwraca <c>false</c>.</summary>
    public static bool TryLoad(out LearnedQuoteLibrary library)
    {
        library = new LearnedQuoteLibrary();
        // A missing file counts as success with an empty library, so a first run is not an error.
        if (!File.Exists(FilePath)) return true;
        try
        {
            return LearnedQuoteLibrary.TryFromJson(File.ReadAllText(FilePath), out library);
        }
        catch (IOException)
        {
            // Only read and access errors map to false; other exceptions propagate.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Zapis: najpierw pełna kopia do <c>.tmp</c>, potem zastąpienie pliku, żeby
    /// awaria w połowie nie zostawiła uszkodzonej biblioteki na miejscu starej.</summary>
    public static void Save(LearnedQuoteLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        string target = FilePath;
        string? dir = Path.GetDirectoryName(target);
        // Without a directory part the save is skipped silently.
        if (string.IsNullOrEmpty(dir)) return;
        Directory.CreateDirectory(dir);
        string tmp = target + ".tmp";
        File.WriteAllText(tmp, library.ToJson());
        // A .tmp left by an interrupted save is overwritten by the next write.
        File.Move(tmp, target, overwrite: true);
    }
}
