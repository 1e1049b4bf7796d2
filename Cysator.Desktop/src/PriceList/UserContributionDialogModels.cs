/*
 * Simple view models for the contribution dialog: one row per candidate value, and a result object
 * carrying the user's consent and send choices when the dialog closes.
 */
namespace Cysator.Desktop.PriceList;

public sealed class UserContributionRowView
{
    public required string Key { get; init; }
    /// <summary>
    /// The only settable member; every other field is fixed when the row is created.
    /// </summary>
    public bool Selected { get; set; }
    public required string KindLabel { get; init; }
    public required string Label { get; init; }
    public required string Unit { get; init; }
    public required string ValueText { get; init; }
    public required string Reason { get; init; }
    public bool Eligible { get; init; }
}

public sealed class UserContributionDialogResult
{
    public bool SaveConsent { get; init; }
    public bool Revoke { get; init; }
    public bool Send { get; init; }
    public bool Enabled { get; init; }
    public string? Voivodeship { get; init; }
    public string? Locality { get; init; }
    /// <summary>
    /// Defaults to an empty set with ordinal comparison, so keys match case-sensitively unless a
    /// caller supplies a different set.
    /// </summary>
    public IReadOnlySet<string> SelectedKeys { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}
