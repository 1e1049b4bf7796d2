/*
 * Coordinates the user's consent and an outbox of contribution payloads, both kept in an
 * IUserContributionStore. Preview builds a payload from an estimate and the user's price and
 * labour-norm edits, limited by the selected keys and the current consent. EnqueueAndFlush accepts
 * a preview only if it has a payload and consent is active. It then appends the payload to the
 * stored queue and hands off to Flush with the same time. The transport may be null, which
 * CreateDefault produces when networking is off or the key is refused.
 */
using System.Net.Http;
using Cysator.Desktop.Licensing;
using Cysator.Domain;
using Cysator.Persistence;

namespace Cysator.Desktop.PriceList;

/// <summary>Stan zgody i kolejki oddzielany od okna.</summary>
public sealed partial class UserContributionCoordinator
{
    private readonly IUserContributionStore _store;
    private readonly IUserContributionTransport? _transport;

    public UserContributionCoordinator(IUserContributionStore store, IUserContributionTransport? transport)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _transport = transport;
    }

    /// <summary>
    /// Both properties read the store on every access, so two reads in one method can differ if the
    /// store changes in between.
    /// </summary>
    public UserContributionConsent Consent => _store.LoadConsent();
    public int PendingCount => _store.LoadQueue().Count;

    public static UserContributionCoordinator CreateDefault(SharedPriceListWorkspace sharedPrices)
    {
        ArgumentNullException.ThrowIfNull(sharedPrices);
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "KosztownyTajski", "user-contributions");
        IUserContributionTransport? transport = null;
        var cfg = LicenseClientSettings.Resolve("KosztownyTajski");
        // The same gate as the shared price list: a transport is created only with enabled
        // settings and an anon key that does not look like a service-role key.
        if (cfg.IsEnabled && !SharedPriceListSecrets.LooksLikeServiceRoleKey(cfg.AnonKey))
        {
            try
            {
                var client = new HttpClient();
                transport = new HttpUserContributionTransport(client, cfg);
            }
            catch (ArgumentException)
            {
                // If construction throws ArgumentException, the coordinator works without a
                // transport, and queued items stay in the store.
                transport = null;
            }
        }
        return new UserContributionCoordinator(new FileUserContributionStore(dir), transport);
    }

    public UserContributionBuildResult Preview(
        CysatorReadonlyEstimate estimate,
        SharedPriceListSnapshot? shared,
        IReadOnlyDictionary<int, decimal> zestPriceEdits,
        IReadOnlyDictionary<int, decimal> labourNormEdits,
        IReadOnlySet<string> selectedKeys,
        DateOnly observedOn,
        bool blockPricesWithoutSnapshot = false)
    {
        var request = EstimateUserContribution.FromEstimate(
            estimate,
            observedOn: observedOn,
            zestPriceEdits: zestPriceEdits,
            labourNormEdits: labourNormEdits);
        // Consent is read fresh here, and blockPricesWithoutSnapshot, false by default, is passed
        // straight to the builder.
        return UserContributionBuilder.Build(Consent, request, shared, selectedKeys, blockPricesWithoutSnapshot);
    }

    public string SaveConsent(bool enabled, string? voivodeship, string? locality, DateTimeOffset now)
    {
        var current = Consent;
        if (!enabled)
        {
            // Revoking saves the revoked consent but leaves the queue untouched; EnqueueAndFlush
            // refuses while consent is inactive.
            _store.SaveConsent(current.Revoke(now));
            return "Zgoda wycofana. Zapisane w kolejce paczki nie zostaną wysłane.";
        }
        if (!UserContributionConsentEditor.TryGrant(current, now, voivodeship, locality, out var granted, out var error))
            return error;
        _store.SaveConsent(granted);
        return "Zgoda zapisana. Wkład obejmuje tylko ceny, normy KT i stawki, które sam zmienisz albo potwierdzisz.";
    }

    public string EnqueueAndFlush(UserContributionBuildResult preview, DateTimeOffset now)
    {
        if (preview.PayloadJson is null)
            return preview.Refusal ?? "Brak paczki do wysłania.";
        if (!Consent.IsActive)
            return "Zgoda jest wyłączona. Nic nie zostało wysłane.";
        var queue = _store.LoadQueue().ToList();
        // Each entry gets a new N-format GUID id and zero attempts, is due at now and is not
        // parked.
        queue.Add(new UserContributionOutboxItem(
            Guid.NewGuid().ToString("N"),
            preview.PayloadJson,
            attempts: 0,
            nextAttemptUtc: now,
            lastError: null,
            parked: false));
        // The queue is written to the store before Flush runs, so the new entry is already
        // persisted when sending starts.
        _store.SaveQueue(queue);
        return Flush(now);
    }
}
