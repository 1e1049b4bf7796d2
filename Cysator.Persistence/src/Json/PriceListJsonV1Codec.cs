/*
 * Converts price-list documents and their settings between domain objects and UTF-8 JSON, version
 * 1 of the schema, through mutable DTO classes whose nullable properties let the reader tell a
 * missing key from a real value. Encoding maps the domain object to DTOs and serializes them with
 * the shared options. Decoding deserializes, then MapDocument checks the schema version and
 * required fields and rebuilds items, price sources, valorization and settings. None of the public
 * Try methods throws for bad payload content; each returns a PriceListStoreResult carrying either
 * the value or an error code with a message.
 */
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

public sealed class PriceListJsonV1Codec
{
    /// <summary>
    /// Property names come from the JsonPropertyName attributes as written, and matching is
    /// case-sensitive. A renamed key is therefore silently ignored on read, and the field keeps its
    /// DTO default. Comments and trailing commas make the payload fail as CYSATOR_DOC_JSON_INVALID.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
    };

    /// <summary>
    /// A null document throws at once rather than becoming a failed result, because it is a caller
    /// error and not a bad payload.
    /// </summary>
    public PriceListStoreResult TryEncode(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(ToDto(document), SerializerOptions);
            // The limit is checked only after the whole document has been serialized: 32 * 1024 *
            // 1024 = 33,554,432 bytes, so a payload of exactly that size passes and one byte more
            // fails.
            return bytes.Length > 32 * 1024 * 1024
                ? PriceListStoreResult.Failed("CYSATOR_DOC_SIZE_LIMIT", "Cennik przekracza limit JSON.")
                : PriceListStoreResult.OkEncoded(bytes);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// Unlike TryEncode, this applies no size limit and does not catch ArgumentException; settings
    /// are always encoded as a standalone JSON object.
    /// </summary>
    public PriceListStoreResult TryEncodeSettings(PriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            return PriceListStoreResult.OkEncoded(JsonSerializer.SerializeToUtf8Bytes(ToSettingsDto(settings), SerializerOptions));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// An empty span fails here, whereas TryDecodeSettings treats empty input as default settings.
    /// </summary>
    public PriceListStoreResult TryDecode(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.IsEmpty)
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "JSON payload is empty.");
        try
        {
            var dto = JsonSerializer.Deserialize<PriceListJsonV1Dto>(utf8Json, SerializerOptions);
            // A payload consisting of the JSON literal null deserializes to a null DTO without
            // throwing, so it needs its own failure.
            if (dto is null)
                return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "JSON deserialized to null.");
            return MapDocument(dto);
        }
        catch (JsonException ex)
        {
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    public PriceListStoreResult TryDecodeSettings(ReadOnlySpan<byte> utf8Json)
    {
        // Missing settings are not an error: an empty payload or the literal null both yield
        // PriceListSettings.Default, while malformed JSON still fails.
        if (utf8Json.IsEmpty)
            return PriceListStoreResult.OkSettings(PriceListSettings.Default);
        try
        {
            var dto = JsonSerializer.Deserialize<PriceListSettingsJsonV1Dto>(utf8Json, SerializerOptions);
            return dto is null
                ? PriceListStoreResult.OkSettings(PriceListSettings.Default)
                : PriceListStoreResult.OkSettings(FromSettingsDto(dto));
        }
        catch (JsonException ex)
        {
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// Validation stops at the first problem, so one broken item or source fails the whole document
    /// and no partial list is returned.
    /// </summary>
    private static PriceListStoreResult MapDocument(PriceListJsonV1Dto dto)
    {
        // The version is checked before any other field, so a payload of another version reports
        // CYSATOR_DOC_SCHEMA_UNSUPPORTED even if the rest is also broken; an absent schemaVersion
        // key leaves the int at 0.
        if (dto.SchemaVersion != PriceListDocument.SchemaVersionV1)
            return PriceListStoreResult.Failed("CYSATOR_DOC_SCHEMA_UNSUPPORTED",
                $"Unsupported schemaVersion '{dto.SchemaVersion}'.");
        // Status parsing is case-sensitive and matches the enum names that ToDto writes with
        // ToString, so a document written by this codec reads back unchanged.
        if (string.IsNullOrWhiteSpace(dto.Id)
            || !PriceListQuarter.TryParse(dto.Quarter, out var quarter)
            || !Enum.TryParse<PriceListStatus>(dto.Status, ignoreCase: false, out var status)
            || dto.CreatedAt is null)
            return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "Cennik: brak id/kwartału/statusu.");

        var items = new List<PriceListItem>();
        foreach (var raw in dto.Items ?? new List<PriceListItemJsonV1Dto>())
        {
            // Every text field of an item is required; NetPrice, MinPrice and MaxPrice may stay
            // null and pass through as they are.
            if (raw is null || raw.Id is null || raw.Type is null || raw.Index is null
                || raw.Name is null || raw.Unit is null)
                return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "Pozycja cennika niekompletna.");
            var sources = new List<PriceObservation>();
            foreach (var source in raw.Sources ?? new List<PriceObservationJsonV1Dto>())
            {
                // The pattern fails both for a null array element and for a source whose price is
                // missing; Supplier is the only optional text field of a source.
                if (source?.Price is not { } price || source.SourceUnit is null || source.SourceNote is null
                    || source.ObservedAt is null
                    || !Enum.TryParse<PriceObservationKind>(source.Kind, ignoreCase: false, out var kind))
                    return PriceListStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "Źródło ceny niekompletne.");
                // Brakujący lub niedodatni UnitFactor przyjmuje wartość 1.
                sources.Add(new PriceObservation(price, source.SourceUnit,
                    source.UnitFactor is { } uf and > 0m ? uf : 1m, source.Supplier, source.ObservedAt.Value, kind, source.SourceNote));
            }
            // When acceptedSourceCount is absent it defaults to the number of sources read, e.g.
            // three sources and no key give 3; an explicit value is kept even if it differs.
            items.Add(new PriceListItem(raw.Id, raw.Type, raw.Index, raw.Name, raw.Unit, raw.NetPrice, sources,
                acceptedSourceCount: raw.AcceptedSourceCount ?? sources.Count,
                minPrice: raw.MinPrice, maxPrice: raw.MaxPrice));
        }

        // Valorization is kept only when both SourceNote and FetchedAt are present; otherwise it
        // is dropped to null without failing, while its four numeric fields may be null either
        // way.
        GusValorizationRecord? valorization = null;
        if (dto.Valorization is { SourceNote: not null } v && v.FetchedAt is not null)
            valorization = new GusValorizationRecord(
                v.WagePrevious, v.WageCurrent, v.PriceIndexPrevious, v.PriceIndexCurrent,
                v.SourceNote, v.FetchedAt.Value, v.ProducedAt);

        // The domain constructor may reject values with ArgumentException; that is reported under
        // its own code so field-rule failures can be told apart from malformed JSON. dto.Id is
        // non-null here because the earlier check returned on null or blank ids.
        try
        {
            return PriceListStoreResult.Ok(new PriceListDocument(
                dto.Id!, PriceListDocument.SchemaVersionV1, quarter, status, items, FromSettingsDto(dto.Settings),
                dto.PreviousDocumentId, valorization, dto.CreatedAt.Value));
        }
        catch (ArgumentException ex)
        {
            return PriceListStoreResult.Failed("CYSATOR_DOC_FIELD_INVARIANT", ex.Message);
        }
    }

    /// <summary>
    /// Non-positive or missing numbers fall back, e.g. laborHoursPerMonth 0 becomes 168 and
    /// laborCostFactor -1 becomes 1.2; a missing settings object yields PriceListSettings.Default
    /// as a whole.
    /// </summary>
    private static PriceListSettings FromSettingsDto(PriceListSettingsJsonV1Dto? dto) =>
        dto is null
            ? PriceListSettings.Default
            : new PriceListSettings(
                dto.LaborHoursPerMonth is { } hours and > 0m ? hours : 168m,
                dto.LaborCostFactor is { } factor and > 0m ? factor : 1.2m,
                dto.GusApiKey,
                dto.ConstructionPriceVariableId,
                dto.ConstructionWageVariableId);

    /// <summary>
    /// Enums are written as their names and the quarter as its Label, the forms that MapDocument's
    /// Enum.TryParse and PriceListQuarter.TryParse read back; the LINQ projections are materialized
    /// with ToList so the DTO owns concrete lists.
    /// </summary>
    private static PriceListJsonV1Dto ToDto(PriceListDocument document)
    {
        return new PriceListJsonV1Dto
        {
            SchemaVersion = document.SchemaVersion,
            Id = document.Id,
            Quarter = document.Quarter.Label,
            Status = document.Status.ToString(),
            PreviousDocumentId = document.PreviousDocumentId,
            CreatedAt = document.CreatedAt,
            Settings = ToSettingsDto(document.Settings),
            Valorization = document.Valorization is null
                ? null
                : new GusValorizationJsonV1Dto
                {
                    WagePrevious = document.Valorization.WagePrevious,
                    WageCurrent = document.Valorization.WageCurrent,
                    PriceIndexPrevious = document.Valorization.PriceIndexPrevious,
                    PriceIndexCurrent = document.Valorization.PriceIndexCurrent,
                    SourceNote = document.Valorization.SourceNote,
                    FetchedAt = document.Valorization.FetchedAt,
                    ProducedAt = document.Valorization.ProducedAt,
                },
            Items = document.Items.Select(i => new PriceListItemJsonV1Dto
            {
                Id = i.Id,
                Type = i.Type,
                Index = i.Index,
                Name = i.Name,
                Unit = i.Unit,
                NetPrice = i.NetPrice,
                AcceptedSourceCount = i.AcceptedSourceCount,
                MinPrice = i.MinPrice,
                MaxPrice = i.MaxPrice,
                Sources = i.Sources.Select(s => new PriceObservationJsonV1Dto
                {
                    Price = s.Price,
                    SourceUnit = s.SourceUnit,
                    UnitFactor = s.UnitFactor,
                    Supplier = s.Supplier,
                    ObservedAt = s.ObservedAt,
                    Kind = s.Kind.ToString(),
                    SourceNote = s.SourceNote,
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>
    /// Values are copied as they are, including non-positive numbers; only decoding replaces those
    /// with defaults.
    /// </summary>
    private static PriceListSettingsJsonV1Dto ToSettingsDto(PriceListSettings settings) => new()
    {
        LaborHoursPerMonth = settings.LaborHoursPerMonth,
        LaborCostFactor = settings.LaborCostFactor,
        GusApiKey = settings.GusApiKey,
        ConstructionPriceVariableId = settings.ConstructionPriceVariableId,
        ConstructionWageVariableId = settings.ConstructionWageVariableId,
    };
}

/// <summary>
/// Every property except SchemaVersion is nullable so a missing key stays null and MapDocument can
/// reject or default it.
/// </summary>
internal sealed class PriceListJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("quarter")]
    public string? Quarter { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("previousDocumentId")]
    public string? PreviousDocumentId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("settings")]
    public PriceListSettingsJsonV1Dto? Settings { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("valorization")]
    public GusValorizationJsonV1Dto? Valorization { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("items")]
    public List<PriceListItemJsonV1Dto>? Items { get; set; }
}

/// <summary>
/// Text fields that MapDocument requires are still nullable here so their absence can be detected
/// after deserialization.
/// </summary>
internal sealed class PriceListItemJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("index")]
    public string? Index { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("netPrice")]
    public decimal? NetPrice { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("acceptedSourceCount")]
    public int? AcceptedSourceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("minPrice")]
    public decimal? MinPrice { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("maxPrice")]
    public decimal? MaxPrice { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sources")]
    public List<PriceObservationJsonV1Dto>? Sources { get; set; }
}

/// <summary>
/// All members are optional on read; FromSettingsDto supplies defaults for the two numeric labor
/// values and passes the rest through.
/// </summary>
internal sealed class PriceListSettingsJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("laborHoursPerMonth")]
    public decimal? LaborHoursPerMonth { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("laborCostFactor")]
    public decimal? LaborCostFactor { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("gusApiKey")]
    public string? GusApiKey { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("constructionPriceVariableId")]
    public int? ConstructionPriceVariableId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("constructionWageVariableId")]
    public int? ConstructionWageVariableId { get; set; }
}

/// <summary>
/// Only SourceNote and FetchedAt decide whether MapDocument keeps the record; the four decimals and
/// ProducedAt may be null.
/// </summary>
internal sealed class GusValorizationJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("wagePrevious")]
    public decimal? WagePrevious { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("wageCurrent")]
    public decimal? WageCurrent { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceIndexPrevious")]
    public decimal? PriceIndexPrevious { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceIndexCurrent")]
    public decimal? PriceIndexCurrent { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sourceNote")]
    public string? SourceNote { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("fetchedAt")]
    public DateTimeOffset? FetchedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("producedAt")]
    public DateTimeOffset? ProducedAt { get; set; }
}

/// <summary>
/// UnitFactor and Supplier are the optional members when reading; every other member must be
/// present or the document fails.
/// </summary>
internal sealed class PriceObservationJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("price")]
    public decimal? Price { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sourceUnit")]
    public string? SourceUnit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("unitFactor")]
    public decimal? UnitFactor { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("observedAt")]
    public DateTimeOffset? ObservedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sourceNote")]
    public string? SourceNote { get; set; }
}

internal sealed class KnrLibraryResourceJsonV1Dto
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("baseNorm")]
    public decimal? BaseNorm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("baseNormRaw")]
    public string? BaseNormRaw { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("normOrigin")]
    public string? NormOrigin { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("hasMultiplier")]
    public bool? HasMultiplier { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("referencePrice")]
    public decimal? ReferencePrice { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceObservedAt")]
    public DateTimeOffset? PriceObservedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceSource")]
    public string? PriceSource { get; set; }
}
