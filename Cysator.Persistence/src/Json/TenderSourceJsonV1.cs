using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cysator.Domain;

namespace Cysator.Persistence.Json;

internal sealed class TenderSettingsDto
{
    /// <summary>
    /// The initializer supplies 1 both when writing, since Settings never sets it, and when reading
    /// a file that lacks the property. Such a file therefore passes the version check.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// A missing array leaves this empty list in place, so reads never see null voivodeships.
    /// </summary>
    [JsonPropertyName("voivodeships")]
    public List<string> Voivodeships { get; set; } = [];

    [JsonPropertyName("autonomyEnabled")]
    public bool AutonomyEnabled { get; set; }

    [JsonPropertyName("lastRunAt")]
    public DateTimeOffset? LastRunAt { get; set; }

    /// <summary>
    /// Holds the quarter label. ReadSettings parses it back and uses the current quarter when
    /// parsing fails.
    /// </summary>
    [JsonPropertyName("period")]
    public string Period { get; set; } = string.Empty;

    [JsonPropertyName("lookbackDays")]
    public int LookbackDays { get; set; }

    [JsonPropertyName("maxDocuments")]
    public int MaxDocuments { get; set; }

    /// <summary>
    /// 0 is the value a missing property reads as, and ReadSettings replaces it with the default
    /// size.
    /// </summary>
    [JsonPropertyName("maxFileBytes")]
    public int MaxFileBytes { get; set; }
}

/// <summary>
/// A run summary. Id and Text are nullable here because ReadRun decides what to do when they are
/// absent; the counts read as 0 when missing.
/// </summary>
internal sealed class TenderRunDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("startedAt")]
    public DateTimeOffset StartedAt { get; set; }

    [JsonPropertyName("notices")]
    public int Notices { get; set; }

    [JsonPropertyName("documents")]
    public int Documents { get; set; }

    [JsonPropertyName("prices")]
    public int Prices { get; set; }

    [JsonPropertyName("autoApproved")]
    public int AutoApproved { get; set; }

    [JsonPropertyName("review")]
    public int Review { get; set; }

    [JsonPropertyName("manualLinks")]
    public int ManualLinks { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

/// <summary>
/// SchemaVersion reads as 0 when absent, and FromDocument raises that to V1.
/// </summary>
internal sealed class TenderDocumentDto
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("noticeId")]
    public string? NoticeId { get; set; }

    [JsonPropertyName("ocid")]
    public string? Ocid { get; set; }

    [JsonPropertyName("buyer")]
    public string? Buyer { get; set; }

    [JsonPropertyName("voivodeship")]
    public string? Voivodeship { get; set; }

    [JsonPropertyName("priceLevel")]
    public string? PriceLevel { get; set; }

    [JsonPropertyName("declaredPriceSource")]
    public string? DeclaredPriceSource { get; set; }

    [JsonPropertyName("downloadedAt")]
    public DateTimeOffset DownloadedAt { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("localRelativePath")]
    public string? LocalRelativePath { get; set; }
}

/// <summary>
/// A flattened review entry: the extracted row fields plus the nested source document. Price reads
/// as 0 when missing.
/// </summary>
internal sealed class TenderReviewDto
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("matchedItemId")]
    public string? MatchedItemId { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("index")]
    public string? Index { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("snippet")]
    public string? Snippet { get; set; }

    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("line")]
    public int? Line { get; set; }

    [JsonPropertyName("document")]
    public TenderDocumentDto? Document { get; set; }
}

/// <summary>
/// Url, NoticeId and Reason are required on read. Title is the only optional field.
/// </summary>
internal sealed class TenderManualDto
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("noticeId")]
    public string? NoticeId { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }
}

internal static class TenderSourceJsonV1
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static byte[] Settings(TenderSettings settings) => JsonSerializer.SerializeToUtf8Bytes(new TenderSettingsDto
    {
        Voivodeships = settings.Voivodeships.ToList(),
        AutonomyEnabled = settings.AutonomyEnabled,
        LastRunAt = settings.LastRunAt,
        Period = settings.Period.Label,
        LookbackDays = settings.LookbackDays,
        MaxDocuments = settings.MaxDocuments,
        MaxFileBytes = settings.MaxFileBytes,
    }, Options);

    public static TenderSettings? ReadSettings(ReadOnlySpan<byte> utf8)
    {
        var dto = JsonSerializer.Deserialize<TenderSettingsDto>(utf8, Options);
        // A JSON null or any schema version other than 1 gives null rather than an exception.
        if (dto is null || dto.SchemaVersion != 1)
            return null;
        if (!PriceListQuarter.TryParse(dto.Period, out var period))
            period = PriceListQuarter.FromDate(DateTimeOffset.UtcNow);
        return new TenderSettings(
            dto.Voivodeships,
            dto.AutonomyEnabled,
            dto.LastRunAt,
            period,
            dto.LookbackDays,
            dto.MaxDocuments,
            dto.MaxFileBytes == 0 ? TenderSettings.DefaultMaxFileBytes : dto.MaxFileBytes);
    }

    public static byte[] Document(TenderDocumentRecord document) =>
        JsonSerializer.SerializeToUtf8Bytes(ToDocument(document), Options);

    public static TenderDocumentRecord? ReadDocument(ReadOnlySpan<byte> utf8)
    {
        var dto = JsonSerializer.Deserialize<TenderDocumentDto>(utf8, Options);
        // A JSON null gives null, and so does a document missing any required field, through
        // FromDocument.
        return dto is null ? null : FromDocument(dto);
    }

    public static byte[] Run(TenderRunSummary summary) => JsonSerializer.SerializeToUtf8Bytes(new TenderRunDto
    {
        Id = summary.Id,
        StartedAt = summary.StartedAt,
        Notices = summary.Notices,
        Documents = summary.Documents,
        Prices = summary.Prices,
        AutoApproved = summary.AutoApproved,
        Review = summary.Review,
        ManualLinks = summary.ManualLinks,
        Text = summary.Text,
    }, Options);

    public static TenderRunSummary? ReadRun(ReadOnlySpan<byte> utf8)
    {
        var dto = JsonSerializer.Deserialize<TenderRunDto>(utf8, Options);
        // Both Id and Text must be present, or the whole summary is discarded. Counts missing from
        // the JSON arrive as 0.
        return dto?.Id is null || dto.Text is null ? null : new TenderRunSummary(
            dto.Id,
            dto.StartedAt,
            dto.Notices,
            dto.Documents,
            dto.Prices,
            dto.AutoApproved,
            dto.Review,
            dto.ManualLinks,
            dto.Text);
    }

    /// <summary>
    /// Each item's row and source document are flattened into one DTO. The sixth row value that
    /// ReadReview restores is not written.
    /// </summary>
    public static byte[] Review(IReadOnlyList<TenderReviewItem> items) => JsonSerializer.SerializeToUtf8Bytes(
        items.Select(i => new TenderReviewDto
        {
            Reason = i.Reason,
            MatchedItemId = i.MatchedItemId,
            Type = i.Row.Type,
            Index = i.Row.Index,
            Name = i.Row.Name,
            Unit = i.Row.Unit,
            Price = i.Row.Price,
            Snippet = i.Row.Snippet,
            Page = i.Row.Page,
            Line = i.Row.Line,
            Document = ToDocument(i.Row.Document),
        }).ToList(),
        Options);

    public static IReadOnlyList<TenderReviewItem> ReadReview(ReadOnlySpan<byte> utf8)
    {
        // A JSON null array is treated as an empty list.
        var dtos = JsonSerializer.Deserialize<List<TenderReviewDto>>(utf8, Options) ?? [];
        var items = new List<TenderReviewItem>();
        foreach (var dto in dtos)
        {
            // Incomplete entries are skipped silently, and the rest of the list is still returned.
            if (dto.Reason is null || dto.Type is null || dto.Name is null || dto.Document is null)
                continue;
            var document = FromDocument(dto.Document);
            if (document is null)
                continue;
            // Index and Unit default to empty text, the sixth row argument is always 1, and a
            // missing snippet falls back to the name.
            items.Add(new TenderReviewItem(
                new TenderExtractedRow(
                    dto.Type,
                    dto.Index ?? string.Empty,
                    dto.Name,
                    dto.Unit ?? string.Empty,
                    dto.Price,
                    1m,
                    document,
                    dto.Snippet ?? dto.Name,
                    dto.Page,
                    dto.Line),
                dto.Reason,
                dto.MatchedItemId));
        }
        return items;
    }

    public static byte[] Manual(IReadOnlyList<TenderManualLink> links) => JsonSerializer.SerializeToUtf8Bytes(
        links.Select(l => new TenderManualDto
        {
            Url = l.Url,
            NoticeId = l.NoticeId,
            Reason = l.Reason,
            Title = l.Title,
        }).ToList(),
        Options);

    /// <summary>
    /// Entries missing a URL, notice id or reason are dropped. The null-forgiving operators rely on
    /// that filter.
    /// </summary>
    public static IReadOnlyList<TenderManualLink> ReadManual(ReadOnlySpan<byte> utf8) =>
        (JsonSerializer.Deserialize<List<TenderManualDto>>(utf8, Options) ?? [])
        .Where(d => d.Url is not null && d.NoticeId is not null && d.Reason is not null)
        .Select(d => new TenderManualLink(d.Url!, d.NoticeId!, d.Reason!, d.Title))
        .ToArray();

    /// <summary>
    /// A plain copy of every field, so writing and reading a complete record round-trips all of its
    /// values.
    /// </summary>
    private static TenderDocumentDto ToDocument(TenderDocumentRecord document) => new()
    {
        SchemaVersion = document.SchemaVersion,
        Id = document.Id,
        Url = document.Url,
        NoticeId = document.NoticeId,
        Ocid = document.Ocid,
        Buyer = document.Buyer,
        Voivodeship = document.Voivodeship,
        PriceLevel = document.PriceLevel,
        DeclaredPriceSource = document.DeclaredPriceSource,
        DownloadedAt = document.DownloadedAt,
        Sha256 = document.Sha256,
        FileName = document.FileName,
        LocalRelativePath = document.LocalRelativePath,
    };

    private static TenderDocumentRecord? FromDocument(TenderDocumentDto dto)
    {
        // Id, Url, NoticeId, Buyer, Sha256 and FileName are required. Ocid, Voivodeship,
        // PriceLevel, DeclaredPriceSource and LocalRelativePath may be null.
        if (dto.Id is null || dto.Url is null || dto.NoticeId is null || dto.Buyer is null
            || dto.Sha256 is null || dto.FileName is null)
        {
            return null;
        }
        return new TenderDocumentRecord(
            dto.Id,
            dto.SchemaVersion < TenderDocumentRecord.SchemaVersionV1 ? TenderDocumentRecord.SchemaVersionV1 : dto.SchemaVersion,
            dto.Url,
            dto.NoticeId,
            dto.Ocid,
            dto.Buyer,
            dto.Voivodeship,
            dto.PriceLevel,
            dto.DeclaredPriceSource,
            dto.DownloadedAt,
            dto.Sha256,
            dto.FileName,
            dto.LocalRelativePath);
    }
}
