/*
 * Defines the three accepted legal_origin codes and an upload request that is checked against
 * them. Validate gathers every title, origin and declaration problem into one list instead of
 * stopping at the first.
 */
namespace Cysator.Domain;

/// Skąd biblioteka KNR może trafić do katalogu wspólnego. Katalogi wydawców w ogóle nie wchodzą w grę (SharedKnrSourceGuard).
public static class SharedKnrLegalOrigin
{
    /// Własnoręcznie tworzone kosztorysy.
    public const string UserAuthored = "user_authored";

    /// Użytkownik ma licencję pozwalającą na udostępnienie.
    public const string UserLicensed = "user_licensed";

    /// Domena publiczna lub darmowe źródło.
    public const string PublicDomain = "public_domain";

    /// <summary>
    /// Ordinal after trimming: " user_authored " passes, but "User_Authored" fails.
    /// </summary>
    public static bool IsValid(string? origin) =>
        origin is not null && All.Contains(origin.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Matches only the exact codes; any other value, including null, maps to "nieznane".
    /// </summary>
    public static string Label(string? origin) => origin switch
    {
        UserAuthored => "własne kosztorysy autora",
        UserLicensed => "licencja użytkownika pozwalająca na udostępnienie",
        PublicDomain => "domena publiczna / darmowe źródło",
        _ => "nieznane",
    };

    /// <summary>
    /// This order is the one shown in both error messages that list the allowed codes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [UserAuthored, UserLicensed, PublicDomain];
}

/// Co SharedKnrUploader przyjmuje do publikacji: pod jaką etykietą (title), skąd obiekt (legal_origin), deklaracja (contributor_declaration) i notatki.
public sealed record SharedKnrUploadRequest(
    string? Title,
    string? LegalOrigin,
    string? ContributorDeclaration,
    string? Notes)
{
    /// <summary>
    /// Measured after Trim, so 29 characters padded with spaces still fail.
    /// </summary>
    public const int MinimumDeclarationLength = 30;
    /// <summary>
    /// Also measured after Trim: 200 characters pass and 201 fail.
    /// </summary>
    public const int MaximumTitleLength = 200;

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Title))
        {
            errors.Add("Brak tytułu biblioteki (--title).");
        }
        else if (Title.Trim().Length > MaximumTitleLength)
        {
            errors.Add($"Tytuł biblioteki dłuższy niż {MaximumTitleLength} znaków.");
        }

        if (string.IsNullOrWhiteSpace(LegalOrigin))
        {
            errors.Add($"Brak legal_origin (--legal-origin: {string.Join(" | ", SharedKnrLegalOrigin.All)}).");
        }
        else if (!SharedKnrLegalOrigin.IsValid(LegalOrigin))
        {
            errors.Add($"Nieznane legal_origin „{LegalOrigin.Trim()}” (dozwolone: {string.Join(", ", SharedKnrLegalOrigin.All)}).");
        }

        if (string.IsNullOrWhiteSpace(ContributorDeclaration))
        {
            errors.Add("Brak contributor_declaration (--declaration): oświadczenie o prawie do udostępnienia jest obowiązkowe.");
        }
        else if (ContributorDeclaration.Trim().Length < MinimumDeclarationLength)
        {
            errors.Add($"contributor_declaration za krótkie (min. {MinimumDeclarationLength} znaków) — opisz źródło i podstawę prawną.");
        }

        // An empty list means the request is valid.
        return errors;
    }

    /// <summary>
    /// Re-runs Validate on every read, building a new error list each time.
    /// </summary>
    public bool IsValid => Validate().Count == 0;
}
