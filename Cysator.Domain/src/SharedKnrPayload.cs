/*
 * Immutable records nesting an entry's payload, the payload's resource list and each resource's
 * optional note.
 */
namespace Cysator.Domain;

public sealed record SharedKnrComponentNote(
    string Source,
    string Url,
    string Confidence,
    string Status,
    decimal? MedianPrice,
    int? ObservationCount,
    string Conversion,
    bool NeedsCompletion);

/// <summary>
/// BaseNormRaw sits beside the nullable BaseNorm, so the text is kept even when no decimal is set;
/// Note may be omitted and defaults to null.
/// </summary>
public sealed record SharedKnrResource(
    string Type,
    string Name,
    string Unit,
    decimal? BaseNorm,
    string BaseNormRaw,
    KnrNormOrigin NormOrigin,
    bool HasMultiplier,
    SharedKnrComponentNote? Note = null);

public sealed record SharedKnrPayload(
    int SchemaVersion,
    string CatalogKind,
    string Catalog,
    string TableColumn,
    string Publisher,
    int OccurrenceCount,
    IReadOnlyList<SharedKnrResource> Resources)
{
    /// <summary>
    /// The record does not check SchemaVersion against this constant.
    /// </summary>
    public const int SchemaVersionV1 = 1;
}

public sealed record SharedKnrEntry(
    string BaseCode,
    string Description,
    string Unit,
    string ContentHash,
    string SourceDeclaration,
    SharedKnrPayload Payload);
