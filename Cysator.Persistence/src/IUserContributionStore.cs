using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Persistence boundary for the opt-in telemetry contribution flow:
/// local consent and outbox queue.
/// </summary>
public interface IUserContributionStore
{
    UserContributionConsent LoadConsent();
    /// <summary>
    /// Consent is stored locally, next to the outbox queue.
    /// </summary>
    void SaveConsent(UserContributionConsent consent);

    IReadOnlyList<UserContributionOutboxItem> LoadQueue();
    /// <summary>
    /// The outbox queue is passed as one whole list in a single call.
    /// </summary>
    void SaveQueue(IReadOnlyList<UserContributionOutboxItem> items);
}
