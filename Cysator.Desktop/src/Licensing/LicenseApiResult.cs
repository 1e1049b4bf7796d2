namespace Cysator.Desktop.Licensing;

/// <summary>
/// Outcome of one call to a licensing edge function: either the
/// (unverified) token returned by the server, or a failure reason with
/// an optional stable error code. The raw response body is kept on both
/// paths.
/// </summary>
public sealed class LicenseApiResult
{
    private LicenseApiResult(string? token, string? json, string? failureReason, string? errorCode)
    {
        Token = token;
        RawJson = json;
        FailureReason = failureReason;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Success is defined only by the absence of a failure reason; Ok with a null token still
    /// counts as succeeded, so callers must check Token themselves.
    /// </summary>
    public bool    Succeeded     => FailureReason is null;
    public string? Token         { get; }
    public string? RawJson       { get; }
    public string? FailureReason { get; }
    public string? ErrorCode     { get; }

    public static LicenseApiResult Ok(string? token, string? json) => new(token, json, null, null);

    /// <summary>
    /// Failure never carries a token, but may keep the raw body for diagnostics.
    /// </summary>
    public static LicenseApiResult Failed(string reason, string? errorCode = null, string? json = null)
        => new(null, json, reason, errorCode);
}
