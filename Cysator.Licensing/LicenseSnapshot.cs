namespace Cysator.Licensing;

/// <summary>The outcome of one licence evaluation.</summary>
public sealed class LicenseSnapshot(
    LicenseState state,
    string reason,
    LicensePayload? payload,
    DateTimeOffset? lastSeenUtc,
    string? email)
{
    public LicenseState State { get; } = state;

    /// <summary>Why the state was reached, shown to the user.</summary>
    public string Reason { get; } = reason;

    /// <summary>The signed payload; null unless the token's signature and device were accepted.</summary>
    public LicensePayload? Payload { get; } = payload;

    /// <summary>The latest clock reading the evaluation observed; null for demo.</summary>
    public DateTimeOffset? LastSeenUtc { get; } = lastSeenUtc;

    public string? Email { get; } = email;

    /// <summary>Only a valid licence, online or within its offline grace, allows work.</summary>
    public bool AllowsWork => State is LicenseState.Active or LicenseState.OfflineOk;

    public static LicenseSnapshot Demo(string reason) => new(LicenseState.Demo, reason, null, null, null);
}

/// <summary>The fields of a verified licence token that the application shows.</summary>
public sealed class LicensePayload(string licenseId, DateTimeOffset? updatesUntil)
{
    public string LicenseId { get; } = licenseId;

    /// <summary>The last date on which application updates are included.</summary>
    public DateTimeOffset? UpdatesUntil { get; } = updatesUntil;
}
