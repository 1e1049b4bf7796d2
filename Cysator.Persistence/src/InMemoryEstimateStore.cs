using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Хранилище рабочих смет в памяти по строковому ключу.
/// </summary>
public sealed class InMemoryEstimateStore : IEstimateStore
{
    // Ordinal: ключи сравниваются без учёта культуры и регистра не сводятся.
    private readonly Dictionary<string, WorkingEstimate> _items = new(StringComparer.Ordinal);

    /// <summary>
    /// Saving under an existing key replaces the earlier estimate.
    /// </summary>
    public void SaveWorking(string key, WorkingEstimate working)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(working);
        // The reference is stored as is, so later changes to the object show through
        // TryGetWorking.
        _items[key] = working;
    }

    public WorkingEstimate? TryGetWorking(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // The store is a plain Dictionary without locking, so concurrent callers must serialise
        // access.
        return _items.TryGetValue(key, out var working) ? working : null;
    }
}
