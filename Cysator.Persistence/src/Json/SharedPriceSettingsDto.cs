/*
 * The persisted shared price list connection settings. SchemaVersion is nullable so a file without
 * it still decodes, while the codec rejects any other explicit version.
 */
using System.Text.Json.Serialization;

namespace Cysator.Persistence.Json;

internal sealed class SharedPriceSettingsDto
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("supabaseUrl")]
    public string? SupabaseUrl { get; set; }

    [JsonPropertyName("anonKey")]
    public string? AnonKey { get; set; }
}
