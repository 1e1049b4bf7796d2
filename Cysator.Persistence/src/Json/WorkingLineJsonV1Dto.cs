/*
 * Defines the JSON wire shapes for a working line, its raw fields, skipped sections and import
 * diagnostics. The five line values (id, name, quantity, unitPrice, unit) all share
 * RawFieldJsonV1Dto. Statuses and presence travel as plain strings. Names are fixed by the
 * attributes, and nullable members let an absent property deserialize as null.
 */
using System.Text.Json.Serialization;

namespace Cysator.Persistence.Json;

/// <summary>
/// v1 working-line DTO. Required scalar fields are nullable on the wire.
/// </summary>
internal sealed class WorkingLineJsonV1Dto
{
    [JsonPropertyName("lineId")]
    public string? LineId { get; set; }

    [JsonPropertyName("sourceSectionIndex")]
    public int? SourceSectionIndex { get; set; }

    [JsonPropertyName("initialSemanticStatus")]
    public string? InitialSemanticStatus { get; set; }

    [JsonPropertyName("id")]
    public RawFieldJsonV1Dto? Id { get; set; }

    [JsonPropertyName("name")]
    public RawFieldJsonV1Dto? Name { get; set; }

    [JsonPropertyName("quantity")]
    public RawFieldJsonV1Dto? Quantity { get; set; }

    [JsonPropertyName("unitPrice")]
    public RawFieldJsonV1Dto? UnitPrice { get; set; }

    [JsonPropertyName("unit")]
    public RawFieldJsonV1Dto? Unit { get; set; }
}

/// <summary>
/// Holds one field's text as read from the source, with its sourceEntryIndex and sourceLineNumber,
/// next to its currentRaw text.
/// </summary>
internal sealed class RawFieldJsonV1Dto
{
    [JsonPropertyName("presence")]
    public string? Presence { get; set; }

    [JsonPropertyName("sourceRaw")]
    public string? SourceRaw { get; set; }

    [JsonPropertyName("sourceEntryIndex")]
    public int? SourceEntryIndex { get; set; }

    [JsonPropertyName("sourceLineNumber")]
    public int? SourceLineNumber { get; set; }

    [JsonPropertyName("currentRaw")]
    public string? CurrentRaw { get; set; }
}

/// <summary>
/// A section that was not turned into working lines, identified by index with its structural status
/// as a string.
/// </summary>
internal sealed class SkippedSectionJsonV1Dto
{
    [JsonPropertyName("sectionIndex")]
    public int? SectionIndex { get; set; }

    [JsonPropertyName("structuralStatus")]
    public string? StructuralStatus { get; set; }
}

/// <summary>
/// One import message. Its section name, key name and line number are nullable and can be absent.
/// </summary>
internal sealed class ImportDiagnosticJsonV1Dto
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("sectionName")]
    public string? SectionName { get; set; }

    [JsonPropertyName("keyName")]
    public string? KeyName { get; set; }

    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }
}
