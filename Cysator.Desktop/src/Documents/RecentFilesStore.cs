/*
 * Keeps a most-recent-first list of up to MaxItems rooted file paths in a JSON string array. Load
 * drops blank entries and paths whose file no longer exists, and read, parse or access errors give
 * an empty list. Add removes case-insensitive duplicates, puts the new path first and rewrites the
 * file, ignoring write errors.
 */
using System.Text.Json;

namespace Cysator.Desktop.Documents;

public sealed class RecentFilesStore
{
    public const int MaxItems = 8;
    private readonly string _filePath;

    public RecentFilesStore(string filePath) => _filePath = filePath;

    public static RecentFilesStore UnderAppData(string dataFolderName) =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            dataFolderName,
            "recent-files.json"));

    public IReadOnlyList<string> Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return Array.Empty<string>();
            var raw = File.ReadAllText(_filePath);
            var list = JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>();
            // Filtering happens before Take, so up to MaxItems existing paths are returned even
            // when stale entries come first.
            return list.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Take(MaxItems).ToList();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return;
        // Add goes through Load, so stale paths are pruned from the file whenever a path is added.
        var list = Load().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Insert(0, path);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(list.Take(MaxItems)));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
