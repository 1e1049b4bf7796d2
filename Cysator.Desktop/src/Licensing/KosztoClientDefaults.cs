using Cysator.Domain;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// Fallback built-in Koszto Cloud connection used when no local
/// <c>settings.json</c> override exists. This lets an end user install
/// the application and activate their license key without any setup,
/// while a power user / VPS operator can still override the project
/// by editing AppData.
///
/// These values are intentionally safe to ship inside the client
/// binary: the URL is the public Koszto Cloud project host and the
/// key is the anon (publishable) key. A service-role key is rejected
/// by the licensing client.
/// </summary>
public static class KosztoClientDefaults
{
    // The anon key is a publishable client key by design; a service-role
    // key must never land in this binary.
    public const string SupabaseUrl       = "https://licensing-backend.example";
    /// <summary>
    /// The placeholder text is passed through TryCreate like any other key, so whether it yields
    /// enabled settings decides between returning settings and throwing on first access.
    /// </summary>
    public const string AnonKey           = "<SUPABASE_ANON_KEY>";

    /// <summary>
    /// Evaluated on every get; each read re-validates the constants through TryCreate and may throw
    /// InvalidOperationException.
    /// </summary>
    public static SharedPriceListSettings Settings
    {
        get
        {
            var result = SharedPriceListSettings.TryCreate(
                SupabaseUrl,
                AnonKey);

            var settings = result.Settings;
            // A non-null but disabled result is treated the same as a rejected one, so callers
            // never receive disabled settings from here.
            if (settings is null || !settings.IsEnabled)
            {
                // Hard-fail here: this is a programming error (bad constants
                // committed to the repo), not a user condition. Surfacing it
                // at start-up is far better than silently disabling phone
                // sharing.
                throw new InvalidOperationException(
                    $"Wbudowane ustawienia Koszto zostały odrzucone ({result.FailureCode ?? "disabled"}).");
            }

            return settings;
        }
    }
}
