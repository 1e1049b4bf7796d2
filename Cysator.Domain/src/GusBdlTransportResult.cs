/*
 * Carries the immutable outcome of one transport call. The private constructor and its two
 * factories guarantee that success holds non-blank JSON and failure holds a non-blank reason with
 * an optional retry delay.
 */
namespace Cysator.Domain;

/// <summary>
/// Outcome of one GUS BDL transport call: either the JSON payload or a failure reason.
/// </summary>
public sealed class GusBdlTransportResult
{
    private GusBdlTransportResult(bool succeeded, string? json, string? failureReason, TimeSpan? retryAfter)
    {
        Succeeded = succeeded;
        Json = json;
        FailureReason = failureReason;
        RetryAfter = retryAfter;
    }

    public bool Succeeded { get; }

    public string? Json { get; }

    public string? FailureReason { get; }

    /// <summary>
    /// Only Failed can set RetryAfter, so it is always null on success.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public static GusBdlTransportResult Ok(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        return new GusBdlTransportResult(true, json, null, null);
    }

    public static GusBdlTransportResult Failed(string reason, TimeSpan? retryAfter = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new GusBdlTransportResult(false, null, reason, retryAfter);
    }
}
