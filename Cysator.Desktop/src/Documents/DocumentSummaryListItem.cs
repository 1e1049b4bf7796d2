/*
 * Wraps a persisted DocumentSummary for a list view, with a placeholder title for blank titles and
 * a subtitle showing the local modification time and the hyphenated id.
 */
using Cysator.Persistence;

namespace Cysator.Desktop.Documents;

public sealed class DocumentSummaryListItem
{
    public DocumentSummaryListItem(DocumentSummary summary)
    {
        Summary = summary;
        Title = string.IsNullOrWhiteSpace(summary.Title) ? "(bez tytułu)" : summary.Title;
        Subtitle = $"Zmodyfikowano: {summary.ModifiedUtc.LocalDateTime:yyyy-MM-dd HH:mm}  ·  Id: {summary.DocumentId:D}";
    }

    public DocumentSummary Summary { get; }
    public string Title { get; }
    public string Subtitle { get; }
}
