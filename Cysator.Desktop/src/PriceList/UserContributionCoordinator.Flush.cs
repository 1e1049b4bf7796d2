using Cysator.Domain;

namespace Cysator.Desktop.PriceList;

public sealed partial class UserContributionCoordinator
{
    /// <summary>
    /// Sends the due queued packages through the transport once. Accepted packages leave the queue;
    /// a refused one stays with its error, to be tried again later or parked, as the outbox rules
    /// say. Returns the status line the dialog shows.
    /// </summary>
    public string Flush(DateTimeOffset now)
    {
        var queue = _store.LoadQueue();
        if (queue.Count == 0)
            return "Kolejka jest pusta.";
        if (_transport is null)
            return $"Brak połączenia z bazą wspólną. W kolejce: {queue.Count}.";
        if (!Consent.IsActive)
            return $"Zgoda jest wyłączona. W kolejce zostaje {queue.Count}, nic nie zostało wysłane.";

        var remaining = UserContributionOutbox.Flush(queue, consentActive: true, now, _transport.Submit);
        _store.SaveQueue(remaining);
        var sent = queue.Count - remaining.Count;
        if (remaining.Count == 0)
            return $"Wysłano {sent}. Kolejka jest pusta.";
        var parked = remaining.Count(item => item.Parked);
        var lastError = remaining.Select(item => item.LastError).LastOrDefault(error => !string.IsNullOrWhiteSpace(error));
        return $"Wysłano {sent}. W kolejce: {remaining.Count}"
            + (parked > 0 ? $", wstrzymane: {parked}" : string.Empty)
            + (lastError is null ? "." : $". Ostatni błąd: {lastError}");
    }
}
