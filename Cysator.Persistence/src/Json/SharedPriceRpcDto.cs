using System.Text.Json.Serialization;

namespace Cysator.Persistence.Json;

/// <summary>
/// Answer of rpc/get_published_price_quarter in its snake_case form; the same shape is kept as the
/// cache payload.
/// </summary>
internal sealed class SharedPriceRpcDto
{
    /// <summary>
    /// Every member is nullable, so a field missing from the answer or the cache reads as null
    /// instead of failing, and readers must check each one.
    /// </summary>
    [JsonPropertyName("period")]
    public SharedPricePeriodDto? Period { get; set; }

    [JsonPropertyName("items")]
    public List<SharedPriceItemDto>? Items { get; set; }
}

internal sealed class SharedPricePeriodDto
{
    [JsonPropertyName("quarter")]
    public string? Quarter { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }
}

/// <summary>
/// An item repeats quarter and period_id next to the period object. Prices are decimal, so the
/// stored values keep their exact digits.
/// </summary>
internal sealed class SharedPriceItemDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("index")]
    public string? Index { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("median")]
    public decimal? Median { get; set; }

    [JsonPropertyName("source_count")]
    public int? SourceCount { get; set; }

    [JsonPropertyName("min_price")]
    public decimal? MinPrice { get; set; }

    [JsonPropertyName("max_price")]
    public decimal? MaxPrice { get; set; }

    [JsonPropertyName("quarter")]
    public string? Quarter { get; set; }

    [JsonPropertyName("period_id")]
    public string? PeriodId { get; set; }
}
