/*
 * Turns shared price list JSON into SharedPriceListResult values and writes the cache and settings
 * files. Payloads from the live RPC and from the cache both go through MapSnapshot, which checks
 * the period and then maps every item. One bad item fails the whole snapshot. Decode methods catch
 * JsonException and return a failed result. The two encode methods do not catch it, so malformed
 * input throws to the caller. Settings decoding treats missing bytes as a disabled feature rather
 * than an error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

public sealed class SharedPriceListJsonV1Codec
{
    /// <summary>
    /// Parsing is strict: property names must match exactly in case, and comments and trailing
    /// commas are rejected. Numbers may arrive as quoted strings, so "2.5" and 2.5 both read as a
    /// number.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public SharedPriceListResult TryDecodeRpc(ReadOnlySpan<byte> utf8Json)
    {
        // Invalid UTF-8 bytes become replacement characters instead of throwing, so they surface
        // later as a JSON or mapping failure.
        var json = utf8Json.IsEmpty ? string.Empty : Encoding.UTF8.GetString(utf8Json);
        return TryDecodeRpcText(json);
    }

    public SharedPriceListResult TryDecodeRpcText(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return SharedPriceListResult.Failed("SHARED_PRICE_JSON", "Pusta odpowiedź wspólnego cennika.");

        try
        {
            // The JSON literal null deserializes to a null DTO, which MapSnapshot reports as
            // SHARED_PRICE_NOT_FOUND.
            var dto = JsonSerializer.Deserialize<SharedPriceRpcDto>(json, SerializerOptions);
            return MapSnapshot(dto);
        }
        catch (JsonException ex)
        {
            return SharedPriceListResult.Failed("SHARED_PRICE_JSON", ex.Message);
        }
    }

    public SharedPriceListResult TryDecodeCache(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.IsEmpty)
            return SharedPriceListResult.Failed("SHARED_PRICE_JSON", "Pusty cache wspólnego cennika.");

        try
        {
            var envelope = JsonSerializer.Deserialize<SharedPriceCacheDto>(
                utf8Json,
                SerializerOptions);
            // A null envelope, a missing version or any version other than 1 all land here,
            // because a null-conditional comparison with 1 is true for null.
            if (envelope?.SchemaVersion != 1)
            {
                return SharedPriceListResult.Failed(
                    "CYSATOR_DOC_SCHEMA_UNSUPPORTED",
                    "Nieobsługiwana wersja cache wspólnego cennika.");
            }

            var mapped = MapSnapshot(envelope.Payload);
            // Only a successful mapping is rebuilt with usedCache set. Failures pass through as
            // MapSnapshot produced them. FetchedAt is never read on this path.
            return mapped.Snapshot is null
                ? mapped
                : SharedPriceListResult.Ok(mapped.Snapshot, usedCache: true);
        }
        catch (JsonException ex)
        {
            return SharedPriceListResult.Failed("SHARED_PRICE_JSON", ex.Message);
        }
    }

    public byte[] EncodeCacheBytes(string rpcJson, DateTimeOffset fetchedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rpcJson);
        // The RPC text is parsed before writing, so text that is not valid JSON throws here and is
        // never cached. The stored payload is the DTO serialized again, not the original text.
        var dto = JsonSerializer.Deserialize<SharedPriceRpcDto>(rpcJson, SerializerOptions)
            ?? throw new InvalidOperationException("RPC JSON deserialized to null.");
        var envelope = new SharedPriceCacheDto
        {
            SchemaVersion = 1,
            FetchedAt = fetchedAt,
            Payload = dto,
        };
        return JsonSerializer.SerializeToUtf8Bytes(envelope, SerializerOptions);
    }

    public SharedPriceListResult TryDecodeSettings(ReadOnlySpan<byte> utf8Json)
    {
        // Empty bytes or a JSON null mean no settings file, so the feature is reported as disabled
        // rather than failed.
        if (utf8Json.IsEmpty)
            return SharedPriceListResult.DisabledResult();

        try
        {
            var dto = JsonSerializer.Deserialize<SharedPriceSettingsDto>(
                utf8Json,
                SerializerOptions);
            if (dto is null)
                return SharedPriceListResult.DisabledResult();

            // A missing schemaVersion is accepted as version 1, and only an explicit different
            // number is rejected. TryCreate then decides whether the URL and key form valid
            // settings.
            if (dto.SchemaVersion is not null && dto.SchemaVersion != SharedPriceListSettings.SchemaVersionV1)
            {
                return SharedPriceListResult.Failed(
                    "CYSATOR_DOC_SCHEMA_UNSUPPORTED",
                    "Nieobsługiwana wersja ustawień wspólnego cennika.");
            }

            return SharedPriceListSettings.TryCreate(dto.SupabaseUrl, dto.AnonKey);
        }
        catch (JsonException ex)
        {
            return SharedPriceListResult.Failed("SHARED_PRICE_JSON", ex.Message);
        }
    }

    public byte[] EncodeSettings(SharedPriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var dto = new SharedPriceSettingsDto
        {
            SchemaVersion = SharedPriceListSettings.SchemaVersionV1,
            SupabaseUrl = settings.SupabaseUrl ?? string.Empty,
            AnonKey = settings.AnonKey ?? string.Empty,
        };
        return JsonSerializer.SerializeToUtf8Bytes(dto, SerializerOptions);
    }

    private static SharedPriceListResult MapSnapshot(SharedPriceRpcDto? dto)
    {
        // The checks run in a fixed order: a missing period or quarter, then a status other than
        // "published", both report NOT_FOUND. Only a quarter that is present but unparseable
        // counts as a JSON error.
        if (dto?.Period is null || string.IsNullOrWhiteSpace(dto.Period.Quarter))
        {
            return SharedPriceListResult.Failed(
                "SHARED_PRICE_NOT_FOUND",
                "Brak opublikowanego kwartału wspólnego cennika.");
        }

        if (!string.Equals(dto.Period.Status, "published", StringComparison.OrdinalIgnoreCase))
        {
            return SharedPriceListResult.Failed(
                "SHARED_PRICE_NOT_FOUND",
                "Odebrany kwartał nie jest opublikowany.");
        }

        if (!PriceListQuarter.TryParse(dto.Period.Quarter, out var quarter))
        {
            return SharedPriceListResult.Failed(
                "SHARED_PRICE_JSON",
                "Niepoprawny kwartał wspólnego cennika.");
        }

        // A missing publish time falls back to the Unix epoch rather than failing the snapshot.
        var published = dto.Period.PublishedAt ?? DateTimeOffset.UnixEpoch;
        var items = new List<SharedPriceListItem>();

        // Missing items give a successful snapshot with zero items. The first item MapItem rejects
        // discards all the items already mapped.
        foreach (var row in dto.Items ?? new List<SharedPriceItemDto>())
        {
            var mapped = MapItem(row, quarter);
            if (mapped is null)
            {
                return SharedPriceListResult.Failed(
                    "SHARED_PRICE_JSON",
                    "Niepoprawna pozycja wspólnego cennika.");
            }

            items.Add(mapped);
        }

        return SharedPriceListResult.Ok(new SharedPriceListSnapshot(quarter, published, items));
    }

    private static SharedPriceListItem? MapItem(SharedPriceItemDto row, PriceListQuarter envelopeQuarter)
    {
        if (string.IsNullOrWhiteSpace(row.Type) || string.IsNullOrWhiteSpace(row.Name)
            || string.IsNullOrWhiteSpace(row.Unit))
        {
            return null;
        }

        // Type is trimmed and upper-cased, so " m " becomes "M". Anything outside R, M and S
        // rejects the row.
        var type = row.Type.Trim().ToUpperInvariant();
        if (type is not ("R" or "M" or "S"))
            return null;

        var index = row.Index ?? string.Empty;
        // Without an id, the key is built from the type, the index and the untrimmed name and
        // unit, while the stored name and unit are trimmed.
        var itemId = string.IsNullOrWhiteSpace(row.Id)
            ? PriceListKeys.Item(type, index, row.Name, row.Unit)
            : row.Id.Trim();

        PriceListQuarter quarter;
        // A row without its own quarter inherits the period's quarter. A row quarter that fails to
        // parse rejects the row.
        if (string.IsNullOrWhiteSpace(row.Quarter))
            quarter = envelopeQuarter;
        else if (!PriceListQuarter.TryParse(row.Quarter, out quarter))
            return null;

        // Shared items carry no observations. A missing or negative source count becomes 0, so -3
        // is stored as 0. Median, minimum and maximum pass through unchanged.
        var item = new PriceListItem(
            itemId,
            type,
            index,
            row.Name.Trim(),
            row.Unit.Trim(),
            row.Median,
            Array.Empty<PriceObservation>(),
            Math.Max(0, row.SourceCount ?? 0),
            row.MinPrice,
            row.MaxPrice);

        return new SharedPriceListItem(item, quarter, row.PeriodId);
    }

    /// <summary>
    /// A sample payload in the shape MapSnapshot accepts: a published period and one well-formed
    /// material item.
    /// </summary>
    public static string SampleRpcJson() => """
        {
          "period": {
            "id": "11111111-1111-1111-1111-111111111111",
            "quarter": "2026-Q4",
            "status": "published",
            "published_at": "2026-10-01T00:00:00+00:00",
            "notes": "fixture"
          },
          "items": [
            {
              "id": "22222222-2222-2222-2222-222222222222",
              "type": "M",
              "index": "ETO-1",
              "name": "Cement",
              "name_normalized": "cement",
              "unit": "kg",
              "median": 2.5,
              "source_count": 2,
              "min_price": 2.1,
              "max_price": 2.9
            }
          ]
        }
        """;
}
