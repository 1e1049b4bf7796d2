/*
 * Cleans the manual-download list by dropping help and legal pages and duplicate URLs. It keeps
 * the first occurrence of each URL, in input order.
 */
namespace Cysator.Domain;

/// <summary>Odfiltrowuje oczywiste śmieci z „Do ręcznego pobrania”: instrukcje, regulaminy,
/// rejestracja, strony informacyjne — nie są rynkowymi cenami.</summary>
public static class TenderManualLinks
{
    private static readonly string[] SkipFolded =
    [
        "instrukcje", "instrukcja", "regulamin", "rejestracja", "/strona/"
    ];

    public static bool IsHelpOrLegal(TenderManualLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // URL, reason and title are folded and searched together, so a matching word in any of
        // them drops the link.
        var hay = KnrSearchText.Fold(link.Url + " " + link.Reason + " " + link.Title);
        return SkipFolded.Any(token => hay.Contains(token, StringComparison.Ordinal));
    }

    public static IReadOnlyList<TenderManualLink> FilterAndDedupe(IEnumerable<TenderManualLink> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<TenderManualLink>();
        foreach (var link in links)
        {
            // A URL is recorded as seen before the help check, so later duplicates of a dropped
            // link are dropped too. URLs that differ only in case count as duplicates.
            if (link is null || !seen.Add(link.Url) || IsHelpOrLegal(link))
            {
                continue;
            }

            result.Add(link);
        }

        return result;
    }
}
