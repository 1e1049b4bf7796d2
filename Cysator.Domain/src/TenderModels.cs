/*
 * Immutable data types passed through a tender run: the search query, notices with attachment
 * links, downloaded document records, rows extracted from those documents, review items, manual
 * links, run settings and a run summary. Constructors check required text and copy incoming lists
 * with ToArray, so later changes to the caller's list do not show through. The With… methods
 * return new instances rather than changing existing ones. Each extracted row carries its document
 * record, whose provenance fields make up ProvenanceNote, and the row's DedupKey uses the same key
 * builder as price-list items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cysator.Domain;

/// <summary>
/// Zakres zbioru przetargów: województwa (śledzone osobno), okno publikacji oraz prefiks CPV.
/// </summary>
public sealed class TenderSearchQuery
{
    /// <summary>
    /// The voivodeship list may be empty. The CPV prefix must be non-blank and is stored trimmed,
    /// while both dates are stored exactly as given.
    /// </summary>
    public TenderSearchQuery(
        IReadOnlyList<string> voivodeships,
        DateTimeOffset from,
        DateTimeOffset to,
        string cpvPrefix)
    {
        ArgumentNullException.ThrowIfNull(voivodeships);
        ArgumentException.ThrowIfNullOrWhiteSpace(cpvPrefix);
        Voivodeships = voivodeships.ToArray();
        From = from;
        To = to;
        CpvPrefix = cpvPrefix.Trim();
    }

    public IReadOnlyList<string> Voivodeships { get; }

    public DateTimeOffset From { get; }

    public DateTimeOffset To { get; }

    public string CpvPrefix { get; }
}

/// <summary>
/// Ogłoszenie przetargowe ze źródła wraz z OCID i linkami do załączników.
/// </summary>
public sealed class TenderNotice
{
    /// <summary>
    /// Only noticeId must be non-blank. Buyer and title may be empty strings but not null, and the
    /// remaining optional identifiers may be null.
    /// </summary>
    public TenderNotice(
        string noticeId,
        string? ocid,
        string buyer,
        string? voivodeship,
        string? nuts,
        string? cpv,
        string title,
        DateTimeOffset? publishedAt,
        IReadOnlyList<TenderAttachmentLink> attachments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(noticeId);
        ArgumentNullException.ThrowIfNull(buyer);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(attachments);
        NoticeId = noticeId;
        Ocid = ocid;
        Buyer = buyer;
        Voivodeship = voivodeship;
        Nuts = nuts;
        Cpv = cpv;
        Title = title;
        PublishedAt = publishedAt;
        Attachments = attachments.ToArray();
    }

    /// <summary>Kopia z nowymi załącznikami.</summary>
    public TenderNotice WithAttachments(IReadOnlyList<TenderAttachmentLink> attachments) =>
        new(NoticeId, Ocid, Buyer, Voivodeship, Nuts, Cpv, Title, PublishedAt, attachments);

    /// <summary>Kopia z nowym OCID.</summary>
    public TenderNotice WithOcid(string ocid) =>
        new(NoticeId, ocid, Buyer, Voivodeship, Nuts, Cpv, Title, PublishedAt, Attachments);

    public string NoticeId { get; }

    public string? Ocid { get; }

    public string Buyer { get; }

    public string? Voivodeship { get; }

    public string? Nuts { get; }

    public string? Cpv { get; }

    public string Title { get; }

    public DateTimeOffset? PublishedAt { get; }

    public IReadOnlyList<TenderAttachmentLink> Attachments { get; }
}

/// <summary>
/// A link to one notice attachment. The URL must be non-blank and is trimmed, while the file name
/// is kept exactly as passed.
/// </summary>
public sealed class TenderAttachmentLink
{
    public TenderAttachmentLink(string url, string? fileName, string? objectId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        Url = url.Trim();
        FileName = fileName;
        // A blank or whitespace object id is normalized to null, so "unknown" has a single
        // representation.
        ObjectId = string.IsNullOrWhiteSpace(objectId) ? null : objectId.Trim();
    }

    public string Url { get; }

    public string? FileName { get; }

    /// <summary>
    /// Tożsamość OGŁOSZENIA. Dwa adresy o jednym id to JEDNO ogłoszenie, nie dwa nabory
    /// dokumentów. Null = nieznana.
    /// </summary>
    public string? ObjectId { get; }
}

/// <summary>
/// Dokument pobrany z ogłoszenia — SHA-256 jako trwałe odniesienie. Źródłowy link, nazwa
/// dokumentu, data i sygnatura przetargu przenoszą się w pochodzenie każdego wpisu.
/// SchemaVersion pilnuje zgodności zapisanych rekordów.
/// </summary>
public sealed class TenderDocumentRecord
{
    /// <summary>
    /// The lowest schema version the constructor accepts.
    /// </summary>
    public const int SchemaVersionV1 = 1;

    /// <summary>
    /// All identifying and integrity fields must be non-blank, but the provenance fields may be
    /// null. A null optional field is later left out of ProvenanceNote together with its separator.
    /// In that note, DownloadedAt is formatted in its own offset, not converted.
    /// </summary>
    public TenderDocumentRecord(
        string id,
        int schemaVersion,
        string url,
        string noticeId,
        string? ocid,
        string buyer,
        string? voivodeship,
        string? priceLevel,
        string? declaredPriceSource,
        DateTimeOffset downloadedAt,
        string sha256,
        string fileName,
        string? localRelativePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(noticeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(buyer);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // A version of 0 or below throws ArgumentOutOfRangeException. Higher versions pass
        // unchecked.
        if (schemaVersion < SchemaVersionV1)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }
        Id = id;
        SchemaVersion = schemaVersion;
        Url = url;
        NoticeId = noticeId;
        Ocid = ocid;
        Buyer = buyer;
        Voivodeship = voivodeship;
        PriceLevel = priceLevel;
        DeclaredPriceSource = declaredPriceSource;
        DownloadedAt = downloadedAt;
        Sha256 = sha256;
        FileName = fileName;
        LocalRelativePath = localRelativePath;
    }

    public string Id { get; }

    public int SchemaVersion { get; }

    public string Url { get; }

    public string NoticeId { get; }

    public string? Ocid { get; }

    public string Buyer { get; }

    public string? Voivodeship { get; }

    /// <summary>Poziom cen dokumentu.</summary>
    public string? PriceLevel { get; }

    public string? DeclaredPriceSource { get; }

    public DateTimeOffset DownloadedAt { get; }

    public string Sha256 { get; }

    public string FileName { get; }

    public string? LocalRelativePath { get; }

    /// <summary>
    /// A null argument keeps the current value, so provenance cannot be cleared back to null
    /// through this method. For example, WithProvenance(null, "X") keeps PriceLevel and sets the
    /// source to "X".
    /// </summary>
    public TenderDocumentRecord WithProvenance(string? priceLevel, string? declaredPriceSource) =>
        new(Id, SchemaVersion, Url, NoticeId, Ocid, Buyer, Voivodeship, priceLevel ?? PriceLevel, declaredPriceSource ?? DeclaredPriceSource, DownloadedAt, Sha256, FileName, LocalRelativePath);

    /// <summary>Gotowa adnotacja o pochodzeniu wpisu.</summary>
    public string ProvenanceNote =>
        "przetarg " + NoticeId + (Ocid is null ? string.Empty : "; OCID " + Ocid) +
        "; " + Buyer + (Voivodeship is null ? string.Empty : "; " + Voivodeship) +
        (PriceLevel is null ? string.Empty : "; poziom " + PriceLevel) +
        (DeclaredPriceSource is null ? string.Empty : "; źródło " + DeclaredPriceSource) +
        "; URL " + Url + "; SHA-256 " + Sha256 + "; pobrano " + DownloadedAt.ToString("yyyy-MM-dd HH:mm");
}

/// <summary>
/// Wiersz wykryty w dokumencie przetargowym. Pole Unit — surowy odczyt z dokumentu.
/// </summary>
public sealed class TenderExtractedRow
{
    /// <summary>
    /// All text fields must be non-null but may be empty. An empty Index makes TenderMatch skip its
    /// index lookup and go straight to name matching.
    /// </summary>
    public TenderExtractedRow(
        string type,
        string index,
        string name,
        string unit,
        decimal price,
        decimal unitFactor,
        TenderDocumentRecord document,
        string snippet,
        int? page = null,
        int? line = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(snippet);
        Type = type;
        Index = index;
        Name = name;
        Unit = unit;
        Price = price;
        // A zero or negative factor is replaced by 1, so later multiplication never flips the sign
        // or zeroes the price. For example, -2 becomes 1, while 0.5 is kept.
        UnitFactor = unitFactor <= 0m ? 1m : unitFactor;
        Document = document;
        Snippet = snippet;
        Page = page;
        Line = line;
    }

    public string Type { get; }

    public string Index { get; }

    public string Name { get; }

    public string Unit { get; }

    public decimal Price { get; }

    public decimal UnitFactor { get; }

    public TenderDocumentRecord Document { get; }

    public string Snippet { get; }

    public int? Page { get; }

    public int? Line { get; }

    /// <summary>Klucz deduplikacji jak dla pozycji cennika.</summary>
    public string DedupKey => PriceListKeys.Item(Type, Index, Name, Unit);

    /// <summary>
    /// Re-wraps the same row around another document record. UnitFactor was already normalized, so
    /// it passes through unchanged.
    /// </summary>
    public TenderExtractedRow WithDocument(TenderDocumentRecord document) =>
        new(Type, Index, Name, Unit, Price, UnitFactor, document, Snippet, Page, Line);
}

/// <summary>Wiersz niepewny: do kolejki przeglądu, nie do zapisu.</summary>
public sealed class TenderReviewItem
{
    /// <summary>
    /// The reason must be non-blank. The matched item id is optional and is null when the row had
    /// no candidate.
    /// </summary>
    public TenderReviewItem(TenderExtractedRow row, string reason, string? matchedItemId = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Row = row;
        Reason = reason;
        MatchedItemId = matchedItemId;
    }

    public TenderExtractedRow Row { get; }

    public string Reason { get; }

    public string? MatchedItemId { get; }
}

/// <summary>
/// A notice link left for a person to follow, with a required reason.
/// </summary>
public sealed class TenderManualLink
{
    public TenderManualLink(string url, string noticeId, string reason, string? title = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(noticeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Url = url.Trim();
        NoticeId = noticeId;
        Reason = reason;
        // A blank title falls back to the notice id, so Title is never empty.
        Title = string.IsNullOrWhiteSpace(title) ? noticeId : title.Trim();
        // For an absolute URL, Domain is its host. Otherwise it is the whole trimmed URL string,
        // so it is never null.
        Domain = Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host : Url;
    }

    public string Url { get; }

    public string NoticeId { get; }

    public string Reason { get; }

    public string Title { get; }

    public string Domain { get; }
}

/// <summary>
/// Konfiguracja tropiciela przetargów: województwa, jawny przełącznik autonomii, znacznik
/// ostatniego przejścia oraz limity przebiegu. Domyślnie autonomia wyłączona.
/// </summary>
public sealed class TenderSettings
{
    public const int DefaultLookbackDays = 30;
    public const int DefaultMaxDocuments = 50;

    /// <summary>Domyślny limit dokumentów na przebieg dla kolektora.</summary>
    public const int DefaultCollectorMaxDocuments = 400;
    /// <summary>
    /// The upper bound for MaxDocuments. Larger requests fall back to the default rather than being
    /// capped.
    /// </summary>
    public const int MaxDocumentsCap = 2000;
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes.
    /// </summary>
    public const int DefaultMaxFileBytes = 15 * 1024 * 1024;

    /// <summary>
    /// Out-of-range limits are replaced by their defaults, not clamped to the nearest bound. For
    /// example, lookbackDays 400 becomes 30 rather than 366, maxDocuments 2001 becomes 50, and
    /// maxFileBytes 0 becomes 15,728,640.
    /// </summary>
    public TenderSettings(
        IReadOnlyList<string> voivodeships,
        bool autonomyEnabled,
        DateTimeOffset? lastRunAt,
        PriceListQuarter period,
        int lookbackDays = DefaultLookbackDays,
        int maxDocuments = DefaultMaxDocuments,
        int maxFileBytes = DefaultMaxFileBytes)
    {
        ArgumentNullException.ThrowIfNull(voivodeships);
        ArgumentNullException.ThrowIfNull(period);
        Voivodeships = voivodeships.ToArray();
        AutonomyEnabled = autonomyEnabled;
        LastRunAt = lastRunAt;
        Period = period;
        LookbackDays = lookbackDays is >= 1 and <= 366 ? lookbackDays : DefaultLookbackDays;
        MaxDocuments = maxDocuments is >= 1 and <= MaxDocumentsCap ? maxDocuments : DefaultMaxDocuments;
        MaxFileBytes = maxFileBytes is >= 1 and <= 500_000_000 ? maxFileBytes : DefaultMaxFileBytes;
    }

    public IReadOnlyList<string> Voivodeships { get; }

    public bool AutonomyEnabled { get; }

    public DateTimeOffset? LastRunAt { get; }

    /// <summary>Kwartał, do którego dopasowywane są ceny dokumentów.</summary>
    public PriceListQuarter Period { get; }

    /// <summary>Okno publikacji w dniach wstecz (<see cref="DefaultLookbackDays"/>).</summary>
    public int LookbackDays { get; }

    /// <summary>Limit dokumentów na przebieg.</summary>
    public int MaxDocuments { get; }

    /// <summary>Limit rozmiaru pobieranego załącznika (bajty; domyślnie 15 MB, <= 500 MB).</summary>
    public int MaxFileBytes { get; }

    /// <summary>
    /// Passes along the already-normalized limits, so they survive the copy unchanged, and only
    /// LastRunAt is replaced.
    /// </summary>
    public TenderSettings WithLastRun(DateTimeOffset at) =>
        new(Voivodeships, AutonomyEnabled, at, Period, LookbackDays, MaxDocuments, MaxFileBytes);

    /// <summary>
    /// The static initializer runs once when the type is initialized, so Period is the quarter
    /// current at that moment, not at each read. It also has no voivodeships, autonomy off and no
    /// last run.
    /// </summary>
    public static TenderSettings Default { get; } = new([], false, null, PriceListQuarter.FromDate(DateTimeOffset.UtcNow));
}

/// <summary>
/// Podsumowanie przebiegu. Tekst: „Przebieg: N przetargów, M dokumentów, K cen …".
/// </summary>
public sealed class TenderRunSummary
{
    /// <summary>
    /// The counts are stored without range checks, and Text is kept as given instead of being
    /// rebuilt from them.
    /// </summary>
    public TenderRunSummary(
        string id,
        DateTimeOffset startedAt,
        int notices,
        int documents,
        int prices,
        int autoApproved,
        int review,
        int manualLinks,
        string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(text);
        Id = id;
        StartedAt = startedAt;
        Notices = notices;
        Documents = documents;
        Prices = prices;
        AutoApproved = autoApproved;
        Review = review;
        ManualLinks = manualLinks;
        Text = text;
    }

    public string Id { get; }

    public DateTimeOffset StartedAt { get; }

    public int Notices { get; }

    public int Documents { get; }

    public int Prices { get; }

    public int AutoApproved { get; }

    public int Review { get; }

    public int ManualLinks { get; }

    public string Text { get; }

    /// <summary>
    /// The id is a new GUID in hyphenated "D" form. The text embeds the counts in a fixed order;
    /// for example, counts 3, 5, 40, 30, 10, 2 give "Przebieg: 3 przetargów, 5 dokumentów, 40 cen,
    /// 30 auto, 10 do sprawdzenia, 2 linków ręcznych.".
    /// </summary>
    public static TenderRunSummary Create(
        DateTimeOffset startedAt,
        int notices,
        int documents,
        int prices,
        int autoApproved,
        int review,
        int manualLinks) =>
        new(Guid.NewGuid().ToString("D"), startedAt, notices, documents, prices, autoApproved, review, manualLinks,
            $"Przebieg: {notices} przetargów, {documents} dokumentów, {prices} cen, {autoApproved} auto, {review} do sprawdzenia, {manualLinks} linków ręcznych.");
}
