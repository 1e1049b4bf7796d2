/*
 * Writes and reads the shared KNR payload by hand with Utf8JsonWriter and JsonElement instead of a
 * serializer, so key names and null handling are fixed in code. Serialize wraps Write and returns
 * compact JSON text; Write emits the object at the writer's current position, so it can also be
 * nested inside a larger document. TryParse validates the version, the resources array and its
 * length, each resource's normOrigin and optional note, and stops at the first problem with a
 * message in error. String fields are read leniently: a missing or wrongly typed value becomes
 * null or an empty string rather than an error.
 */
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

/// <summary>
/// Serializacja współdzielonego payloadu KNR do/z JSON.
/// </summary>
public static class SharedKnrPayloadJson
{
    /// <summary>Limit liczby nakładów przyjmowanych z payloadu (ochrona przed DoS).</summary>
    public const int MaxResourcesPerEntry = 500;

    public static string Serialize(SharedKnrPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes its buffer, before stream.ToArray runs;
        // reading the stream inside the using block could return incomplete JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            Write(writer, payload);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Pisze obiekt payloadu w bieżącym miejscu <paramref name="writer"/>.</summary>
    public static void Write(Utf8JsonWriter writer, SharedKnrPayload payload)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(payload);

        writer.WriteStartObject();
        writer.WriteNumber("schemaVersion", payload.SchemaVersion);
        writer.WriteString("catalogKind", payload.CatalogKind);
        WriteNullable(writer, "catalog", payload.Catalog);
        WriteNullable(writer, "tableColumn", payload.TableColumn);
        WriteNullable(writer, "publisher", payload.Publisher);
        writer.WriteNumber("occurrenceCount", payload.OccurrenceCount);
        writer.WriteStartArray("resources");

        foreach (var r in payload.Resources)
        {
            writer.WriteStartObject();
            writer.WriteString("type", r.Type);
            writer.WriteString("name", r.Name);
            writer.WriteString("unit", r.Unit);
            // baseNorm is always written, as null when absent, whereas medianPrice and
            // observationCount below are omitted instead; the reader treats a missing key and null
            // the same way for all three.
            if (r.BaseNorm is { } baseNorm) writer.WriteNumber("baseNorm", baseNorm);
            else writer.WriteNull("baseNorm");
            WriteNullable(writer, "baseNormRaw", r.BaseNormRaw);
            // The enum name is written so that Enum.TryParse in TryParse can read it back.
            writer.WriteString("normOrigin", r.NormOrigin.ToString());
            writer.WriteBoolean("hasMultiplier", r.HasMultiplier);
            // A null note leaves the key out entirely; TryReadNote treats a missing or null note
            // as no note.
            if (r.Note is { } note)
            {
                writer.WritePropertyName("note");
                writer.WriteStartObject();
                WriteNullable(writer, "source", note.Source);
                WriteNullable(writer, "url", note.Url);
                WriteNullable(writer, "confidence", note.Confidence);
                WriteNullable(writer, "status", note.Status);
                if (note.MedianPrice is { } medianPrice) writer.WriteNumber("medianPrice", medianPrice);
                if (note.ObservationCount is { } observationCount) writer.WriteNumber("observationCount", observationCount);
                WriteNullable(writer, "conversion", note.Conversion);
                writer.WriteBoolean("needsCompletion", note.NeedsCompletion);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    public static bool TryParse(JsonElement element, out SharedKnrPayload? payload, out string? error)
    {
        payload = null;
        error = null;

        if (element.ValueKind != JsonValueKind.Object)
        {
            error = "payload nie jest obiektem JSON.";
            return false;
        }

        // A missing, non-numeric or out-of-int range version falls back to 0 and then goes through
        // the same comparison as any other value.
        var schemaVersion = element.TryGetProperty("schemaVersion", out var sv) && sv.ValueKind == JsonValueKind.Number
            && sv.TryGetInt32(out var svValue)
            ? svValue
            : 0;
        if (schemaVersion != SharedKnrPayload.SchemaVersionV1)
        {
            error = "Nieobsługiwana wersja payload: " + schemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
            return false;
        }
        if (!element.TryGetProperty("resources", out var resourcesElement) || resourcesElement.ValueKind != JsonValueKind.Array)
        {
            error = "payload bez tablicy resources.";
            return false;
        }
        // The length is checked before enumerating, so an array of 501 elements is rejected
        // without building any resource.
        if (resourcesElement.GetArrayLength() > MaxResourcesPerEntry)
        {
            error = "payload: za dużo nakładów.";
            return false;
        }

        var resources = new List<SharedKnrResource>();
        foreach (var r in resourcesElement.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object)
            {
                error = "payload: nakład nie jest obiektem.";
                return false;
            }
            // A missing normOrigin means Missing. Enum.TryParse also accepts numeric strings, so
            // IsDefined rejects a value such as "99" that parses but names no member; matching is
            // case-sensitive.
            var origin = Str(r, "normOrigin") ?? nameof(KnrNormOrigin.Missing);
            if (!Enum.TryParse<KnrNormOrigin>(origin, out var normOrigin) || !Enum.IsDefined(normOrigin))
            {
                error = "payload: nieznane normOrigin „" + origin + "”.";
                return false;
            }
            // TryReadNote fills error itself, so the failure is returned without replacing its
            // message.
            if (!TryReadNote(r, out var note, out error))
                return false;
            // Type, name and unit default to empty strings; a non-numeric baseNorm becomes null
            // instead of failing, and hasMultiplier is true only for the JSON literal true.
            resources.Add(new SharedKnrResource(
                Type: Str(r, "type") ?? string.Empty,
                Name: Str(r, "name") ?? string.Empty,
                Unit: Str(r, "unit") ?? string.Empty,
                BaseNorm: r.TryGetProperty("baseNorm", out var norm) && norm.ValueKind == JsonValueKind.Number
                    ? norm.GetDecimal()
                    : null,
                BaseNormRaw: Str(r, "baseNormRaw"),
                NormOrigin: normOrigin,
                HasMultiplier: r.TryGetProperty("hasMultiplier", out var hm) && hm.ValueKind == JsonValueKind.True,
                Note: note));
        }

        payload = new SharedKnrPayload(
            schemaVersion,
            CatalogKind: Str(element, "catalogKind") ?? string.Empty,
            Catalog: Str(element, "catalog"),
            TableColumn: Str(element, "tableColumn"),
            Publisher: Str(element, "publisher"),
            OccurrenceCount: element.TryGetProperty("occurrenceCount", out var oc) && oc.ValueKind == JsonValueKind.Number
                && oc.TryGetInt32(out var ocValue)
                ? Math.Max(1, ocValue)
                : 1,
            Resources: resources);
        return true;
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }

    private static bool TryReadNote(JsonElement resource, out SharedKnrComponentNote? note, out string? error)
    {
        note = null;
        error = null;
        if (!resource.TryGetProperty("note", out var noteElement) || noteElement.ValueKind == JsonValueKind.Null)
            return true;
        if (noteElement.ValueKind != JsonValueKind.Object)
        {
            error = "payload: note składnika nie jest obiektem.";
            return false;
        }
        // The || short-circuits, so error holds the message from whichever helper failed first.
        if (!TryDecimal(noteElement, "medianPrice", out var medianPrice, out error) ||
            !TryInt(noteElement, "observationCount", out var observationCount, out error))
            return false;
        note = new SharedKnrComponentNote(
            Source: Str(noteElement, "source"),
            Url: Str(noteElement, "url"),
            Confidence: Str(noteElement, "confidence"),
            Status: Str(noteElement, "status"),
            MedianPrice: medianPrice,
            ObservationCount: observationCount,
            Conversion: Str(noteElement, "conversion"),
            NeedsCompletion: noteElement.TryGetProperty("needsCompletion", out var nc) && nc.ValueKind == JsonValueKind.True);
        return true;
    }

    /// <summary>
    /// Unlike baseNorm, a present non-null value that is not a number is a hard failure here, e.g.
    /// "medianPrice": "12" rejects the payload.
    /// </summary>
    private static bool TryDecimal(JsonElement row, string name, out decimal? value, out string? error)
    {
        value = null;
        error = null;
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        if (element.ValueKind != JsonValueKind.Number)
        {
            error = "payload: " + name + " nie jest liczbą.";
            return false;
        }
        value = element.GetDecimal();
        return true;
    }

    private static bool TryInt(JsonElement row, string name, out int? value, out string? error)
    {
        value = null;
        error = null;
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        // Fractional or out-of-range numbers fail TryGetInt32, so 2.5 or 3000000000 is rejected
        // with the integer message.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var i))
        {
            error = "payload: " + name + " nie jest liczbą całkowitą.";
            return false;
        }
        value = i;
        return true;
    }

    /// <summary>
    /// Values of other kinds are not converted: "catalog": 5 or "catalog": null both read as null.
    /// </summary>
    private static string? Str(JsonElement row, string name)
    {
        return row.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }
}
