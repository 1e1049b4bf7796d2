/*
 * Reads the summary metadata of a document JSON file: schema version, document id, title, creation
 * and modification times, and an optional source file name. TryReadFromFile first reads at most
 * HeaderPrefixBytes bytes and hands them to TryReadHeader, a forward-only scan over the root
 * object. Only when that scan fails and the file is longer than the prefix does it rewind and
 * parse the whole file into a JsonDocument, which MapRootElement reads by property lookup. Both
 * paths build the DocumentSummary through FinishSummary, which applies the schema, presence and
 * source-file-name checks. Errors come back as DocumentStoreOperationResult failures with codes,
 * except for a blank path, which throws.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Cysator.Persistence.Json;

/// <summary>
/// Bounded header-first reader for <c>document.json</c>; validates the five metadata fields before any heavy CYSATOR parse.
/// </summary>
internal static class DocumentSummaryJsonReader
{
    /// <summary>
    /// Size of the prefix buffer: 64 × 1024 = 65536 bytes. A file up to this length is read whole
    /// and parsed as a final block. A longer file is first tried on just these bytes.
    /// </summary>
    internal const int HeaderPrefixBytes = 64 * 1024;

    /// <summary>
    /// Fills summary and documentId only on success; the parsed schema version is discarded on this
    /// path. A null or whitespace path throws instead of returning a failure.
    /// </summary>
    public static DocumentStoreOperationResult TryReadFromFile(
        string jsonPath,
        out DocumentSummary? summary,
        out Guid? documentId)
    {
        // The outs are cleared before the argument check so every early return below leaves them
        // null.
        summary = null;
        documentId = null;
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonPath);

        try
        {
            var fileInfo = new FileInfo(jsonPath);
            if (!fileInfo.Exists)
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_JSON_INVALID",
                    "document.json missing.");
            }

            // Size and emptiness are judged from file metadata before opening, so an oversized
            // file is rejected without reading any of it.
            if (fileInfo.Length > DocumentJsonLimits.MaxJsonBytes)
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_SIZE_LIMIT",
                    $"document.json size {fileInfo.Length} exceeds limit {DocumentJsonLimits.MaxJsonBytes}.");
            }

            if (fileInfo.Length == 0)
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_JSON_INVALID",
                    "JSON payload is empty.");
            }

            // Read, write and delete sharing let other handles keep using the file during the
            // read. The length used below is the one FileInfo reported before opening.
            using var stream = new FileStream(
                jsonPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);

            // Example: a 200000-byte file gives a 65536-byte prefix, while a 1000-byte file gives
            // a 1000-byte prefix, which is the whole file. The int cast cannot overflow because
            // the result is at most 65536.
            var prefixLength = (int)Math.Min(fileInfo.Length, HeaderPrefixBytes);
            var prefix = new byte[prefixLength];
            var totalRead = 0;
            // Stream.Read may return fewer bytes than asked for, so this loops. A zero return
            // means the stream ended early, for example because the file shrank, and parsing goes
            // on with what was read.
            while (totalRead < prefixLength)
            {
                var read = stream.Read(prefix, totalRead, prefixLength - totalRead);
                if (read == 0)
                {
                    break;
                }

                totalRead += read;
            }

            // allowIncompleteTrailingJson is true only when bytes remain past the prefix. In that
            // case a value cut at the buffer end stops the scan instead of raising an error. In
            // the 200000-byte example it is true; for the 1000-byte file it is false, so the JSON
            // must be complete.
            var partial = TryRead(
                prefix.AsSpan(0, totalRead),
                out summary,
                out _,
                out documentId,
                allowIncompleteTrailingJson: totalRead < fileInfo.Length);

            if (partial.Succeeded)
            {
                return partial;
            }

            // When the prefix already held the whole file, the failure came from a complete parse,
            // and a second parse cannot change it.
            if (totalRead >= fileInfo.Length)
            {
                return partial;
            }

            // Otherwise the header may lie beyond the prefix or have been cut by it. The prefix
            // loop advanced the stream, so it is rewound to byte zero before the full parse.
            stream.Position = 0;
            return TryReadStream(stream, out summary, out documentId);
        }
        catch (IOException ex)
        {
            // I/O and permission errors from FileInfo, opening or reading become a failure result;
            // JSON errors in the full parse are handled inside TryReadStream.
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
    }

    /// <summary>Header-only decode for integration tests and bounded readers.</summary>
    public static DocumentStoreOperationResult TryRead(
        ReadOnlySpan<byte> utf8Json,
        out DocumentSummary? summary,
        out int? schemaVersion,
        out Guid? documentId) =>
        TryRead(utf8Json, out summary, out schemaVersion, out documentId, allowIncompleteTrailingJson: false);

    /// <summary>
    /// Drops a UTF-8 byte-order mark, enforces the size limit, then runs TryReadHeader over a
    /// Utf8JsonReader on the span. Reader exceptions become JSON_INVALID failures.
    /// </summary>
    private static DocumentStoreOperationResult TryRead(
        ReadOnlySpan<byte> utf8Json,
        out DocumentSummary? summary,
        out int? schemaVersion,
        out Guid? documentId,
        bool allowIncompleteTrailingJson)
    {
        summary = null;
        schemaVersion = null;
        documentId = null;

        // The bytes EF BB BF, the UTF-8 byte-order mark, are removed before the reader sees the
        // data. A buffer holding only the mark then counts as empty.
        if (utf8Json.Length >= 3
            && utf8Json[0] == 0xEF
            && utf8Json[1] == 0xBB
            && utf8Json[2] == 0xBF)
        {
            utf8Json = utf8Json[3..];
        }

        if (utf8Json.IsEmpty)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "JSON payload is empty.");
        }

        // This limit matters for direct callers of the public overload; the file path never passes
        // more than HeaderPrefixBytes bytes.
        if (utf8Json.Length > DocumentJsonLimits.MaxJsonBytes)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_SIZE_LIMIT",
                $"JSON size {utf8Json.Length} exceeds limit {DocumentJsonLimits.MaxJsonBytes}.");
        }

        try
        {
            var readerOptions = new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            };

            // With isFinalBlock false, the reader expects more data to follow, so Read returns
            // false at a truncated token instead of throwing.
            var reader = new Utf8JsonReader(
                utf8Json,
                isFinalBlock: !allowIncompleteTrailingJson,
                new JsonReaderState(readerOptions));

            // Utf8JsonReader is a struct holding its position, so it is passed by ref to keep one
            // cursor across the whole header scan.
            return TryReadHeader(ref reader, out summary, out schemaVersion, out documentId);
        }
        catch (JsonException ex)
        {
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException comes from reader accessors used on the wrong token type,
            // such as reading a date from a number.
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// Fallback full parse, using the same strict options as the span reader. Because the whole
    /// root is loaded, property order does not matter here. The caller has already checked the file
    /// length against the size limit. The document is disposed when the method returns.
    /// </summary>
    private static DocumentStoreOperationResult TryReadStream(
        Stream stream,
        out DocumentSummary? summary,
        out Guid? documentId)
    {
        summary = null;
        documentId = null;

        try
        {
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            });
            return MapRootElement(document.RootElement, out summary, out _, out documentId);
        }
        catch (JsonException ex)
        {
            return DocumentStoreOperationResult.Failed("CYSATOR_DOC_JSON_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// Walks the root object's top-level properties in order, validating each recognised one as it
    /// is read; any other property is skipped. A later duplicate overwrites an earlier value. The
    /// scan stops at the end of the object, at the end of the buffer, or early once the five
    /// required fields are known and a large section begins.
    /// </summary>
    private static DocumentStoreOperationResult TryReadHeader(
        ref Utf8JsonReader reader,
        out DocumentSummary? summary,
        out int? schemaVersion,
        out Guid? documentId)
    {
        summary = null;
        schemaVersion = null;
        documentId = null;

        // An empty buffer or a root that is not an object, such as an array or a string, fails
        // here.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "Root JSON value must be an object.");
        }

        int? parsedSchema = null;
        Guid? parsedId = null;
        string? title = null;
        DateTimeOffset? createdUtc = null;
        DateTimeOffset? modifiedUtc = null;
        string? sourceFileName = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_JSON_INVALID",
                    "Expected a JSON property name.");
            }

            var propertyName = reader.GetString();
            // Early exit: once schemaVersion, documentId, title, createdUtc and modifiedUtc are
            // all set, reaching sourceCysator, working, sourceDiagnostics or semanticDiagnostics
            // ends the scan before that value is read. A sourceFileName placed after that point is
            // not read and stays null.
            if (parsedSchema.HasValue
                && parsedId.HasValue
                && title is not null
                && createdUtc.HasValue
                && modifiedUtc.HasValue
                && propertyName is "sourceCysator" or "working" or "sourceDiagnostics" or "semanticDiagnostics")
            {
                break;
            }

            // Moves onto the value. False means the buffer ended between the name and its value;
            // in partial mode, that failure makes TryReadFromFile fall back to the full parse.
            if (!reader.Read())
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_JSON_INVALID",
                    "Unexpected end of JSON object.");
            }

            switch (propertyName)
            {
                case "schemaVersion":
                    // A fractional number or one outside the Int32 range fails TryGetInt32 and is
                    // reported as missing.
                    if (reader.TokenType != JsonTokenType.Number
                        || !reader.TryGetInt32(out var schemaVersionValue))
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "schemaVersion missing.");
                    }

                    parsedSchema = schemaVersionValue;
                    break;
                case "documentId":
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "documentId missing.");
                    }

                    var idRaw = reader.GetString();
                    // Text that is not a GUID and the all-zero GUID both fail, and both use the
                    // GUID-specific code.
                    if (!Guid.TryParse(idRaw, out var parsedGuid) || parsedGuid == Guid.Empty)
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_GUID_INVALID",
                            "documentId is not a valid GUID.");
                    }

                    parsedId = parsedGuid;
                    break;
                case "title":
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "title missing.");
                    }

                    title = reader.GetString() ?? string.Empty;
                    break;
                case "createdUtc":
                    // TryGetDateTimeOffset is false for text that is not ISO 8601; a non-string token
                    // throws InvalidOperationException, which TryRead reports as invalid JSON.
                    if (!reader.TryGetDateTimeOffset(out var createdParsed))
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "createdUtc missing.");
                    }

                    createdUtc = createdParsed;
                    break;
                case "modifiedUtc":
                    if (!reader.TryGetDateTimeOffset(out var modifiedParsed))
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "modifiedUtc missing.");
                    }

                    modifiedUtc = modifiedParsed;
                    break;
                case "sourceFileName":
                    // sourceFileName is optional: an explicit null and an absent property both
                    // leave it null, and any other token type fails.
                    if (reader.TokenType == JsonTokenType.Null)
                    {
                        sourceFileName = null;
                    }
                    else if (reader.TokenType == JsonTokenType.String)
                    {
                        sourceFileName = reader.GetString();
                    }
                    else
                    {
                        return DocumentStoreOperationResult.Failed(
                            "CYSATOR_DOC_JSON_INVALID",
                            "sourceFileName must be a string or null.");
                    }

                    break;
                default:
                    // TrySkip steps over the whole value, including nested objects and arrays. It
                    // returns false only when the value is not complete in the buffer, which can
                    // happen only in partial mode.
                    if (!reader.TrySkip())
                    {
                        // A value cut off by the prefix end is tolerated only if the required
                        // fields were already read. The summary is then built from them, and later
                        // properties, sourceFileName included, are never seen.
                        if (!parsedSchema.HasValue
                            || !parsedId.HasValue
                            || title is null
                            || !createdUtc.HasValue
                            || !modifiedUtc.HasValue)
                        {
                            return DocumentStoreOperationResult.Failed(
                                "CYSATOR_DOC_JSON_INVALID",
                                "Incomplete JSON while skipping a non-summary property.");
                        }

                        schemaVersion = parsedSchema;
                        documentId = parsedId;
                        return FinishSummary(
                            parsedSchema,
                            parsedId,
                            title,
                            createdUtc,
                            modifiedUtc,
                            sourceFileName,
                            out summary);
                    }

                    break;
            }
        }

        // Set before FinishSummary so the public TryRead still reports the parsed version and id
        // when FinishSummary rejects the document, for example for an unsupported schemaVersion.
        schemaVersion = parsedSchema;
        documentId = parsedId;

        return FinishSummary(
            parsedSchema,
            parsedId,
            title,
            createdUtc,
            modifiedUtc,
            sourceFileName,
            out summary);
    }

    /// <summary>
    /// Applies the header scan's rules by property lookup on a fully parsed root and fails on the
    /// first missing or malformed field, in a fixed order. Each value kind is checked before it is
    /// read, so no accessor throws here.
    /// </summary>
    private static DocumentStoreOperationResult MapRootElement(
        JsonElement root,
        out DocumentSummary? summary,
        out int? schemaVersion,
        out Guid? documentId)
    {
        summary = null;
        schemaVersion = null;
        documentId = null;

        if (root.ValueKind != JsonValueKind.Object)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "Root JSON value must be an object.");
        }

        if (!root.TryGetProperty("schemaVersion", out var schemaElement)
            || schemaElement.ValueKind != JsonValueKind.Number
            || !schemaElement.TryGetInt32(out var parsedSchema))
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "schemaVersion missing.");
        }

        if (!root.TryGetProperty("documentId", out var idElement)
            || idElement.ValueKind != JsonValueKind.String)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "documentId missing.");
        }

        var idRaw = idElement.GetString();
        if (!Guid.TryParse(idRaw, out var parsedGuid) || parsedGuid == Guid.Empty)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_GUID_INVALID",
                "documentId is not a valid GUID.");
        }

        if (!root.TryGetProperty("title", out var titleElement)
            || titleElement.ValueKind != JsonValueKind.String)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "title missing.");
        }

        var title = titleElement.GetString() ?? string.Empty;

        if (!root.TryGetProperty("createdUtc", out var createdElement)
            || createdElement.ValueKind != JsonValueKind.String
            || !createdElement.TryGetDateTimeOffset(out var createdUtc))
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "createdUtc missing.");
        }

        if (!root.TryGetProperty("modifiedUtc", out var modifiedElement)
            || modifiedElement.ValueKind != JsonValueKind.String
            || !modifiedElement.TryGetDateTimeOffset(out var modifiedUtc))
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "modifiedUtc missing.");
        }

        string? sourceFileName = null;
        if (root.TryGetProperty("sourceFileName", out var sourceFileElement))
        {
            if (sourceFileElement.ValueKind == JsonValueKind.Null)
            {
                sourceFileName = null;
            }
            else if (sourceFileElement.ValueKind == JsonValueKind.String)
            {
                sourceFileName = sourceFileElement.GetString();
            }
            else
            {
                return DocumentStoreOperationResult.Failed(
                    "CYSATOR_DOC_JSON_INVALID",
                    "sourceFileName must be a string or null.");
            }
        }

        schemaVersion = parsedSchema;
        documentId = parsedGuid;

        return FinishSummary(
            parsedSchema,
            parsedGuid,
            title,
            createdUtc,
            modifiedUtc,
            sourceFileName,
            out summary);
    }

    /// <summary>
    /// Final gate for both paths. It checks that schemaVersion is present and equals
    /// DocumentEnvelope.SchemaVersionV1, then that the id, title and both times are present, then
    /// the source file name policy. Only after all of these does it create the summary. The first
    /// failed check decides the code and message, and summary stays null on every failure.
    /// </summary>
    private static DocumentStoreOperationResult FinishSummary(
        int? schema,
        Guid? id,
        string? title,
        DateTimeOffset? createdUtc,
        DateTimeOffset? modifiedUtc,
        string? sourceFileName,
        out DocumentSummary? summary)
    {
        summary = null;

        if (!schema.HasValue)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "schemaVersion missing.");
        }

        if (schema.Value != DocumentEnvelope.SchemaVersionV1)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_SCHEMA_UNSUPPORTED",
                $"Unsupported schemaVersion '{schema.Value}'.");
        }

        if (!id.HasValue)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "documentId missing.");
        }

        if (title is null)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "title missing.");
        }

        if (!createdUtc.HasValue)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "createdUtc missing.");
        }

        if (!modifiedUtc.HasValue)
        {
            return DocumentStoreOperationResult.Failed(
                "CYSATOR_DOC_JSON_INVALID",
                "modifiedUtc missing.");
        }

        // TryValidate returns null to accept the name. A non-null result carries the rejection,
        // and a null code or reason in it falls back to the defaults below.
        var pathPolicy = SourceFileNameValidation.TryValidate(sourceFileName);
        if (pathPolicy is not null)
        {
            return DocumentStoreOperationResult.Failed(
                pathPolicy.FailureCode ?? "CYSATOR_DOC_PATH_REJECTED",
                pathPolicy.FailureReason ?? "sourceFileName rejected.");
        }

        // The schema version is checked above but is not stored in the summary.
        summary = new DocumentSummary(
            id.Value,
            title,
            createdUtc.Value,
            modifiedUtc.Value,
            sourceFileName);

        return DocumentStoreOperationResult.Success();
    }
}
