/*
 * Describes one price list entry: its identifying texts, the selected net price, all observations
 * behind it, and the count, minimum and maximum of the accepted ones.
 */
namespace Cysator.Domain;

/// <summary>
/// Pozycja listy cen, kluczowana Typ+Indeks+Nazwa+jednostka.
/// Cena wybrana jest netto.
/// </summary>
public sealed class PriceListItem
{
    public PriceListItem(
        string id,
        string type,
        string index,
        string name,
        string unit,
        decimal? netPrice,
        IReadOnlyList<PriceObservation> sources,
        int acceptedSourceCount,
        decimal? minPrice,
        decimal? maxPrice)
    {
        // Only the id must be non-blank; type, index, name and unit may be empty strings but not
        // null.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(sources);
        if (acceptedSourceCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(acceptedSourceCount));
        }

        Id = id;
        Type = type;
        Index = index;
        Name = name;
        Unit = unit;
        NetPrice = netPrice;
        // The sources are copied, so HasNoSource and the stored observations cannot change
        // afterwards through the caller's list.
        Sources = sources.ToArray();
        AcceptedSourceCount = acceptedSourceCount;
        MinPrice = minPrice;
        MaxPrice = maxPrice;
    }

    public string Id { get; }
    public string Type { get; }
    public string Index { get; }
    public string Name { get; }
    public string Unit { get; }
    public decimal? NetPrice { get; }
    public IReadOnlyList<PriceObservation> Sources { get; }
    public int AcceptedSourceCount { get; }
    public decimal? MinPrice { get; }
    public decimal? MaxPrice { get; }
    public bool HasNoSource => Sources.Count == 0;
    /// <summary>
    /// Recomputed on each access from type, index, name and unit. Merge and PriceListDiff match
    /// items by this key.
    /// </summary>
    public string DedupKey => PriceListKeys.Item(Type, Index, Name, Unit);
}
