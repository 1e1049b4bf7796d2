/*
 * Appends timestamped lines to one log file per day under the tender workspace. The file name
 * takes its date from the value passed to ForToday, but each line's time is read when that line is
 * written, so an instance created before midnight keeps writing to the earlier day's file.
 */
using System.Text;
using Cysator.Domain;

namespace Cysator.Desktop.Tender;

/// <summary>Dziennik przebiegów: jeden plik na dzień w folderze źródeł przetargów
/// (<c>logi/przebieg-rrrr-mm-dd.log</c>), każda linia z godziną.</summary>
public sealed class FileTenderRunLog : ITenderRunLog
{
    /// <summary>
    /// Static, so appends from every instance in the process take turns on the same lock.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _path;

    private FileTenderRunLog(string path) => _path = path;

    public static FileTenderRunLog ForToday(DateTimeOffset now) =>
        new(Path.Combine(TenderWorkspace.DefaultDirectory, "logi", $"przebieg-{now:yyyy-MM-dd}.log"));

    public void Line(string message)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, $"{DateTimeOffset.Now:HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
        }
    }
}
