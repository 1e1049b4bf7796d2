namespace Cysator.Licensing;

/// <summary>What the offline check of the cached licence token concluded.</summary>
public enum LicenseState
{
    /// <summary>No accepted token: only opening a CYSATOR file and browsing it.</summary>
    Demo,

    /// <summary>A valid token, confirmed online in this evaluation.</summary>
    Active,

    /// <summary>A valid token evaluated offline, inside its offline grace period.</summary>
    OfflineOk,

    /// <summary>A genuine token past its validity or offline grace, or a clock set back: read-only.</summary>
    Expired,

    /// <summary>
    /// Every feature is closed. Never produced by the evaluator; a session fixed to it (for example
    /// the start-up probe's throwaway window) neither loads nor writes anything.
    /// </summary>
    Sealed,
}
