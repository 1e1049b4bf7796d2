namespace Cysator.Domain;

/// <summary>Zgoda użytkownika na udział w anonimowej, wspólnej bazie cen: czy jest włączona, kiedy
/// została udzielona i odwołana, anonimowy identyfikator oraz miejsce (województwo, miejscowość).</summary>
/// <remarks>Zgoda działa tylko wtedy, gdy jest włączona, nie została odwołana i ma poprawny
/// identyfikator (<see cref="IsActive"/>).</remarks>
public sealed class UserContributionConsent
{
    public UserContributionConsent(bool enabled, DateTimeOffset? grantedAt, DateTimeOffset? revokedAt,
        string? contributorId, string? voivodeship, string? locality)
    {
        Enabled = enabled;
        GrantedAt = grantedAt;
        RevokedAt = revokedAt;
        // Blank values are stored as null, and others are trimmed.
        ContributorId = string.IsNullOrWhiteSpace(contributorId) ? null : contributorId.Trim();
        Voivodeship = string.IsNullOrWhiteSpace(voivodeship) ? null : voivodeship.Trim();
        Locality = string.IsNullOrWhiteSpace(locality) ? null : locality.Trim();
    }

    /// <summary>Czy użytkownik włączył udział.</summary>
    public bool Enabled { get; }

    /// <summary>Czas akceptacji.</summary>
    public DateTimeOffset? GrantedAt { get; }

    /// <summary>Czas odwołania; <c>null</c> = zgoda nie została odwołana.</summary>
    public DateTimeOffset? RevokedAt { get; }

    /// <summary>Anonimowy identyfikator: <c>"inst_"</c> i 32 znaki szesnastkowe (<see cref="UserContributionIds.IsValid"/>).</summary>
    public string? ContributorId { get; }

    public string? Voivodeship { get; }

    public string? Locality { get; }

    /// <summary>Czy zgoda jest włączona (<see cref="Enabled"/>), nieodwołana i ma poprawny identyfikator (<see cref="UserContributionIds.IsValid"/>).</summary>
    public bool IsActive =>
        Enabled && RevokedAt is null && UserContributionIds.IsValid(ContributorId);

    /// <summary>Odwołana kopia zgody, która zachowuje czas akceptacji (<see cref="GrantedAt"/>), identyfikator (<see cref="ContributorId"/>) i miejsce.</summary>
    public UserContributionConsent Revoke(DateTimeOffset at) =>
        new(enabled: false, GrantedAt, revokedAt: at, ContributorId, Voivodeship, Locality);

    /// <summary>Brak zgody.</summary>
    public static UserContributionConsent Off { get; } =
        new(enabled: false, grantedAt: null, revokedAt: null, contributorId: null, voivodeship: null, locality: null);
}

/// <summary>Tworzenie i sprawdzanie identyfikatora <see cref="UserContributionConsent.ContributorId"/>: <c>"inst_"</c> i 32 znaki szesnastkowe.</summary>
public static class UserContributionIds
{
    /// <summary>
    /// Only lowercase hex matches, so an uppercase identifier is invalid.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Pattern =
        new("^inst_[0-9a-f]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Nowy losowy identyfikator z kryptograficznego generatora liczb losowych.</summary>
    public static string Create()
    {
        // 16 random bytes give exactly the 32 hex digits the pattern requires, and they are
        // lowercased to match it.
        byte[] bytes = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return "inst_" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Czy identyfikator ma poprawną postać.</summary>
    public static bool IsValid(string? id) => id is not null && Pattern.IsMatch(id);
}
