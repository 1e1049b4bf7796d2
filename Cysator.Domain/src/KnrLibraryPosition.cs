/*
 * Immutable library entries: a position carries its code, description, unit, resources, the files
 * it came from, an occurrence count and a DedupKey that the merger uses to recognize the same
 * position. Changes build a new instance: WithOccurrence updates only count and sources, while
 * WithManualEdit replaces the content, recomputes the key and marks the entry manual.
 */
namespace Cysator.Domain;

public sealed class KnrLibraryPosition
{
    public KnrLibraryPosition(
        string id,
        string basisCode,
        string catalogKind,
        string catalog,
        string tableColumn,
        string publisher,
        string description,
        string unit,
        IReadOnlyList<KnrLibraryResource> resources,
        IReadOnlyList<KnrLibrarySource> sources,
        int occurrenceCount,
        bool isManual,
        string dedupKey)
    {
        // Only id and dedupKey must be non-blank; catalog, tableColumn and publisher are not
        // checked and may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(basisCode);
        ArgumentNullException.ThrowIfNull(catalogKind);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentException.ThrowIfNullOrWhiteSpace(dedupKey);

        // Zero or negative counts are refused, so every stored position counts at least one
        // occurrence.
        if (occurrenceCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(occurrenceCount));
        }

        Id = id;
        BasisCode = basisCode;
        CatalogKind = catalogKind;
        Catalog = catalog;
        TableColumn = tableColumn;
        Publisher = publisher;
        Description = description;
        Unit = unit;
        // Both lists are copied, so the position doesn't share them with the caller.
        Resources = resources.ToArray();
        Sources = sources.ToArray();
        OccurrenceCount = occurrenceCount;
        IsManual = isManual;
        DedupKey = dedupKey;
    }

    public string Id { get; }

    public string BasisCode { get; }

    public string CatalogKind { get; }

    public string Catalog { get; }

    public string TableColumn { get; }

    public string Publisher { get; }

    public string Description { get; }

    public string Unit { get; }

    public IReadOnlyList<KnrLibraryResource> Resources { get; }

    public IReadOnlyList<KnrLibrarySource> Sources { get; }

    public int OccurrenceCount { get; }

    public bool IsManual { get; }

    public string DedupKey { get; }

    /// <summary>
    /// Keeps Id, content, IsManual and DedupKey, so the result still matches the same merger key;
    /// the constructor rechecks that count is at least 1.
    /// </summary>
    public KnrLibraryPosition WithOccurrence(int count, IReadOnlyList<KnrLibrarySource> sources)
        => new(
            Id,
            BasisCode,
            CatalogKind,
            Catalog,
            TableColumn,
            Publisher,
            Description,
            Unit,
            Resources,
            sources,
            count,
            IsManual,
            DedupKey);

    public KnrLibraryPosition WithManualEdit(
        string basisCode,
        string catalogKind,
        string catalog,
        string tableColumn,
        string publisher,
        string description,
        string unit,
        IReadOnlyList<KnrLibraryResource> resources)
    {
        ArgumentNullException.ThrowIfNull(basisCode);
        ArgumentNullException.ThrowIfNull(catalogKind);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(resources);

        // Taken once so the stored resources and the key computed from them come from the same
        // snapshot.
        var resourceArray = resources.ToArray();
        // Id, Sources and OccurrenceCount carry over, so an edited entry keeps its history. The
        // DedupKey is recomputed from the edited basis code, description, unit and resources, so a
        // later Merge matches against the edited content rather than the old key.
        return new KnrLibraryPosition(
            Id,
            basisCode,
            catalogKind,
            catalog,
            tableColumn,
            publisher,
            description,
            unit,
            resourceArray,
            Sources,
            OccurrenceCount,
            isManual: true,
            KnrLibraryExtractor.DedupKey(basisCode, description, unit, resourceArray));
    }
}

/// <summary>
/// Resource line of a position; type, name and unit must be non-null, while the norm, its raw text,
/// price, observation time and price source are optional.
/// </summary>
public sealed class KnrLibraryResource
{
    public KnrLibraryResource(
        string type,
        string name,
        string unit,
        decimal? baseNorm,
        string? baseNormRaw,
        KnrNormOrigin normOrigin,
        bool hasMultiplier,
        decimal? referencePrice,
        DateTimeOffset? priceObservedAt,
        string? priceSource)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(unit);

        Type = type;
        Name = name;
        Unit = unit;
        BaseNorm = baseNorm;
        BaseNormRaw = baseNormRaw;
        NormOrigin = normOrigin;
        HasMultiplier = hasMultiplier;
        ReferencePrice = referencePrice;
        PriceObservedAt = priceObservedAt;
        PriceSource = priceSource;
    }

    public string Type { get; }

    public string Name { get; }

    public string Unit { get; }

    public decimal? BaseNorm { get; }

    public string? BaseNormRaw { get; }

    public KnrNormOrigin NormOrigin { get; }

    public bool HasMultiplier { get; }

    public decimal? ReferencePrice { get; }

    public DateTimeOffset? PriceObservedAt { get; }

    public string? PriceSource { get; }
}

/// <summary>
/// A file a position was read from; fileName must be non-blank, publisher may be null, and
/// KnrLibraryMerger compares it exactly when deduplicating sources.
/// </summary>
public sealed class KnrLibrarySource
{
    public KnrLibrarySource(string fileName, string? publisher)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        FileName = fileName;
        Publisher = publisher;
    }

    public string FileName { get; }

    public string? Publisher { get; }
}
