/*
 * Converts a DocumentEnvelope to and from compact UTF-8 JSON with schema version 1, and reports
 * each failure as a DocumentJsonCodecResult carrying a stable error code and message. TryEncode
 * checks limits and the source descriptors, maps the envelope to plain DTOs with ToDto and
 * serializes them. TryDecode checks the byte size, deserializes into the same DTOs and hands them
 * to MapDtoToEnvelope. Decoding validates fields in a fixed order and stops at the first failure.
 * Each line, raw field, skipped section and diagnostic goes through its own Map method, which
 * returns a small result struct. Domain constructors run last, and their ArgumentExceptions become
 * field-invariant or duplicate-lineId codes.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

/// <summary>
/// Holds no instance state. Both public methods read only the shared static options and constants,
/// so one instance can serve every call.
/// </summary>
public sealed class DocumentJsonV1Codec
{
    /// <summary>
    /// The limits come from DocumentJsonLimits, so encoding and decoding enforce the same ceilings.
    /// The line count is checked on both paths; the byte size is checked after serializing and
    /// before parsing.
    /// </summary>
    private const int MaxLines = DocumentJsonLimits.MaxWorkingLines;
    private const int MaxJsonBytes = DocumentJsonLimits.MaxJsonBytes;
    private const int ExpectedSchemaVersion = DocumentEnvelope.SchemaVersionV1;

    /// <summary>
    /// Error codes returned to callers. The code is the stable part of a failure, while the message
    /// text varies with the input.
    /// </summary>
    private const string JsonInvalidCode = "CYSATOR_DOC_JSON_INVALID";
    private const string SizeLimitCode = "CYSATOR_DOC_SIZE_LIMIT";
    private const string SchemaUnsupportedCode = "CYSATOR_DOC_SCHEMA_UNSUPPORTED";
    private const string GuidInvalidCode = "CYSATOR_DOC_GUID_INVALID";
    private const string LineIdDuplicateCode = "CYSATOR_DOC_LINEID_DUPLICATE";
    private const string FieldInvariantCode = "CYSATOR_DOC_FIELD_INVARIANT";
    private const string EnumInvalidCode = "CYSATOR_DOC_ENUM_INVALID";

    /// <summary>
    /// Property names come only from the JsonPropertyName attributes and are matched
    /// case-sensitively. Comments or trailing commas make a payload fail to parse. Null values are
    /// written out rather than skipped unless a property opts out.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false
    };

    /// <summary>
    /// Validates before serializing, so an envelope over the line limit, or with a malformed source
    /// file name or source descriptor, never reaches the serializer.
    /// </summary>
    public DocumentJsonCodecResult TryEncode(DocumentEnvelope document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Counted before ToDto, so an oversized document fails cheaply without building a DTO for
        // every line.
        if (document.Working.Lines.Count > MaxLines)
        {
            return DocumentJsonCodecResult.Failed(
                SizeLimitCode,
                $"Working lines count {document.Working.Lines.Count} exceeds limit {MaxLines}.");
        }

        // The validators return null when the value is acceptable and a ready failure result
        // otherwise, and that result is passed back unchanged.
        DocumentJsonCodecResult? sourceFileValidation = SourceFileNameValidation.TryValidate(document.SourceFileName);
        if (sourceFileValidation is not null)
        {
            return sourceFileValidation;
        }

        // Only the format of the path and hash is checked here; the byte length is not part of
        // this check.
        DocumentJsonCodecResult? sourceCysatorValidation = SourceCysatorDescriptorValidation.TryValidateFormat(document.SourceCysator.RelativePath, document.SourceCysator.Sha256);
        if (sourceCysatorValidation is not null)
        {
            return sourceCysatorValidation;
        }

        try
        {
            DocumentJsonV1Dto dto = ToDto(document);
            // The serialized length is only known after serializing, so the byte limit is checked
            // on the finished array. A document under the line limit can still fail here when its
            // lines carry long text.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(dto, SerializerOptions);
            if (bytes.Length > MaxJsonBytes)
            {
                return DocumentJsonCodecResult.Failed(
                    SizeLimitCode,
                    $"Encoded JSON size {bytes.Length} exceeds limit {MaxJsonBytes}.");
            }

            return DocumentJsonCodecResult.EncodeSuccess(bytes);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            // Serializer and argument errors become a JSON-invalid failure. Other exception types
            // are not caught and reach the caller.
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, ex.Message);
        }
    }

    /// <summary>
    /// Rejects oversized input before parsing, so the deserializer never sees more than
    /// MaxJsonBytes. Because of this order, an oversized payload reports the size code even when it
    /// is also malformed.
    /// </summary>
    public DocumentJsonCodecResult TryDecode(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.Length > MaxJsonBytes)
        {
            return DocumentJsonCodecResult.Failed(
                SizeLimitCode,
                $"JSON size {utf8Json.Length} exceeds limit {MaxJsonBytes}.");
        }

        // An empty span cannot be valid JSON, and checking here gives a clear message instead of a
        // serializer error.
        if (utf8Json.IsEmpty)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "JSON payload is empty.");
        }

        DocumentJsonV1Dto? dto;
        try
        {
            // Only JsonException is translated here. Missing members do not throw, because every
            // DTO property is nullable; MapDtoToEnvelope reports their absence instead.
            dto = JsonSerializer.Deserialize<DocumentJsonV1Dto>(utf8Json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, ex.Message);
        }

        // The literal JSON null deserializes to a null DTO rather than throwing.
        if (dto is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "JSON deserialized to null.");
        }

        return MapDtoToEnvelope(dto);
    }

    /// <summary>
    /// Checks run in document order and the first failure is returned, so a payload with several
    /// problems reports only the earliest one. The schema version is checked first, so another
    /// format version is reported as unsupported rather than as a missing field.
    /// </summary>
    private static DocumentJsonCodecResult MapDtoToEnvelope(DocumentJsonV1Dto dto)
    {
        if (!dto.SchemaVersion.HasValue)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'schemaVersion' is missing.");
        }

        if (dto.SchemaVersion.Value != ExpectedSchemaVersion)
        {
            return DocumentJsonCodecResult.Failed(
                SchemaUnsupportedCode,
                $"Unsupported schemaVersion '{dto.SchemaVersion.Value}'; only {ExpectedSchemaVersion} is supported.");
        }

        if (string.IsNullOrWhiteSpace(dto.DocumentId))
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'documentId' is missing.");
        }

        // Guid.TryParse accepts several textual formats, not only the hyphenated "D" form that
        // ToDto writes. The all-zero GUID is rejected as well.
        if (!Guid.TryParse(dto.DocumentId, out Guid documentId) || documentId == Guid.Empty)
        {
            return DocumentJsonCodecResult.Failed(GuidInvalidCode, $"documentId '{dto.DocumentId}' is not a valid non-empty GUID.");
        }

        // An empty title is accepted and only a missing one fails, unlike the whitespace checks on
        // the identifier and the encoding name.
        if (dto.Title is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'title' is missing.");
        }

        // Only presence is required here; the timestamps are passed to DocumentEnvelope without
        // further checks in this method.
        if (!dto.CreatedUtc.HasValue || !dto.ModifiedUtc.HasValue)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required fields 'createdUtc' and 'modifiedUtc' must be present.");
        }

        if (string.IsNullOrWhiteSpace(dto.EncodingName))
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'encodingName' is missing.");
        }

        // This is the same file-name validator that TryEncode uses.
        DocumentJsonCodecResult? sourceFileNameValidation = SourceFileNameValidation.TryValidate(dto.SourceFileName);
        if (sourceFileNameValidation is not null)
        {
            return sourceFileNameValidation;
        }

        // Presence of relativePath, sha256 and byteLength is checked before the format validator
        // runs, so the validator never receives null values.
        if (dto.SourceCysator is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'sourceCysator' is missing.");
        }

        if (dto.SourceCysator.RelativePath is null || dto.SourceCysator.Sha256 is null || dto.SourceCysator.ByteLength is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "sourceCysator requires relativePath, sha256, and byteLength.");
        }

        // byteLength is an int. For example, -1 is rejected here, while 0 passes through to the
        // descriptor constructor.
        if (dto.SourceCysator.ByteLength.Value < 0)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "sourceCysator.byteLength cannot be negative.");
        }

        DocumentJsonCodecResult? sourceCysatorValidation = SourceCysatorDescriptorValidation.TryValidateFormat(dto.SourceCysator.RelativePath, dto.SourceCysator.Sha256);
        if (sourceCysatorValidation is not null)
        {
            return sourceCysatorValidation;
        }

        if (dto.Working is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "Required field 'working' is missing.");
        }

        if (dto.Working.Lines is null || dto.Working.SkippedSections is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "working requires 'lines' and 'skippedSections' arrays.");
        }

        // Both diagnostic arrays must appear, even as [], because ToDto always writes them; a
        // missing array is treated as a damaged document.
        if (dto.SourceDiagnostics is null || dto.SemanticDiagnostics is null)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, "sourceDiagnostics and semanticDiagnostics arrays are required (may be empty).");
        }

        // Checked again on decode because the byte limit alone does not bound how many short lines
        // a payload can hold.
        if (dto.Working.Lines.Count > MaxLines)
        {
            return DocumentJsonCodecResult.Failed(
                SizeLimitCode,
                $"Working lines count {dto.Working.Lines.Count} exceeds limit {MaxLines}.");
        }

        // This set is shared across all MapLine calls, so each line id is compared with every
        // earlier one. The second occurrence of an id fails with the duplicate code and names the
        // repeated id.
        HashSet<Guid> lineIds = new();
        List<WorkingLine> lines = new(dto.Working.Lines.Count);
        for (int i = 0; i < dto.Working.Lines.Count; i++)
        {
            // The index is passed so that failure messages point at the exact array position, e.g.
            // working.lines[3].quantity.
            LineMapResult lineResult = MapLine(dto.Working.Lines[i], i, lineIds);
            if (!lineResult.Succeeded)
            {
                return DocumentJsonCodecResult.Failed(lineResult.FailureCode!, lineResult.FailureReason!);
            }

            lines.Add(lineResult.Line!);
        }

        // Skipped sections and both diagnostic lists are mapped the same way: each entry is
        // converted in order, and mapping stops at the first failure.
        List<SkippedSectionNote> skipped = new(dto.Working.SkippedSections.Count);
        foreach (SkippedSectionJsonV1Dto row in dto.Working.SkippedSections)
        {
            SkippedMapResult skippedResult = MapSkipped(row);
            if (!skippedResult.Succeeded)
            {
                return DocumentJsonCodecResult.Failed(skippedResult.FailureCode!, skippedResult.FailureReason!);
            }

            skipped.Add(skippedResult.Note!);
        }

        List<ImportDiagnostic> sourceDiagnostics = new(dto.SourceDiagnostics.Count);
        foreach (ImportDiagnosticJsonV1Dto row in dto.SourceDiagnostics)
        {
            // The collection name only prefixes failure messages, so a broken entry says which of
            // the two lists it came from.
            DiagMapResult diagResult = MapDiagnostic(row, "sourceDiagnostics");
            if (!diagResult.Succeeded)
            {
                return DocumentJsonCodecResult.Failed(diagResult.FailureCode!, diagResult.FailureReason!);
            }

            sourceDiagnostics.Add(diagResult.Diagnostic!);
        }

        List<ImportDiagnostic> semanticDiagnostics = new(dto.SemanticDiagnostics.Count);
        foreach (ImportDiagnosticJsonV1Dto row in dto.SemanticDiagnostics)
        {
            DiagMapResult diagResult = MapDiagnostic(row, "semanticDiagnostics");
            if (!diagResult.Succeeded)
            {
                return DocumentJsonCodecResult.Failed(diagResult.FailureCode!, diagResult.FailureReason!);
            }

            semanticDiagnostics.Add(diagResult.Diagnostic!);
        }

        WorkingEstimate workingEstimate;
        try
        {
            // FromPersisted may apply its own cross-line checks. Its ArgumentException is
            // classified by message text: a duplicate-lineId message keeps the duplicate code, and
            // anything else becomes a field-invariant failure.
            workingEstimate = WorkingEstimate.FromPersisted(dto.Title, lines, skipped, sourceDiagnostics, semanticDiagnostics);
        }
        catch (ArgumentException ex)
        {
            if (ex.Message.Contains("Duplicate WorkingLine.LineId", StringComparison.Ordinal))
            {
                return DocumentJsonCodecResult.Failed(LineIdDuplicateCode, ex.Message);
            }

            return DocumentJsonCodecResult.Failed(FieldInvariantCode, ex.Message);
        }

        // Edits are written into the dictionaries owned by the newly built estimate, so this step
        // must follow FromPersisted. An absent edit map leaves its dictionary as it was after
        // construction.
        LoadResourceEdits(dto.Working.ZestPriceEdits, workingEstimate.ResourceEdits.ZestPrices);
        LoadResourceEdits(dto.Working.NormEdits, workingEstimate.ResourceEdits.Norms);

        SourceCysatorDescriptor sourceCysator;
        try
        {
            // The descriptor constructor can reject values that passed the format validation
            // above; its ArgumentException is reported as JSON-invalid.
            sourceCysator = new SourceCysatorDescriptor(dto.SourceCysator.RelativePath, dto.SourceCysator.Sha256, dto.SourceCysator.ByteLength.Value);
        }
        catch (ArgumentException ex)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, ex.Message);
        }

        DocumentEnvelope envelope;
        try
        {
            // The envelope is rebuilt with empty source bytes. Only the descriptor (path, hash and
            // length) comes from the JSON, so the source content itself is not carried by this
            // format.
            envelope = new DocumentEnvelope(
                documentId,
                dto.CreatedUtc.Value,
                dto.ModifiedUtc.Value,
                dto.EncodingName,
                dto.SourceFileName,
                sourceCysator,
                ReadOnlyMemory<byte>.Empty,
                workingEstimate);
        }
        catch (ArgumentException ex)
        {
            return DocumentJsonCodecResult.Failed(JsonInvalidCode, ex.Message);
        }

        return DocumentJsonCodecResult.DecodeSuccess(envelope);
    }

    /// <summary>
    /// Returns a LineMapResult instead of throwing, and the caller adds the line only when
    /// Succeeded is true. seenLineIds is updated as a side effect, so a line that fails after this
    /// point still has its id recorded. The whole decode stops at that failure anyway.
    /// </summary>
    private static LineMapResult MapLine(WorkingLineJsonV1Dto? dto, int index, HashSet<Guid> seenLineIds)
    {
        if (dto is null)
        {
            return LineMapResult.Fail(JsonInvalidCode, $"working.lines[{index}] is null.");
        }

        if (string.IsNullOrWhiteSpace(dto.LineId))
        {
            return LineMapResult.Fail(JsonInvalidCode, $"working.lines[{index}].lineId is missing.");
        }

        if (!Guid.TryParse(dto.LineId, out Guid lineId) || lineId == Guid.Empty)
        {
            return LineMapResult.Fail(GuidInvalidCode, $"working.lines[{index}].lineId '{dto.LineId}' is not a valid non-empty GUID.");
        }

        // HashSet.Add returns false for an id that is already present, so the duplicate check and
        // the recording happen in one step.
        if (!seenLineIds.Add(lineId))
        {
            return LineMapResult.Fail(LineIdDuplicateCode, $"Duplicate lineId '{lineId}'.");
        }

        if (!dto.SourceSectionIndex.HasValue)
        {
            return LineMapResult.Fail(JsonInvalidCode, $"working.lines[{index}].sourceSectionIndex is missing.");
        }

        if (string.IsNullOrWhiteSpace(dto.InitialSemanticStatus))
        {
            return LineMapResult.Fail(JsonInvalidCode, $"working.lines[{index}].initialSemanticStatus is missing.");
        }

        // Parsing is case-sensitive, and Enum.TryParse also accepts numeric strings such as "0".
        // The pattern check then admits only the Valid and Invalid members, so any other parsed
        // value fails with the enum code.
        if (!Enum.TryParse(dto.InitialSemanticStatus, false, out CysatorPozycjaSemanticStatus semanticStatus) ||
            semanticStatus is not (CysatorPozycjaSemanticStatus.Valid or CysatorPozycjaSemanticStatus.Invalid))
        {
            return LineMapResult.Fail(EnumInvalidCode, $"working.lines[{index}].initialSemanticStatus '{dto.InitialSemanticStatus}' is invalid.");
        }

        // The five raw fields are mapped in a fixed order. The first one that fails decides the
        // error, and its path names the line and the field.
        FieldMapResult id = MapField(dto.Id, $"working.lines[{index}].id");
        if (!id.Succeeded)
        {
            return LineMapResult.Fail(id.FailureCode!, id.FailureReason!);
        }

        FieldMapResult name = MapField(dto.Name, $"working.lines[{index}].name");
        if (!name.Succeeded)
        {
            return LineMapResult.Fail(name.FailureCode!, name.FailureReason!);
        }

        FieldMapResult quantity = MapField(dto.Quantity, $"working.lines[{index}].quantity");
        if (!quantity.Succeeded)
        {
            return LineMapResult.Fail(quantity.FailureCode!, quantity.FailureReason!);
        }

        FieldMapResult unitPrice = MapField(dto.UnitPrice, $"working.lines[{index}].unitPrice");
        if (!unitPrice.Succeeded)
        {
            return LineMapResult.Fail(unitPrice.FailureCode!, unitPrice.FailureReason!);
        }

        FieldMapResult unit = MapField(dto.Unit, $"working.lines[{index}].unit");
        if (!unit.Succeeded)
        {
            return LineMapResult.Fail(unit.FailureCode!, unit.FailureReason!);
        }

        // WorkingLine's constructor enforces its own rules, and an ArgumentException from it
        // becomes a field-invariant failure for this line.
        try
        {
            return LineMapResult.Ok(new WorkingLine(
                lineId,
                dto.SourceSectionIndex.Value,
                semanticStatus,
                id.Field!,
                name.Field!,
                quantity.Field!,
                unitPrice.Field!,
                unit.Field!));
        }
        catch (ArgumentException ex)
        {
            return LineMapResult.Fail(FieldInvariantCode, ex.Message);
        }
    }

    /// <summary>
    /// path is used only in failure messages, e.g. "working.lines[0].unit.presence is missing."
    /// </summary>
    private static FieldMapResult MapField(RawFieldJsonV1Dto? dto, string path)
    {
        if (dto is null)
        {
            return FieldMapResult.Fail(JsonInvalidCode, path + " is missing.");
        }

        if (string.IsNullOrWhiteSpace(dto.Presence))
        {
            return FieldMapResult.Fail(JsonInvalidCode, path + ".presence is missing.");
        }

        // The explicit member check stops numeric strings that Enum.TryParse would accept, such as
        // "99", from producing an undefined presence value.
        if (!Enum.TryParse(dto.Presence, false, out WorkingFieldPresence presence) ||
            presence is not (WorkingFieldPresence.Absent or WorkingFieldPresence.Empty or WorkingFieldPresence.Present))
        {
            return FieldMapResult.Fail(EnumInvalidCode, path + ".presence '" + dto.Presence + "' is invalid.");
        }

        try
        {
            // Rehydrate receives the raw strings and source positions as stored, and checking that
            // they agree with the presence value is left to it. Its ArgumentException is reported
            // with the field path prepended.
            return FieldMapResult.Ok(WorkingRawField.Rehydrate(presence, dto.SourceRaw, dto.SourceEntryIndex, dto.SourceLineNumber, dto.CurrentRaw));
        }
        catch (ArgumentException ex)
        {
            return FieldMapResult.Fail(FieldInvariantCode, path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Rejects a null entry, a missing section index or status, and an unknown status name before
    /// the note is constructed.
    /// </summary>
    private static SkippedMapResult MapSkipped(SkippedSectionJsonV1Dto? dto)
    {
        if (dto is null)
        {
            return SkippedMapResult.Fail(JsonInvalidCode, "skippedSections entry is null.");
        }

        if (!dto.SectionIndex.HasValue)
        {
            return SkippedMapResult.Fail(JsonInvalidCode, "skippedSections.sectionIndex is missing.");
        }

        if (string.IsNullOrWhiteSpace(dto.StructuralStatus))
        {
            return SkippedMapResult.Fail(JsonInvalidCode, "skippedSections.structuralStatus is missing.");
        }

        // Enum.IsDefined rejects numeric strings that parse but match no member, e.g. "999". A
        // defined name, or its numeric value, is accepted.
        if (!Enum.TryParse(dto.StructuralStatus, false, out CysatorPozycjaInterpretStatus structuralStatus) ||
            !Enum.IsDefined(structuralStatus))
        {
            return SkippedMapResult.Fail(EnumInvalidCode, "skippedSections.structuralStatus '" + dto.StructuralStatus + "' is invalid.");
        }

        try
        {
            return SkippedMapResult.Ok(new SkippedSectionNote(dto.SectionIndex.Value, structuralStatus));
        }
        catch (ArgumentException ex)
        {
            return SkippedMapResult.Fail(FieldInvariantCode, ex.Message);
        }
    }

    /// <summary>
    /// Code and message are required. Section name, key name and line number pass through as
    /// stored, nulls included.
    /// </summary>
    private static DiagMapResult MapDiagnostic(ImportDiagnosticJsonV1Dto? dto, string collection)
    {
        if (dto is null)
        {
            return DiagMapResult.Fail(JsonInvalidCode, collection + " entry is null.");
        }

        if (dto.Code is null || dto.Message is null)
        {
            return DiagMapResult.Fail(JsonInvalidCode, collection + " entry requires code and message.");
        }

        try
        {
            return DiagMapResult.Ok(new ImportDiagnostic(dto.Code, dto.Message, dto.SectionName, dto.KeyName, dto.LineNumber));
        }
        catch (ArgumentException ex)
        {
            return DiagMapResult.Fail(FieldInvariantCode, ex.Message);
        }
    }

    /// <summary>
    /// The four result structs share one shape: Succeeded, plus either the mapped value or a
    /// failure code and reason. Callers read those fields with the null-forgiving operator only
    /// after checking Succeeded.
    /// </summary>
    private readonly struct LineMapResult
    {
        public bool Succeeded { get; private init; }
        public WorkingLine? Line { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static LineMapResult Ok(WorkingLine line) => new() { Succeeded = true, Line = line };
        public static LineMapResult Fail(string code, string reason) => new() { Succeeded = false, FailureCode = code, FailureReason = reason };
    }

    private readonly struct FieldMapResult
    {
        public bool Succeeded { get; private init; }
        public WorkingRawField? Field { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static FieldMapResult Ok(WorkingRawField field) => new() { Succeeded = true, Field = field };
        public static FieldMapResult Fail(string code, string reason) => new() { Succeeded = false, FailureCode = code, FailureReason = reason };
    }

    private readonly struct SkippedMapResult
    {
        public bool Succeeded { get; private init; }
        public SkippedSectionNote? Note { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static SkippedMapResult Ok(SkippedSectionNote note) => new() { Succeeded = true, Note = note };
        public static SkippedMapResult Fail(string code, string reason) => new() { Succeeded = false, FailureCode = code, FailureReason = reason };
    }

    private readonly struct DiagMapResult
    {
        public bool Succeeded { get; private init; }
        public ImportDiagnostic? Diagnostic { get; private init; }
        public string? FailureCode { get; private init; }
        public string? FailureReason { get; private init; }

        public static DiagMapResult Ok(ImportDiagnostic diagnostic) => new() { Succeeded = true, Diagnostic = diagnostic };
        public static DiagMapResult Fail(string code, string reason) => new() { Succeeded = false, FailureCode = code, FailureReason = reason };
    }

    private static DocumentJsonV1Dto ToDto(DocumentEnvelope document)
    {
        WorkingEstimate working = document.Working;
        // Builds the DTO tree that TryDecode expects back. The schema version is always the
        // supported one, GUIDs use the hyphenated "D" form, and enums are written by member name,
        // which the case-sensitive parsers in the Map methods read back.
        return new DocumentJsonV1Dto
        {
            SchemaVersion = ExpectedSchemaVersion,
            DocumentId = document.DocumentId.ToString("D"),
            Title = working.Title,
            CreatedUtc = document.CreatedUtc,
            ModifiedUtc = document.ModifiedUtc,
            EncodingName = document.EncodingName,
            SourceFileName = document.SourceFileName,
            SourceCysator = new SourceCysatorJsonV1Dto
            {
                RelativePath = document.SourceCysator.RelativePath,
                Sha256 = document.SourceCysator.Sha256,
                ByteLength = document.SourceCysator.ByteLength
            },
            Working = new WorkingJsonV1Dto
            {
                Lines = working.Lines.Select(ToLineDto).ToList(),
                ZestPriceEdits = ToEditDto(working.ResourceEdits.ZestPrices),
                NormEdits = ToEditDto(working.ResourceEdits.Norms),
                SkippedSections = working.SkippedSections.Select(s => new SkippedSectionJsonV1Dto
                {
                    SectionIndex = s.SectionIndex,
                    StructuralStatus = s.StructuralStatus.ToString()
                }).ToList()
            },
            SourceDiagnostics = working.SourceDiagnostics.Select(ToDiagDto).ToList(),
            SemanticDiagnostics = working.SemanticDiagnostics.Select(ToDiagDto).ToList()
        };
    }

    /// <summary>
    /// An empty edit map becomes null, and the serializer still writes it as a JSON null.
    /// LoadResourceEdits treats null as no edits, so an empty map round-trips to no change.
    /// </summary>
    private static Dictionary<string, string>? ToEditDto(IDictionary<int, string> edits)
    {
        if (edits.Count == 0)
        {
            return null;
        }

        // Keys are written with the invariant culture so they are plain digits, e.g. 42 becomes
        // "42", which the NumberStyles.None parse reads back on decode.
        return edits.ToDictionary(pair => pair.Key.ToString(CultureInfo.InvariantCulture), pair => pair.Value);
    }

    /// <summary>
    /// Entries that cannot be restored are dropped silently rather than failing the decode.
    /// </summary>
    private static void LoadResourceEdits(Dictionary<string, string>? source, IDictionary<int, string> target)
    {
        if (source is null)
        {
            return;
        }

        foreach (var (key, value) in source)
        {
            // NumberStyles.None accepts only digits, so keys such as "-3", " 7" or "1,000" are
            // skipped, and so are blank values. A key "15" with the value "12.50" sets target[15]
            // = "12.50", replacing any existing value.
            if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int zasobId) &&
                !string.IsNullOrWhiteSpace(value))
            {
                target[zasobId] = value;
            }
        }
    }

    /// <summary>
    /// Line ids use the "D" format and the status uses its member name, which matches what MapLine
    /// parses.
    /// </summary>
    private static WorkingLineJsonV1Dto ToLineDto(WorkingLine line)
    {
        return new WorkingLineJsonV1Dto
        {
            LineId = line.LineId.ToString("D"),
            SourceSectionIndex = line.SourceSectionIndex,
            InitialSemanticStatus = line.InitialSemanticStatus.ToString(),
            Id = ToFieldDto(line.Id),
            Name = ToFieldDto(line.Name),
            Quantity = ToFieldDto(line.Quantity),
            UnitPrice = ToFieldDto(line.UnitPrice),
            Unit = ToFieldDto(line.Unit)
        };
    }

    /// <summary>
    /// Values are copied as stored, including nulls, which the serializer writes as explicit nulls.
    /// </summary>
    private static RawFieldJsonV1Dto ToFieldDto(WorkingRawField field)
    {
        return new RawFieldJsonV1Dto
        {
            Presence = field.Presence.ToString(),
            SourceRaw = field.SourceRaw,
            SourceEntryIndex = field.SourceEntryIndex,
            SourceLineNumber = field.SourceLineNumber,
            CurrentRaw = field.CurrentRaw
        };
    }

    /// <summary>
    /// Mirrors what MapDiagnostic reads back; every property is written, null ones included.
    /// </summary>
    private static ImportDiagnosticJsonV1Dto ToDiagDto(ImportDiagnostic d) => new()
    {
        Code = d.Code,
        Message = d.Message,
        SectionName = d.SectionName,
        KeyName = d.KeyName,
        LineNumber = d.LineNumber
    };
}

/// <summary>
/// Every property is nullable, so a missing JSON member deserializes to null. MapDtoToEnvelope can
/// then report it by field name instead of it failing inside the serializer.
/// </summary>
internal sealed class DocumentJsonV1Dto
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("documentId")]
    public string? DocumentId { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("createdUtc")]
    public DateTimeOffset? CreatedUtc { get; set; }

    [JsonPropertyName("modifiedUtc")]
    public DateTimeOffset? ModifiedUtc { get; set; }

    [JsonPropertyName("encodingName")]
    public string? EncodingName { get; set; }

    /// <summary>
    /// Omitted from the output when null, unlike the other properties, which the options write even
    /// when null.
    /// </summary>
    [JsonPropertyName("sourceFileName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFileName { get; set; }

    [JsonPropertyName("sourceCysator")]
    public SourceCysatorJsonV1Dto? SourceCysator { get; set; }

    [JsonPropertyName("working")]
    public WorkingJsonV1Dto? Working { get; set; }

    [JsonPropertyName("sourceDiagnostics")]
    public List<ImportDiagnosticJsonV1Dto>? SourceDiagnostics { get; set; }

    [JsonPropertyName("semanticDiagnostics")]
    public List<ImportDiagnosticJsonV1Dto>? SemanticDiagnostics { get; set; }
}

internal sealed class SourceCysatorJsonV1Dto
{
    [JsonPropertyName("relativePath")]
    public string? RelativePath { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// The format holds byteLength as a 32-bit int, which is why decoding has to reject negative
    /// values explicitly.
    /// </summary>
    [JsonPropertyName("byteLength")]
    public int? ByteLength { get; set; }
}

/// <summary>
/// Edit maps are keyed by the resource id written as a decimal string, because JSON object keys are
/// strings; LoadResourceEdits converts them back to ints.
/// </summary>
internal sealed class WorkingJsonV1Dto
{
    [JsonPropertyName("lines")]
    public List<WorkingLineJsonV1Dto>? Lines { get; set; }

    [JsonPropertyName("zestPriceEdits")]
    public Dictionary<string, string>? ZestPriceEdits { get; set; }

    [JsonPropertyName("normEdits")]
    public Dictionary<string, string>? NormEdits { get; set; }

    [JsonPropertyName("skippedSections")]
    public List<SkippedSectionJsonV1Dto>? SkippedSections { get; set; }
}
