using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Persistence boundary dla współdzielonego cennika knr_cysator.
/// Ten interfejs służy implementacjom (np. testy, mock backend).
/// </summary>
public interface ISharedPriceListSource
{
    SharedPriceListSettings Settings { get; }
    /// <summary>
    /// The caller chooses through allowNetwork whether this lookup may go to the network.
    /// </summary>
    SharedPriceListResult TryGetPublishedQuarter(string quarter, bool allowNetwork);
    /// <summary>
    /// Reads only the cached price list and takes no network flag.
    /// </summary>
    SharedPriceListResult TryReadCache();
}
