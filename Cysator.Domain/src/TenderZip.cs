using System.IO.Compression;

namespace Cysator.Domain;

/// <summary>Rozpakowanie paczki ZIP z portalu, potrzebne do dokumentów przetargowych.</summary>
public static class TenderZip
{
    /// <summary>Wszystkie pliki z paczki jako <c>nazwa, bajty</c>; wpisy-katalogi są pomijane,
    /// uszkodzona paczka wywala się wyjątkiem, a pojedynczy nieczytelny wpis jest pomijany.</summary>
    public static IReadOnlyList<(string Name, byte[] Bytes)> Unpack(byte[] zipBytes)
    {
        // A corrupt archive makes the ZipArchive constructor throw InvalidDataException, which is
        // not caught here.
        ArgumentNullException.ThrowIfNull(zipBytes);
        using MemoryStream source = new(zipBytes, writable: false);
        using ZipArchive archive = new(source, ZipArchiveMode.Read, leaveOpen: false);
        List<(string, byte[])> files = [];
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries are skipped. Name is only the last path segment, so files in
            // different folders can come out with the same name.
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.FullName.EndsWith('/'))
            {
                continue;
            }

            try
            {
                using Stream stream = entry.Open();
                using MemoryStream buffer = new();
                // Each entry is read fully into memory.
                stream.CopyTo(buffer);
                // Only the base name is kept; folder structure is lost.
                files.Add((entry.Name, buffer.ToArray()));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException)
            {
                // Pojedynczy uszkodzony lub zaszyfrowany wpis nie blokuje wyłuskania reszty.
                _ = ex;
            }
        }

        return files;
    }
}
