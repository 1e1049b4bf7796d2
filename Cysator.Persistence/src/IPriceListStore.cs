/*
 * Lists, loads by id and saves price list documents, and loads and saves their settings
 * separately; every operation returns a PriceListStoreResult.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public interface IPriceListStore
{
    PriceListStoreResult TryList();

    PriceListStoreResult TryLoad(string id);

    PriceListStoreResult TrySave(PriceListDocument document);

    PriceListStoreResult TryLoadSettings();

    PriceListStoreResult TrySaveSettings(PriceListSettings settings);
}
