/*
 * Turns tender-run results into read-only grid rows whose properties are strings fixed at
 * construction with Polish culture. It covers run summaries with their counts, items held for
 * review, links left for manual handling, and fetched documents. Each constructor rejects null and
 * copies or formats each value once. Review and manual rows also keep the wrapped object
 * reachable.
 */
namespace Cysator.Desktop.Tender;

using System.Globalization;
using Cysator.Domain;

public sealed class TenderRunRow
{
    public TenderRunRow(TenderRunSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        // StartedAt is shifted to the machine's local time zone before formatting.
        Started = summary.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", culture);
        // Counts use the default numeric format, so they carry no thousands separators.
        Notices = summary.Notices.ToString(culture);
        Documents = summary.Documents.ToString(culture);
        Prices = summary.Prices.ToString(culture);
        Auto = summary.AutoApproved.ToString(culture);
        Review = summary.Review.ToString(culture);
        Manual = summary.ManualLinks.ToString(culture);
        Text = summary.Text;
    }

    public string Started { get; }

    public string Notices { get; }

    public string Documents { get; }

    public string Prices { get; }

    public string Auto { get; }

    public string Review { get; }

    public string Manual { get; }

    public string Text { get; }
}

public sealed class TenderReviewRow
{
    public TenderReviewRow(TenderReviewItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        Type = item.Row.Type;
        Index = item.Row.Index;
        Name = item.Row.Name;
        Price = item.Row.Price.ToString("0.00", culture);
        Reason = item.Reason;
        Snippet = item.Row.Snippet;
        Location = (item.Row.Page is { } page ? $"s. {page}" : string.Empty) +
                   (item.Row.Line is { } line ? $" l. {line}" : string.Empty);
        // Shows the notice id of the document the row was read from.
        Source = item.Row.Document.NoticeId;
    }

    public TenderReviewItem Item { get; }

    public string Type { get; }

    public string Index { get; }

    public string Name { get; }

    public string Price { get; }

    public string Reason { get; }

    public string Snippet { get; }

    public string Location { get; }

    public string Source { get; }
}

public sealed class TenderManualRow
{
    public TenderManualRow(TenderManualLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        Link = link;
        Url = link.Url;
        Notice = link.NoticeId;
        Reason = link.Reason;
        Title = link.Title;
        Domain = link.Domain;
    }

    public TenderManualLink Link { get; }

    public string Url { get; }

    public string Notice { get; }

    public string Reason { get; }

    public string Title { get; }

    public string Domain { get; }
}

public sealed class TenderFetchedRow
{
    public TenderFetchedRow(TenderFetchedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        FileName = document.FileName;
        Kind = document.KindLabel;
        // The price count is the only field formatted here; the other texts are copied as they
        // are.
        Prices = document.PriceCount.ToString(CultureInfo.GetCultureInfo("pl-PL"));
        Notice = document.NoticeId;
        Buyer = document.Buyer;
    }

    public string FileName { get; }

    public string Kind { get; }

    public string Prices { get; }

    public string Notice { get; }

    public string Buyer { get; }
}
