/*
 * Holds the result of splitting tender attachments into downloads to queue and links left for
 * manual handling. TenderQueuedDownload pairs each link with its notice and rejects nulls.
 */
namespace Cysator.Domain;

/// <summary>Podział załączników wg prostej bramki pobrania.</summary>
public sealed class TenderAttachmentRoute
{
    public TenderAttachmentRoute(
        IReadOnlyList<TenderQueuedDownload> downloads,
        IReadOnlyList<TenderManualLink> manual)
    {
        // Both lists are copied into arrays, so later changes to the caller's lists do not affect
        // the route.
        Downloads = downloads.ToArray();
        Manual = manual.ToArray();
    }

    public IReadOnlyList<TenderQueuedDownload> Downloads { get; }

    public IReadOnlyList<TenderManualLink> Manual { get; }
}

public sealed class TenderQueuedDownload
{
    public TenderQueuedDownload(TenderNotice notice, TenderAttachmentLink link)
    {
        Notice = notice ?? throw new ArgumentNullException(nameof(notice));
        Link = link ?? throw new ArgumentNullException(nameof(link));
    }

    public TenderNotice Notice { get; }

    public TenderAttachmentLink Link { get; }
}
