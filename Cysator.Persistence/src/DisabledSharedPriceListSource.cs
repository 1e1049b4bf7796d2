/*
 * Never reads disk or network: its settings are the disabled settings, and both lookups return the
 * disabled result whatever the arguments.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>Źródło wspólnego cennika wyłączone (każde wywołanie zwraca DISABLED).</summary>
public sealed class DisabledSharedPriceListSource : ISharedPriceListSource
{
    public SharedPriceListSettings Settings => SharedPriceListSettings.Disabled;

    public SharedPriceListResult TryGetPublishedQuarter(string quarter, bool allowNetwork) =>
        SharedPriceListResult.DisabledResult();

    public SharedPriceListResult TryReadCache() => SharedPriceListResult.DisabledResult();
}
