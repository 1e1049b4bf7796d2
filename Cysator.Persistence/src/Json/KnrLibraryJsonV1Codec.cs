/*
 * Converts a KnrLibraryDocument to and from indented UTF-8 JSON through the DTO classes, reporting
 * problems as KnrLibraryStoreResult failures with codes. Encoding maps the domain objects to DTOs,
 * serializes them, then applies the size limit. Decoding applies the size and empty checks,
 * deserializes into DTOs, and maps each position row, rejecting missing required fields. It then
 * lets the domain constructors enforce their own rules, turning their ArgumentExceptions into
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

public sealed class KnrLibraryJsonV1Codec
{
    /// <summary>
    /// Names come only from the JsonPropertyName attributes and must match case exactly; a property
    /// spelled in a different case is ignored as unknown, so its field reads as missing. Null
    /// properties are still written, and comments or trailing commas make decoding fail.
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

    public KnrLibraryStoreResult TryEncode(KnrLibraryDocument document)
    {
        // This check sits outside the try, so a null document throws instead of being turned into
        // a failure by the ArgumentException filter below.
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            var utf8Json = JsonSerializer.SerializeToUtf8Bytes(ToDto(document), SerializerOptions);
            // The size check runs after serialization. It uses the same 33554432-byte limit as
            // TryDecode, so any encoding this accepts passes the decoder's size check.
            if (utf8Json.Length > 33554432)
            {
                return KnrLibraryStoreResult.Failed(
                    "CYSATOR_DOC_SIZE_LIMIT",
                    $"Encoded JSON size {utf8Json.Length} exceeds limit {33554432}.");
            }

            return KnrLibraryStoreResult.OkEncoded(utf8Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    public KnrLibraryStoreResult TryDecode(ReadOnlySpan<byte> utf8Json)
    {
        // Size is checked before emptiness, and both come before any parsing.
        if (utf8Json.Length > 33554432)
        {
            return KnrLibraryStoreResult.Failed(
                "CYSATOR_DOC_SIZE_LIMIT",
                $"JSON size {utf8Json.Length} exceeds limit {33554432}.");
        }

        if (utf8Json.IsEmpty)
        {
            return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "JSON payload is empty.");
        }

        KnrLibraryJsonV1Dto? dto;
        try
        {
            // The literal JSON null deserializes without error but yields null, which the check
            // below rejects.
            dto = JsonSerializer.Deserialize<KnrLibraryJsonV1Dto>(utf8Json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }

        if (dto is null)
        {
            return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "JSON deserialized to null.");
        }

        return MapDto(dto);
    }

    /// <summary>
    /// Rejects a missing or unsupported schemaVersion, then maps positions in order, stopping at
    /// the first bad row. An absent positions array gives an empty library.
    /// </summary>
    private static KnrLibraryStoreResult MapDto(KnrLibraryJsonV1Dto dto)
    {
        if (dto.SchemaVersion is null)
        {
            return KnrLibraryStoreResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "Required field 'schemaVersion' is missing.");
        }

        if (dto.SchemaVersion.Value != KnrLibraryDocument.SchemaVersionV1)
        {
            return KnrLibraryStoreResult.Failed(
                "CYSATOR_DOC_SCHEMA_UNSUPPORTED",
                $"Unsupported schemaVersion '{dto.SchemaVersion.Value}'; only {KnrLibraryDocument.SchemaVersionV1} is supported.");
        }

        var positions = new List<KnrLibraryPosition>();
        foreach (var row in dto.Positions ?? [])
        {
            if (row is null)
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", "Position entry is null.");
            }

            if (!TryMapPosition(row, out var position, out var error))
            {
                return KnrLibraryStoreResult.Failed("CYSATOR_DOC_JSON_INVALID", error ?? "Invalid position.");
            }

            positions.Add(position!);
        }

        try
        {
            // An ArgumentException from the document constructor gets the FIELD_INVARIANT code,
            // while one from a position constructor is reported as JSON_INVALID through
            // TryMapPosition's error.
            return KnrLibraryStoreResult.Ok(new KnrLibraryDocument(
                KnrLibraryDocument.SchemaVersionV1,
                positions));
        }
        catch (ArgumentException ex)
        {
            return KnrLibraryStoreResult.Failed("CYSATOR_DOC_FIELD_INVARIANT", ex.Message);
        }
    }

    /// <summary>
    /// Returns false with a message instead of throwing. Id and DedupKey must hold non-whitespace
    /// text, while BasisCode, CatalogKind, Description and Unit need only be present, so empty
    /// strings pass. OccurrenceCount must be present; Catalog, TableColumn and Publisher are
    /// optional. Absent resources or sources give empty lists, and absent flags default to false.
    /// </summary>
    private static bool TryMapPosition(
        KnrLibraryPositionJsonV1Dto row,
        out KnrLibraryPosition? position,
        out string? error)
    {
        position = null;
        error = null;

        if (string.IsNullOrWhiteSpace(row.Id)
            || row.BasisCode is null
            || row.CatalogKind is null
            || row.Description is null
            || row.Unit is null
            || string.IsNullOrWhiteSpace(row.DedupKey)
            || row.OccurrenceCount is null)
        {
            error = "Position is missing required fields.";
            return false;
        }

        var resources = new List<KnrLibraryResource>();
        foreach (var r in row.Resources ?? [])
        {
            if (r?.Type is null || r.Name is null || r.Unit is null)
            {
                error = "Resource is missing required fields.";
                return false;
            }

            // The match is case-sensitive on KnrNormOrigin member names, which is the form ToDto
            // writes. An absent normOrigin is null and fails here.
            if (!Enum.TryParse<KnrNormOrigin>(r.NormOrigin, ignoreCase: false, out var origin))
            {
                error = $"Unknown normOrigin '{r.NormOrigin}'.";
                return false;
            }

            resources.Add(new KnrLibraryResource(
                r.Type,
                r.Name,
                r.Unit,
                r.BaseNorm,
                r.BaseNormRaw,
                origin,
                r.HasMultiplier ?? false,
                r.ReferencePrice,
                r.PriceObservedAt,
                r.PriceSource));
        }

        var sources = new List<KnrLibrarySource>();
        foreach (var s in row.Sources ?? [])
        {
            // FileName must hold non-whitespace text; Publisher may be absent.
            if (string.IsNullOrWhiteSpace(s?.FileName))
            {
                error = "Source is missing fileName.";
                return false;
            }

            sources.Add(new KnrLibrarySource(s.FileName, s.Publisher));
        }

        try
        {
            position = new KnrLibraryPosition(
                row.Id!,
                row.BasisCode!,
                row.CatalogKind!,
                row.Catalog,
                row.TableColumn,
                row.Publisher,
                row.Description!,
                row.Unit!,
                resources,
                sources,
                row.OccurrenceCount!.Value,
                row.IsManual ?? false,
                row.DedupKey!);
            return true;
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies the document into DTOs field by field, writing NormOrigin as the enum member name so
    /// that TryMapPosition can parse it back.
    /// </summary>
    private static KnrLibraryJsonV1Dto ToDto(KnrLibraryDocument document)
    {
        return new KnrLibraryJsonV1Dto
        {
            SchemaVersion = document.SchemaVersion,
            Positions = document.Positions.Select(
                p => new KnrLibraryPositionJsonV1Dto
                {
                    Id = p.Id,
                    BasisCode = p.BasisCode,
                    CatalogKind = p.CatalogKind,
                    Catalog = p.Catalog,
                    TableColumn = p.TableColumn,
                    Publisher = p.Publisher,
                    Description = p.Description,
                    Unit = p.Unit,
                    OccurrenceCount = p.OccurrenceCount,
                    IsManual = p.IsManual,
                    DedupKey = p.DedupKey,
                    Resources = p.Resources.Select(
                        r => new KnrLibraryResourceJsonV1Dto
                        {
                            Type = r.Type,
                            Name = r.Name,
                            Unit = r.Unit,
                            BaseNorm = r.BaseNorm,
                            BaseNormRaw = r.BaseNormRaw,
                            NormOrigin = r.NormOrigin.ToString(),
                            HasMultiplier = r.HasMultiplier,
                            ReferencePrice = r.ReferencePrice,
                            PriceObservedAt = r.PriceObservedAt,
                            PriceSource = r.PriceSource,
                        }).ToList(),
                    Sources = p.Sources.Select(
                        s => new KnrLibrarySourceJsonV1Dto
                        {
                            FileName = s.FileName,
                            Publisher = s.Publisher,
                        }).ToList(),
                }).ToList(),
        };
    }
}
