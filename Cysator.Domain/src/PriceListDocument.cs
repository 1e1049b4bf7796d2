/*
 * Holds one immutable price list: its items, settings, quarter and status, plus links to a
 * previous document and a valorization record.
 */
namespace Cysator.Domain;

/// <summary>
/// Dokument listy cen z wersja schematu.
/// </summary>
public sealed class PriceListDocument
{
    public const int SchemaVersionV1 = 1;

    public PriceListDocument(
        string id,
        int schemaVersion,
        PriceListQuarter quarter,
        PriceListStatus status,
        IReadOnlyList<PriceListItem> items,
        PriceListSettings settings,
        string? previousDocumentId,
        GusValorizationRecord? valorization,
        DateTimeOffset createdAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(quarter);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(settings);
        // The schema version must be at least 1; higher versions are accepted as they are.
        if (schemaVersion < SchemaVersionV1)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        Id = id;
        SchemaVersion = schemaVersion;
        Quarter = quarter;
        Status = status;
        // The items are copied into a new array, so later changes to the caller's list do not show
        // here.
        Items = items.ToArray();
        Settings = settings;
        PreviousDocumentId = previousDocumentId;
        Valorization = valorization;
        CreatedAt = createdAt;
    }

    public string Id { get; }
    public int SchemaVersion { get; }
    public PriceListQuarter Quarter { get; }
    public PriceListStatus Status { get; }
    public IReadOnlyList<PriceListItem> Items { get; }
    public PriceListSettings Settings { get; }
    public string? PreviousDocumentId { get; }
    public GusValorizationRecord? Valorization { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// Each With method builds a new document through the constructor, changing one value and
    /// passing the rest unchanged, so the same checks run again.
    /// </summary>
    public PriceListDocument WithStatus(PriceListStatus status) =>
        new(Id, SchemaVersion, Quarter, status, Items, Settings, PreviousDocumentId, Valorization, CreatedAt);

    public PriceListDocument WithItems(IReadOnlyList<PriceListItem> items) =>
        new(Id, SchemaVersion, Quarter, Status, items, Settings, PreviousDocumentId, Valorization, CreatedAt);

    public PriceListDocument WithSettings(PriceListSettings settings) =>
        new(Id, SchemaVersion, Quarter, Status, Items, settings, PreviousDocumentId, Valorization, CreatedAt);
}
