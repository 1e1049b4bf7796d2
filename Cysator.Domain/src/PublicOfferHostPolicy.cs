/*
 * Accepts a URL only when, after trimming, it is an absolute HTTPS address whose host is not a
 * listed denied host or, per TenderHostPolicy.HostEqualsOrSubdomain, a subdomain of one. On
 * success the parsed Uri is returned; otherwise the method returns false and the out value is
 * null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cysator.Domain;

public static class PublicOfferHostPolicy
{
    public static readonly IReadOnlyList<string> DeniedHosts =
    [
        "intercenbud.pl",
        "sekocenbud.pl",
        "cysator.pl",
        "valneza.pl",
        "bzg.pl",
        "orgbud.pl"
    ];

    public static bool TryAllow(string? url, out System.Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(url)
            || !System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, System.Uri.UriSchemeHttps, System.StringComparison.OrdinalIgnoreCase)
            || DeniedHosts.Any(host => TenderHostPolicy.HostEqualsOrSubdomain(parsed.Host, host)))
        {
            return false;
        }

        uri = parsed;
        return true;
    }
}
