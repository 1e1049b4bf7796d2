/*
 * Decides whether a path may be fetched under robots.txt rules for a given user agent. Parse reads
 * the text line by line, groups consecutive User-agent lines with the rules that follow them, and
 * keeps the rules of groups that name our agent. It falls back to the * group only when the named
 * groups contributed no rules. Allows then compares the longest matching Allow and Disallow
 * prefixes, with Allow winning ties.
 */
namespace Cysator.Domain;

/// <summary>Uproszczone, ale ostrożne stosowanie zasad pliku <c>robots.txt</c> dla naszego
/// User-Agenta (RFC 9309: dopasowanie najdłuższej ścieżki, Allow wygrywa remis).</summary>
public static class TenderRobotsTxt
{
    /// <summary>Czy adres ścieżki <paramref name="path"/> (zaczynający się od <c>/</c>) jest
    /// dla danego User-Agenta dozwolony. Pusty plik / brak wpisu = dozwolone.</summary>
    public static bool Allows(string robotsTxt, string path, string userAgent)
    {
        ArgumentNullException.ThrowIfNull(robotsTxt);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(userAgent);

        // An empty list means no group applies or the applicable groups hold no rules, and both
        // cases permit access.
        IReadOnlyList<(bool Allow, string Path)> rules = Parse(robotsTxt, userAgent);
        if (rules.Count == 0)
        {
            return true;
        }

        // Rule paths begin with "/", so a bare path gets one for the prefix comparison; for
        // example "foo" becomes "/foo".
        string target = path.StartsWith('/') ? path : "/" + path;
        string? bestDisallow = null;
        string? bestAllow = null;
        foreach ((bool allow, string rulePath) in rules)
        {
            if (!target.StartsWith(rulePath, StringComparison.Ordinal))
            {
                continue;
            }

            if (allow)
            {
                if (bestAllow is null || rulePath.Length > bestAllow.Length)
                {
                    bestAllow = rulePath;
                }
            }
            else if (bestDisallow is null || rulePath.Length > bestDisallow.Length)
            {
                bestDisallow = rulePath;
            }
        }

        // Ties go to Allow: with "Allow: /a" and "Disallow: /a", both of length 2, the target
        // "/a/b" is allowed.
        if (bestAllow is not null && (bestDisallow is null || bestAllow.Length >= bestDisallow.Length))
        {
            return true;
        }

        // Reached when no Allow matched or a longer Disallow matched, so the path is allowed only
        // if no Disallow matched at all.
        return bestDisallow is null;
    }

    /// <summary>Reguły sekcji, które pasują do nas; bez takich — sekcji <c>*</c>;
    /// bez żadnej — pusta lista (wolno).</summary>
    public static IReadOnlyList<(bool Allow, string Path)> Parse(string robotsTxt, string userAgent)
    {
        string ua = KnrSearchText.Fold(userAgent);
        // The short name is the folded agent text before the first space, slash or parenthesis, so
        // for "name/1.0 (info)" it is the folded "name".
        string shortName = ua.Split([' ', '/', '('])[0];

        bool hasStar = false;
        List<(bool Allow, string Path)> rules = [];
        List<(bool Allow, string Path)> starRules = [];
        List<(bool Allow, string Path)> current = [];
        bool currentIsStar = false;
        bool currentMatches = false;
        bool lastWasAgent = false;

        // A group naming us adds its rules to the result, otherwise a * group adds them to the
        // fallback, and any other group is dropped. A group that lists both us and * counts as
        // ours.
        void Flush()
        {
            if (currentMatches)
            {
                rules.AddRange(current);
            }
            else if (currentIsStar)
            {
                starRules.AddRange(current);
                hasStar = true;
            }

            current.Clear();
            currentIsStar = false;
            currentMatches = false;
        }

        foreach (string rawLine in robotsTxt.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = rawLine.Trim();
            // Strips a trailing comment; a line holding only a comment becomes empty and is
            // skipped.
            if (line.Length == 0 || line.StartsWith('#') || line.Contains('#'))
            {
                int hash = line.IndexOf('#');
                if (hash >= 0)
                {
                    line = line[..hash].Trim();
                }

                if (line.Length == 0)
                {
                    continue;
                }
            }

            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            string field = KnrSearchText.Fold(line[..colon]);
            string value = line[(colon + 1)..].Trim();

            if (field == "user-agent")
            {
                // A User-agent line after rules closes the previous group; consecutive User-agent
                // lines share one group.
                if (!lastWasAgent)
                {
                    Flush();
                }

                string agent = KnrSearchText.Fold(value);
                bool isStar = agent == "*";
                currentIsStar |= isStar;
                // An agent token matches when the full folded agent or its short name contains it;
                // "*" never sets this flag.
                currentMatches |= agent.Length > 0 && !isStar && (ua.Contains(agent, StringComparison.Ordinal) || shortName.Contains(agent, StringComparison.Ordinal));
                lastWasAgent = true;
                continue;
            }

            if (field is not ("disallow" or "allow"))
            {
                continue;
            }

            lastWasAgent = false;

            // Pusty Disallow w RFC znaczy „nie dotyczy" (bez efektu) — pomijamy, nie pozwalamy.
            if (field == "disallow" && value.Length == 0)
            {
                continue;
            }

            // An Allow with an empty value is stored as "/", which matches every path.
            current.Add((field == "allow", value.Length == 0 ? "/" : value));
        }

        // Commits the last group, since no later User-agent line closes it.
        Flush();

        return rules.Count > 0 ? rules : hasStar ? starRules : [];
    }
}
