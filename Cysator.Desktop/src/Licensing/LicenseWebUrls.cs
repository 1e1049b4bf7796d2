/*
 * Builds account web links from a configurable site URL, accepting only absolute https URLs and
 * falling back to the default site when the value is blank, unparsable, not https or missing from
 * the JSON.
 */
using System.Text.Json;

namespace Cysator.Desktop.Licensing;

/// <summary>Public website URLs for licence account e-mails.</summary>
public static class LicenseWebUrls
{
    public const string DefaultSiteUrl = "https://portal.example";
    public const string ConfirmPath = "/auth/potwierdzono";
    public const string ForgotPasswordPath = "/auth/zapomnialem";
    public const string ResetPasswordPath = "/auth/reset-hasla";

    /// <summary>Returns the https origin and path without a trailing slash; anything else falls back to
    /// the default site.</summary>
    public static string NormalizeSiteUrl(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return DefaultSiteUrl;
        if (!Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return DefaultSiteUrl;

        var path = uri.AbsolutePath is "" or "/" ? string.Empty : uri.AbsolutePath.TrimEnd('/');
        return uri.GetLeftPart(UriPartial.Authority) + path;
    }

    /// <summary>Reads the optional public packet. Missing means production; invalid JSON means production.</summary>
    public static string SiteUrlFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return DefaultSiteUrl;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-object root, a missing siteUrl or a non-string value all fall through to the
            // default.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("siteUrl", out var value)
                && value.ValueKind == JsonValueKind.String)
                return NormalizeSiteUrl(value.GetString());
        }
        catch (JsonException)
        {
            return DefaultSiteUrl;
        }
        return DefaultSiteUrl;
    }

    public static string Combine(string siteUrl, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return NormalizeSiteUrl(siteUrl).TrimEnd('/') + (path[0] == '/' ? path : "/" + path);
    }

    public static string EmailConfirmation(string siteUrl) => Combine(siteUrl, ConfirmPath);
    public static string ForgotPassword(string siteUrl) => Combine(siteUrl, ForgotPasswordPath);
}
