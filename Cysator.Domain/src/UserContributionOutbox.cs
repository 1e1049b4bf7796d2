namespace Cysator.Domain;

/// <summary>Send result consumed by the outbox.</summary>
public sealed class UserContributionSendResult
{
    private UserContributionSendResult(bool accepted, bool retryable, string? error)
    {
        Accepted = accepted;
        Retryable = retryable;
        Error = error;
    }

    public bool Accepted { get; }

    public bool Retryable { get; }

    public string? Error { get; }

    /// <summary>
    /// Accepted results carry no error and are never retryable.
    /// </summary>
    public static UserContributionSendResult Ok() => new(true, false, null);

    public static UserContributionSendResult Retry(string error) => new(false, true, error);

    /// <summary>
    /// A parked result is not retried by Flush; the item stays in the queue with its error.
    /// </summary>
    public static UserContributionSendResult Park(string error) => new(false, false, error);
}

/// <summary>
/// One pending contribution batch.  The JSON payload is already the exact envelope that
/// may leave the machine; the outbox must never rebuild or enrich it.
/// </summary>
public sealed class UserContributionOutboxItem
{
    public UserContributionOutboxItem(
        string id,
        string payloadJson,
        int attempts,
        DateTimeOffset nextAttemptUtc,
        string? lastError,
        bool parked)
    {
        // Id and payload must be non-blank; a negative attempt count is rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadJson);
        if (attempts < 0) throw new ArgumentOutOfRangeException(nameof(attempts));

        Id = id;
        PayloadJson = payloadJson;
        Attempts = attempts;
        NextAttemptUtc = nextAttemptUtc;
        LastError = lastError;
        Parked = parked;
    }

    public string Id { get; }

    public string PayloadJson { get; }

    public int Attempts { get; }

    public DateTimeOffset NextAttemptUtc { get; }

    public string? LastError { get; }

    public bool Parked { get; }
}

/// <summary>
/// Small offline queue of contribution envelopes.
///
/// <para>The caller persists the returned items and supplies a transport delegate.
/// Accepted envelopes are dropped. A retryable failure, including a transient network
/// exception, reschedules the envelope unchanged; any other failure parks it. Retry
/// timing is deterministic.</para>
/// </summary>
public static class UserContributionOutbox
{
    /// <summary>
    /// Attempts of one or less wait a minute; from five onward the wait stays at six hours, e.g.
    /// the third failure waits 15 minutes.
    /// </summary>
    public static TimeSpan DelayForAttempt(int attemptsAfterFailure)
        => attemptsAfterFailure switch {
            <= 1 => TimeSpan.FromMinutes(1),
            2 => TimeSpan.FromMinutes(5),
            3 => TimeSpan.FromMinutes(15),
            4 => TimeSpan.FromHours(1),
            _ => TimeSpan.FromHours(6),
        };

    /// <summary>
    /// Sends due pending envelopes once. Non-due, parked, and consent-pending
    /// envelopes are returned unchanged.
    /// </summary>
    public static IReadOnlyList<UserContributionOutboxItem> Flush(
        IReadOnlyList<UserContributionOutboxItem> items,
        bool consentActive,
        DateTimeOffset now,
        Func<string, UserContributionSendResult> send)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(send);

        // Without consent nothing is sent and every item comes back unchanged, so no attempt count
        // grows.
        if (!consentActive)
        {
            return items.ToArray();
        }

        var result = new List<UserContributionOutboxItem>();
        foreach (var item in items)
        {
            // Parked items and items not yet due are kept as they are and never passed to send.
            if (item.Parked || item.NextAttemptUtc > now)
            {
                result.Add(item);
                continue;
            }

            UserContributionSendResult outcome;
            try
            {
                outcome = send(item.PayloadJson);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or
                    IOException or TimeoutException)
            {
                outcome = UserContributionSendResult.Retry(exception.Message);
            }

            // Accepted items are dropped by leaving them out of the returned list.
            if (outcome.Accepted)
            {
                continue;
            }

            // The payload is carried over unchanged; only attempts, schedule, error and parked
            // state move.
            var attempts = item.Attempts + 1;
            result.Add(new UserContributionOutboxItem(
                item.Id,
                item.PayloadJson,
                attempts,
                now + DelayForAttempt(attempts),
                outcome.Error,
                parked: !outcome.Retryable));
        }

        return result;
    }
}
