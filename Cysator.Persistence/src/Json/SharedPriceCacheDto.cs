/*
 * The cache envelope for a shared price list: the RPC payload stored with its fetch time. The
 * codec reads it back only when the schema version is exactly 1.
 */
using System.Text.Json.Serialization;

namespace Cysator.Persistence.Json;

internal sealed class SharedPriceCacheDto
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("fetchedAt")]
    public DateTimeOffset? FetchedAt { get; set; }

    [JsonPropertyName("payload")]
    public SharedPriceRpcDto? Payload { get; set; }
}
