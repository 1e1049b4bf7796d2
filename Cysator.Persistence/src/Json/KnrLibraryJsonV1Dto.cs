/*
 * Defines the JSON wire shape of the library document used by KnrLibraryJsonV1Codec. Every member
 * is nullable, so an absent property deserializes as null, and the codec decides which fields are
 * required. Wire names are fixed by the attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Cysator.Persistence.Json;

internal sealed class KnrLibraryJsonV1Dto
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("positions")]
    public List<KnrLibraryPositionJsonV1Dto>? Positions { get; set; }
}

/// <summary>
/// One library position. The codec rejects a row that lacks id, basisCode, catalogKind,
/// description, unit, dedupKey or occurrenceCount.
/// </summary>
internal sealed class KnrLibraryPositionJsonV1Dto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("basisCode")]
    public string? BasisCode { get; set; }

    [JsonPropertyName("catalogKind")]
    public string? CatalogKind { get; set; }

    [JsonPropertyName("catalog")]
    public string? Catalog { get; set; }

    [JsonPropertyName("tableColumn")]
    public string? TableColumn { get; set; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    /// <summary>
    /// Nullable so that an absent count can be told apart from zero.
    /// </summary>
    [JsonPropertyName("occurrenceCount")]
    public int? OccurrenceCount { get; set; }

    /// <summary>
    /// The codec maps an absent value to false.
    /// </summary>
    [JsonPropertyName("isManual")]
    public bool? IsManual { get; set; }

    [JsonPropertyName("dedupKey")]
    public string? DedupKey { get; set; }

    [JsonPropertyName("resources")]
    public List<KnrLibraryResourceJsonV1Dto>? Resources { get; set; }

    [JsonPropertyName("sources")]
    public List<KnrLibrarySourceJsonV1Dto>? Sources { get; set; }
}

internal sealed class KnrLibrarySourceJsonV1Dto
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; set; }
}
