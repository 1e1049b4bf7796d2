/*
 * Sorts each attachment link of each notice into automatic downloads or links for manual download.
 * Every link passes a fixed chain of checks: URL shape, proceeding page, host policy, robots.txt
 * fetched through the caller's callback, and then the robots rules. The first check that fails
 * sends the link to the manual list with a reason, and only links that pass every check are
 * queued.
 */
namespace Cysator.Domain;

public static class TenderAttachmentRouter
{
    public static TenderAttachmentRoute Route(
        IEnumerable<TenderNotice> notices,
        Func<Uri, string?> robotsTxtForHost)
    {
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentNullException.ThrowIfNull(robotsTxtForHost);

        var queued = new List<TenderQueuedDownload>();
        var manual = new List<TenderManualLink>();

        foreach (var notice in notices)
        {
            foreach (var link in notice.Attachments)
            {
                // Only absolute http or https URLs go on. A relative path or an ftp link is listed
                // for manual download with its raw text.
                if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) ||
                    uri.Scheme is not ("http" or "https"))
                {
                    manual.Add(new TenderManualLink(link.Url, notice.NoticeId, "niepoprawny URL", notice.Title));
                    continue;
                }

                // Proceeding-page links are dropped silently and land in neither list.
                if (TenderProceedingPage.IsProceedingUrl(uri.AbsoluteUri))
                {
                    continue;
                }

                // Robots are passed as allowing here, so Classify can only return a host verdict.
                // Because the host check runs first, no robots.txt is ever requested for a denied
                // or unlisted host.
                var hostVerdict = TenderHostPolicy.Classify(uri, robotsAllowsPath: true);
                if (hostVerdict == TenderSkipReason.DeniedHost || hostVerdict == TenderSkipReason.NotAllowedHost)
                {
                    manual.Add(new TenderManualLink(
                        uri.AbsoluteUri,
                        notice.NoticeId,
                        TenderHostPolicy.ManualReason(hostVerdict),
                        notice.Title));
                    continue;
                }

                // GetLeftPart(Authority) keeps the scheme, the host and any non-default port, so a
                // link on bip.example.pl:8443 asks for its robots.txt on that same port.
                var robotsUrl = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/robots.txt");
                var robotsText = robotsTxtForHost(robotsUrl);
                // A null from the callback means no robots.txt was available, and the link is then
                // not downloaded automatically.
                if (robotsText is null)
                {
                    manual.Add(new TenderManualLink(
                        uri.AbsoluteUri,
                        notice.NoticeId,
                        "brak robots.txt — nie pobieram automatycznie",
                        notice.Title));
                    continue;
                }

                if (!TenderRobotsTxt.Allows(robotsText, uri.AbsolutePath, TenderHostPolicy.UserAgent))
                {
                    manual.Add(new TenderManualLink(
                        uri.AbsoluteUri,
                        notice.NoticeId,
                        TenderHostPolicy.ManualReason(TenderSkipReason.RobotsDisallow),
                        notice.Title));
                    continue;
                }

                queued.Add(new TenderQueuedDownload(notice, link));
            }
        }

        return new TenderAttachmentRoute(queued, manual);
    }
}
