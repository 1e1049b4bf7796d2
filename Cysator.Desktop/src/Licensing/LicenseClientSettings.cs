using Cysator.Persistence.Json;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// Activation overrides. Installed apps resolve to the built-in Koszto cloud;
/// a JSON file is only for dev/VPS overrides.
/// </summary>
public static class LicenseClientSettings
{
    internal const string LicenseCacheFolderName = "license";

    /// <summary>The licence client.json of the application's data folder under <paramref name="appDataRoot"/>.</summary>
    private static string ClientJsonPath(string dataFolderName, string appDataRoot) =>
        Path.Combine(appDataRoot, dataFolderName, LicenseCacheFolderName, "client.json");

    public static Cysator.Domain.SharedPriceListSettings Resolve(string dataFolderName)
    {
        return Resolve(
            dataFolderName,
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
    }

    /// <summary>Testable entry point — no implicit IO outside <paramref name="appDataRoot"/>.</summary>
    public static Cysator.Domain.SharedPriceListSettings Resolve(string dataFolderName, string appDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolderName);
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);

        // The license client.json override wins; then the legacy
        // shared-price-list/settings.json.
        var overridePath = ClientJsonPath(dataFolderName, appDataRoot);
        // Both files are probed up front, so a broken licence file does not stop the shared file
        // from being used.
        var licenseFile = TryLoad(overridePath);
        var sharedFile = TryLoad(Path.Combine(
            appDataRoot,
            dataFolderName,
            "shared-price-list",
            "settings.json"));
        if (licenseFile.Exists && licenseFile.Settings.IsEnabled)
        {
            return licenseFile.Settings;
        }

        if (sharedFile.Exists && sharedFile.Settings.IsEnabled)
        {
            return sharedFile.Settings;
        }

        // If either file exists but neither yields enabled settings, the result is Disabled rather
        // than the built-in defaults, so a present but broken override never silently falls back
        // to the cloud.
        if (licenseFile.Exists || sharedFile.Exists)
        {
            return Cysator.Domain.SharedPriceListSettings.Disabled;
        }

        // Only reached when neither file exists; this may throw if the built-in constants are
        // rejected.
        return KosztoClientDefaults.Settings;
    }

    /// <summary>
    /// Public web site root for customer-facing license pages (deny reasons, etc.).
    /// Defaults to the production site; override via client.json siteUrl (dev).
    /// </summary>
    public static string ResolveSiteUrl(string dataFolderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolderName);

        var path = ClientJsonPath(dataFolderName, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        // Any read or parse failure falls back to the default site, so this method never throws
        // for a bad file.
        try
        {
            if (!File.Exists(path))
            {
                return "https://license-portal.example";
            }

            return LicenseWebUrls.SiteUrlFromJson(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return "https://license-portal.example";
        }
    }

    /// <summary>
    /// Optional origin that serves the public data hosts (the e-Zamówienia tender board, TED and GUS BDL) instead of
    /// the real ones, e.g. a stand-in on this machine: client.json "publicDataUrl", https only. Null (the real hosts)
    /// when the file or the field is missing or unreadable.
    /// </summary>
    public static Uri? ResolvePublicDataUrl(string dataFolderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolderName);
        var path = ClientJsonPath(dataFolderName, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("publicDataUrl", out var value)
                   && Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri)
                   && uri.Scheme == Uri.UriSchemeHttps
                ? new Uri(uri.GetLeftPart(UriPartial.Authority))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private readonly record struct LoadedFile(bool Exists, Cysator.Domain.SharedPriceListSettings Settings);

    /// <summary>
    /// Exists is true whenever the file is present, even if it cannot be read or decoded; that flag
    /// drives the Disabled result above.
    /// </summary>
    private static LoadedFile TryLoad(string path)
    {
        if (!File.Exists(path))
        {
            return new LoadedFile(Exists: false, Cysator.Domain.SharedPriceListSettings.Disabled);
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            var result = new SharedPriceListJsonV1Codec().TryDecodeSettings(bytes);
            // Decoded but disabled settings are normalised to the shared Disabled value.
            return new LoadedFile(
                Exists: true,
                result.Settings is { IsEnabled: true } settings
                    ? settings
                    : Cysator.Domain.SharedPriceListSettings.Disabled);
        }
        catch (Exception)
        {
            return new LoadedFile(Exists: true, Cysator.Domain.SharedPriceListSettings.Disabled);
        }
    }
}
