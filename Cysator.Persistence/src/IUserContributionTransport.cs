using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Pluggable transport for telemetry contribution payloads, kept separate
/// from the local-first outbox API.
/// </summary>
public interface IUserContributionTransport
{
    /// <summary>
    /// Takes the payload as an already serialized JSON string.
    /// </summary>
    UserContributionSendResult Submit(string payloadJson);
}
