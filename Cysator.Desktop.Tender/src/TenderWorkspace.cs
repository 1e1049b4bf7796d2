/*
 * Collects tender price data through an injected store. Load restores settings, run history, the
 * review queue and manual links. RunNow searches BZP one day at a time, then runs one TED query,
 * attaches e-Zamówienia document lists per OCID, and downloads and extracts price rows. Every
 * return from RunNow goes through FinishRun, which auto-approves rows against the selected price
 * list, rebuilds and saves the review and manual lists, records a run summary, stamps the settings
 * and reports final progress. ImportDropped sends one user-supplied file through the same hash,
 * extraction and approval steps. AcceptReview moves one reviewed row into the price list.
 */
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;

namespace Cysator.Desktop.Tender;

/// <summary>
/// Desktop-agnostic orchestration for tender sources: owns business flow and state mutations.
/// </summary>
public sealed class TenderWorkspace
{
    /// <summary>
    /// Folder name placed under the per-user application data folder by DefaultDirectory.
    /// </summary>
    public const string AppDataProductFolder = "KosztownyTajski";

    /// <summary>
    /// Every persistent read and write goes through this store; its Try* results are checked
    /// through Succeeded and the nullable payloads, not through exceptions.
    /// </summary>
    private readonly ITenderSourceStore _store;
    private readonly ICysatorImporter _importer;

    public TenderWorkspace(
        ITenderSourceStore store,
        ITenderPriceListTarget? priceList = null,
        ICysatorImporter? importer = null)
    {
        // The store is mandatory. The price list is optional: without it, approval decisions are
        // still computed and exposed, but nothing is written to a list.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        PriceList = priceList;
        // Without an injected importer a default CysatorImportScaffold is used.
        _importer = importer ?? new CysatorImportScaffold();
    }

    /// <summary>
    /// Recomputed on each access; in this class it only feeds the status text that Load sets.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataProductFolder, "zrodla");

    public ITenderPriceListTarget? PriceList { get; }

    /// <summary>
    /// Starts as TenderSettings.Default and is replaced only by a successful Load or SaveSettings.
    /// </summary>
    public TenderSettings Settings { get; private set; } = TenderSettings.Default;

    /// <summary>
    /// Stays null until FinishRun or a successful ImportDropped computes a decision.
    /// </summary>
    public TenderAutoApprove.Decision? LastDecision { get; private set; }

    public IReadOnlyList<TenderExtractedRow> LastExtracted { get; private set; } = Array.Empty<TenderExtractedRow>();

    /// <summary>
    /// These return the backing lists themselves as read-only views, so a reference held by a
    /// caller changes when later calls clear or refill the lists.
    /// </summary>
    public IReadOnlyList<TenderRunSummary> Runs => _runs;
    public IReadOnlyList<TenderReviewItem> Review => _review;
    public IReadOnlyList<TenderManualLink> Manual => _manual;
    public IReadOnlyList<TenderFetchedDocument> Fetched => _fetched;

    public string? LastStatus { get; private set; }
    public string? LastError { get; private set; }
    public string? LastLetter { get; private set; }

    /// <summary>
    /// Lets callers record an error raised outside the workspace. Both error and status are set, so
    /// a view showing either one shows the message; null or whitespace throws.
    /// </summary>
    public void NoteFailure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        LastError = message;
        LastStatus = message;
    }

    private readonly List<TenderRunSummary> _runs = new();
    private readonly List<TenderReviewItem> _review = new();
    private readonly List<TenderManualLink> _manual = new();
    private readonly List<TenderFetchedDocument> _fetched = new();

    /// <summary>
    /// Settings are required: if they fail to load, every list is left untouched and false is
    /// returned with the store's reason. Runs, review and manual links are optional: a failed or
    /// null load keeps that list's previous contents instead of clearing it.
    /// </summary>
    public bool Load()
    {
        TenderSourceStoreResult settings = _store.TryLoadSettings();
        if (!settings.Succeeded || settings.Settings is null)
        {
            LastError = settings.FailureReason;
            return false;
        }

        Settings = settings.Settings;

        TenderSourceStoreResult runs = _store.TryListRuns();
        if (runs.Succeeded && runs.Runs is not null)
        {
            _runs.Clear();
            _runs.AddRange(runs.Runs);
        }

        TenderSourceStoreResult review = _store.TryLoadReview();
        if (review.Succeeded && review.Review is not null)
        {
            _review.Clear();
            _review.AddRange(review.Review);
        }

        TenderSourceStoreResult manual = _store.TryLoadManual();
        if (manual.Succeeded && manual.Manual is not null)
        {
            _manual.Clear();
            _manual.AddRange(manual.Manual);
        }

        // Reached only after settings loaded, so partial failures of the optional lists do not
        // leave an error behind.
        LastError = null;
        LastStatus = $"Źródła przetargów: {DefaultDirectory}.";
        return true;
    }

    /// <summary>
    /// Persists first and updates the in-memory Settings only after the store succeeds, so a failed
    /// write keeps the previous settings active and sets LastError. A success does not clear an
    /// earlier LastError.
    /// </summary>
    public bool SaveSettings(TenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        TenderSourceStoreResult result = _store.TrySaveSettings(settings);
        if (!result.Succeeded)
        {
            LastError = result.FailureReason;
            return false;
        }

        Settings = settings;
        return true;
    }

    /// <summary>
    /// Evaluated against the current in-memory settings, including the last-run stamp that
    /// FinishRun saves.
    /// </summary>
    public bool ShouldRunAtStartup(DateTimeOffset now) => TenderSchedule.ShouldRunAtStartup(Settings, now);

    /// <summary>Runs discovery → download → extract, then conservative auto-approval.</summary>
    public bool RunNow(
        ITenderSearchTransport search,
        ITenderDownloadTransport download,
        IRobotsTxtTransport robots,
        DateTimeOffset now,
        IGusBdlTransport? gus = null,
        ITenderDocumentSource? documents = null,
        ITenderRunLog? log = null,
        IProgress<TenderRunProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // Search, download and robots transports are required. The GUS, document-source, log and
        // progress arguments are optional, and a missing log becomes the null logger so log.Line
        // can be called unconditionally.
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(download);
        ArgumentNullException.ThrowIfNull(robots);
        log ??= NullTenderRunLog.Instance;

        // The window ends at now and starts LookbackDays earlier; with 7 it covers the preceding
        // week. The query is limited to the configured voivodeships and the construction CPV
        // prefix.
        DateTimeOffset since = now.AddDays(-Settings.LookbackDays);
        var query = new TenderSearchQuery(Settings.Voivodeships, since, now, cpvPrefix: TenderSearchQueries.CpvConstruction);

        // One BZP request is made per day window returned here.
        IReadOnlyList<TenderSearchQuery> dayWindows = TenderSearchQueries.BzpDayWindows(query);
        var notices = new List<TenderNotice>();
        var extracted = new List<TenderExtractedRow>();
        int documentCount = 0;
        int day = 0;
        // Fetched documents and review items describe only this run. Scan placeholders added
        // during the download pass survive FinishRun's rebuild of the review list.
        _fetched.Clear();
        _review.Clear();
        // Dedup sets are seeded from documents already stored and compare case-insensitively. Each
        // stored record contributes its OCID plus newline plus URL, and also OCID plus object id
        // when the URL yields one. A file reached later through a different URL form of the same
        // object therefore still matches the key built at the download step.
        var seenSha = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSource = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TenderSourceStoreResult seenDocs = _store.TryListDocuments();
        if (seenDocs.Succeeded && seenDocs.Documents is not null)
        {
            foreach (TenderDocumentRecord record in seenDocs.Documents)
            {
                seenSha.Add(record.Sha256);
                seenSource.Add(record.Ocid + "\n" + record.Url);
                if (TenderEzamowienia.TryObjectIdFromUrl(record.Url, out string oid))
                {
                    seenSource.Add(record.Ocid + "\n" + oid);
                }
            }
        }

        log.Line($"start lookback={Settings.LookbackDays} maxDocs={Settings.MaxDocuments}");

        // BZP/TED are discovery only: a stop on a day window ends the search, the document-list pass still runs.
        for (int i = 0; i < dayWindows.Count; i++)
        {
            // Cancellation between days finishes the run with what was found so far and an empty
            // manual list.
            if (cancellation.IsCancellationRequested)
            {
                return FinishRun(
                    now, query, notices, extracted, documentCount, Array.Empty<TenderManualLink>(),
                    gus, log, progress, day, dayWindows.Count, cancelled: true);
            }

            // Holds the last day started, so progress and FinishRun still see it after a break out
            // of the loop.
            day = i + 1;
            Report(
                progress, "wyszukiwanie", day, dayWindows.Count,
                notices.Count, documentCount, extracted.Count, 0, 0, null, null,
                true, false, $"BZP dzień {day}/{dayWindows.Count}");
            TenderHttpResult bzpResult = search.GetBzp(TenderSearchQueries.BzpNotice(dayWindows[i]));
            if (bzpResult.IsStopStatus)
            {
                log.Line($"BZP HTTP {bzpResult.StatusCode} — kończę wyszukiwanie, przechodzę do list dokumentów (ogłoszeń={notices.Count}).");
                break;
            }

            if (bzpResult.Succeeded && bzpResult.Text is not null)
            {
                // The format sample is logged once, for the first day only.
                if (i == 0)
                {
                    log.Line(TenderNoticeCatalog.DescribeBzpSample(bzpResult.Text));
                }

                IReadOnlyList<TenderNotice> parsed = TenderNoticeCatalog.ParseBzp(bzpResult.Text);
                // Counted only for the log line; notices without an OCID are still kept.
                int withOcid = parsed.Count(n => !string.IsNullOrWhiteSpace(n.Ocid));
                log.Line($"BZP dzień {i + 1}/{dayWindows.Count} sparsowano={parsed.Count} z OCID={withOcid} bez OCID={parsed.Count - withOcid}");
                notices.AddRange(parsed);
            }

            log.Line($"BZP dzień {i + 1}/{dayWindows.Count} ogłoszeń={notices.Count}");
        }

        if (cancellation.IsCancellationRequested)
        {
            return FinishRun(
                now, query, notices, extracted, documentCount, Array.Empty<TenderManualLink>(),
                gus, log, progress, day, dayWindows.Count, cancelled: true);
        }

        // TED is queried once for the whole window, not per day. A stop status here only skips TED
        // and keeps the BZP notices.
        TenderHttpResult tedResult = search.PostTed(TenderSearchQueries.TedBody(query));
        if (tedResult.IsStopStatus)
        {
            log.Line($"TED HTTP {tedResult.StatusCode} — pomijam TED, zostawiam ogłoszenia BZP.");
        }
        else if (tedResult.Succeeded && tedResult.Text is not null)
        {
            notices.AddRange(TenderNoticeCatalog.ParseTed(tedResult.Text));
        }

        // The construction filter runs on the combined BZP and TED list before any document
        // listing, so notices removed here cost no list requests.
        notices = TenderNoticeCatalog.FilterConstruction(notices, query).ToList();

        // Collects links that need human action. Both the list pass and the routing step below
        // append to it.
        var manual = new List<TenderManualLink>();
        notices = AttachEzamDocuments(
            notices, documents, manual, log, progress,
            day, dayWindows.Count, cancellation, out string? listStop);
        // A stop during the list pass ends the run with that reason and keeps the manual links
        // gathered so far; no downloads are attempted.
        if (listStop is not null)
        {
            return FinishRun(
                now, query, notices, extracted, documentCount, manual,
                gus, log, progress, day, dayWindows.Count, cancelled: false, stopReason: listStop);
        }

        // The list pass does not return early on cancellation; it passes the remaining notices
        // through unchanged apart from proceeding links. Here the run then finishes as cancelled
        // with an empty manual list.
        if (cancellation.IsCancellationRequested)
        {
            return FinishRun(
                now, query, notices, extracted, documentCount, Array.Empty<TenderManualLink>(),
                gus, log, progress, day, dayWindows.Count, cancelled: true);
        }

        // Keyed by absolute URI. A failed fetch is cached as null, so each robots URI is requested
        // at most once per run and failures are not retried.
        var robotsCache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        TenderAttachmentRoute routed = TenderAttachmentRouter.Route(notices, uri =>
        {
            if (robotsCache.TryGetValue(uri.AbsoluteUri, out string? cached))
            {
                return cached;
            }

            TenderHttpResult r = robots.GetText(uri);
            string? value = r.Succeeded ? r.Text : null;
            robotsCache[uri.AbsoluteUri] = value;
            return value;
        });

        manual.AddRange(routed.Manual);
        // Queued links that fail ShouldDownload and are non-price attachments become manual
        // entries. Links that fail ShouldDownload but are not classed as non-price are dropped
        // without a trace.
        foreach (TenderQueuedDownload queued in routed.Downloads)
        {
            if (!TenderEzamowienia.ShouldDownload(queued.Link.FileName, LeafName(queued.Link))
                && TenderEzamowienia.IsNonPriceAttachment(queued.Link.FileName, LeafName(queued.Link)))
            {
                manual.Add(new TenderManualLink(
                    queued.Link.Url,
                    queued.Notice.NoticeId,
                    "pominięto (projekt/dokumentacja)",
                    queued.Notice.Title));
            }
        }

        // Keeps only downloadable links and removes duplicates by object id, or by URL when there
        // is none. DistinctBy keeps the first occurrence and runs before the sort, so the router's
        // order decides which duplicate survives. The rest is sorted by priority, then by file
        // name.
        IReadOnlyList<TenderQueuedDownload> ordered = routed.Downloads
            .Where(item => TenderEzamowienia.ShouldDownload(item.Link.FileName, LeafName(item.Link)))
            .DistinctBy(item => item.Link.ObjectId ?? item.Link.Url, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => TenderEzamowienia.Priority(item.Link))
            .ThenBy(item => item.Link.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (TenderQueuedDownload item in ordered)
        {
            if (cancellation.IsCancellationRequested)
            {
                return FinishRun(
                    now, query, notices, extracted, documentCount, manual,
                    gus, log, progress, day, dayWindows.Count, cancelled: true);
            }

            // The cap counts documents saved and counted at documentCount++, not attempts.
            // Skipped, oversized, HTML and duplicate links do not use it up, but unreadable files
            // do.
            if (documentCount >= Settings.MaxDocuments)
            {
                log.Line($"limit dokumentów {Settings.MaxDocuments}");
                break;
            }

            // Every tenth counted document logs a time estimate: the documents still allowed times
            // the spacing per download. With MaxDocuments 100, 20 done and a 30-second spacing,
            // that is 80 × 30 = 2400 s, shown as 00:40:00.
            if (documentCount > 0 && documentCount % 10 == 0)
            {
                TimeSpan wait = TimeSpan.FromSeconds((Settings.MaxDocuments - documentCount) * TenderHostPolicy.DownloadSpacing.TotalSeconds);
                log.Line($"postęp dokumenty={documentCount}/{Settings.MaxDocuments} pozostało≈{wait:hh\\:mm\\:ss} (limit job 6h)");
            }

            Report(
                progress, "pobieranie", day, dayWindows.Count,
                notices.Count, documentCount, extracted.Count, 0, manual.Count,
                item.Notice.Title, item.Notice.Buyer,
                true, false, $"Pobieram: {item.Notice.Title}");
            // A link whose URL does not parse as absolute is skipped without a log line and
            // without counting.
            if (!Uri.TryCreate(item.Link.Url, UriKind.Absolute, out Uri? uri))
            {
                continue;
            }

            // The document-source API is used only when the link has an object id, a source was
            // supplied and the notice has an OCID. Every other link is fetched with a plain GET.
            TenderHttpResult dl = item.Link.ObjectId is not null && documents is not null && item.Notice.Ocid is not null
                ? documents.Download(item.Notice.Ocid, item.Link.ObjectId)
                : download.GetBytes(uri);
            // A stop status ends the whole run at once. The stop reason carries the status code,
            // and the manual links are passed as collected, without the final filtering.
            if (dl.IsStopStatus)
            {
                log.Line($"STOP e-Zamówienia HTTP {dl.StatusCode} {uri.AbsoluteUri} {dl.FailureReason ?? "odmowa"}");
                return FinishRun(
                    now, query, notices, extracted, documentCount, manual,
                    gus, log, progress, day, dayWindows.Count, cancelled: false,
                    stopReason: StopReason(dl.StatusCode));
            }

            // Any other failure skips only this link.
            if (!dl.Succeeded || dl.Bytes is null)
            {
                log.Line($"pomijam {uri.AbsoluteUri} ({dl.FailureReason ?? "brak"})");
                continue;
            }

            // Oversized files go to the manual list with their size in whole megabytes, rounded
            // down but never below 1. For example, 2.5 MB shows as 2.
            if (dl.Bytes.Length > Settings.MaxFileBytes)
            {
                int megabytes = Math.Max(1, dl.Bytes.Length / (1024 * 1024));
                manual.Add(new TenderManualLink(uri.AbsoluteUri, item.Notice.NoticeId, $"za duży plik ({megabytes} MB)", item.Notice.Title));
                log.Line($"za duży {uri.AbsoluteUri} {dl.Bytes.Length}");
                continue;
            }

            // Checked first on the raw bytes and content type, then again at Detect once the
            // resolved file name is known.
            if (TenderPayload.IsHtml(dl.Bytes, dl.ContentType))
            {
                log.Line($"pomijam HTML {uri.AbsoluteUri}");
                continue;
            }

            string fileName = TenderPayload.ResolveFileName(uri.AbsolutePath, item.Link.FileName, dl.ContentType, dl.ContentDisposition, dl.Bytes);
            if (TenderPayload.Detect(dl.Bytes, dl.ContentType, fileName) == TenderPayloadKind.Html)
            {
                log.Line($"pomijam HTML po nazwie {fileName}");
                continue;
            }

            string sha = TenderSha256.Of(dl.Bytes);
            string sourceKey = (item.Notice.Ocid ?? string.Empty) + "\n" + (item.Link.ObjectId ?? uri.AbsoluteUri);
            // Both the hash and the source key must be new. Because || short-circuits, a known
            // hash leaves the source key unrecorded, while a new hash with a known source stays
            // recorded in seenSha.
            if (!seenSha.Add(sha) || !seenSource.Add(sourceKey))
            {
                log.Line($"duplikat {fileName} {sha}");
                continue;
            }

            // Each record gets a fresh GUID. Price level and declared source stay null until
            // extraction fills them in; the voivodeship falls back to the query's first one.
            var record = new TenderDocumentRecord(
                id: Guid.NewGuid().ToString("D"),
                schemaVersion: TenderDocumentRecord.SchemaVersionV1,
                url: uri.AbsoluteUri,
                noticeId: item.Notice.NoticeId,
                ocid: item.Notice.Ocid,
                buyer: item.Notice.Buyer,
                voivodeship: item.Notice.Voivodeship ?? GuessVoivodeship(item.Notice, query),
                priceLevel: null,
                declaredPriceSource: null,
                now,
                sha256: sha,
                fileName: fileName);

            // If the store returns a document with a different Id, it already held this content,
            // and the file is treated as a duplicate. If the save fails, the run continues with
            // the unsaved record, which is still counted and extracted.
            TenderSourceStoreResult save = _store.TrySaveDocument(record, dl.Bytes);
            if (save.Succeeded && save.Document is not null)
            {
                if (!string.Equals(save.Document.Id, record.Id, StringComparison.OrdinalIgnoreCase))
                {
                    log.Line($"duplikat {fileName} {sha}");
                    continue;
                }

                record = save.Document;
            }

            documentCount++;

            TenderExtractResult extraction;
            try
            {
                // Any exception is turned into a failed result named after the exception type, so
                // one bad file does not abort the run.
                extraction = TenderDocumentExtractor.Extract(dl.Bytes, fileName, record, _importer);
            }
            catch (Exception ex)
            {
                extraction = new TenderExtractResult(Array.Empty<TenderExtractedRow>(), null, null, null, false, ex.GetType().Name);
            }

            // The record is saved again only when extraction changed its price level or declared
            // source from the stored values. When the first save failed, the comparison is against
            // null, so a resave happens only if extraction produced provenance.
            record = record.WithProvenance(extraction.PriceLevel, extraction.DeclaredSource);
            if (!string.Equals(record.PriceLevel, save.Document?.PriceLevel, StringComparison.Ordinal)
                || !string.Equals(record.DeclaredPriceSource, save.Document?.DeclaredPriceSource, StringComparison.Ordinal))
            {
                save = _store.TrySaveDocument(record, dl.Bytes);
                if (save.Succeeded && save.Document is not null)
                {
                    // Provenance is applied again to the store's returned copy, so the record used
                    // for the rows matches this extraction.
                    record = save.Document.WithProvenance(extraction.PriceLevel, extraction.DeclaredSource);
                }
            }

            // Rows are rebound to the final record, so each one points at the saved document and
            // its provenance.
            extraction = new TenderExtractResult(
                extraction.Rows.Select(r => r.WithDocument(record)).ToArray(),
                extraction.PriceLevel,
                extraction.LaborRate,
                extraction.DeclaredSource,
                extraction.Scanned,
                extraction.FailureReason);

            TenderPayloadKind payload = TenderPayload.Detect(dl.Bytes, dl.ContentType, fileName);
            // Precedence is: an extraction failure makes the file Unreadable, whatever its type.
            // Otherwise an CYSATOR payload is PriceData even with zero rows. Only the rest are
            // classified by name, row count and scan flag.
            TenderFetchedKind verdict = extraction.FailureReason is not null
                ? TenderFetchedKind.Unreadable
                : payload == TenderPayloadKind.Cysator
                    ? TenderFetchedKind.PriceData
                    : TenderPayload.ClassifySaved(fileName, extraction.Rows.Count, extraction.Scanned);
            // Every counted document gets a fetched entry, including unreadable and scanned ones,
            // with its verdict and row count.
            _fetched.Add(new TenderFetchedDocument(fileName, verdict, extraction.Rows.Count, item.Notice.NoticeId, item.Notice.Buyer, uri.AbsoluteUri, extraction.FailureReason));

            // Unreadable files stay counted and listed but contribute no rows.
            if (extraction.FailureReason is not null)
            {
                log.Line($"nieczytelny {fileName} {extraction.FailureReason}");
                continue;
            }

            // A scanned file contributes no rows. It adds one placeholder review item whose reason
            // contains "skan", the text FinishRun filters on to keep it.
            if (extraction.Scanned)
            {
                _review.Add(new TenderReviewItem(
                    new TenderExtractedRow("M", string.Empty, fileName, string.Empty, 0m, 1m, record, "skan — brak tekstu"),
                    "skan PDF — pominięty"));
                continue;
            }

            extracted.AddRange(extraction.Rows);
            log.Line($"zapisano {fileName} cen={extraction.Rows.Count}");
        }

        // Only this normal end filters and dedupes the manual links before handing them on.
        return FinishRun(
            now, query, notices, extracted, documentCount, TenderManualLinks.FilterAndDedupe(manual),
            gus, log, progress, day, dayWindows.Count, cancelled: false, stopReason: null);
    }

    /// <summary>Manual drop override, still subject to file/HTML/SHA checks.</summary>
    public bool ImportDropped(string fileName, byte[] bytes, string? noticeId, DateTimeOffset now)
    {
        // The file name must be non-blank and the bytes non-null; an empty array is accepted.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(bytes);

        // Duplicates are detected only by SHA-256 against stored documents. There is no source-key
        // check, and if listing fails the import goes ahead unchecked.
        string sha = TenderSha256.Of(bytes);
        TenderSourceStoreResult existing = _store.TryListDocuments();
        if (existing.Succeeded && existing.Documents is not null && existing.Documents.Any(d => string.Equals(d.Sha256, sha, StringComparison.OrdinalIgnoreCase)))
        {
            LastStatus = $"Upuść: duplikat SHA-256 — pominięto ({fileName}).";
            return false;
        }

        // The synthetic URL is built from the file name. The voivodeship is the first configured
        // one, or null when none is configured.
        var record = new TenderDocumentRecord(
            id: Guid.NewGuid().ToString("D"),
            schemaVersion: TenderDocumentRecord.SchemaVersionV1,
            url: "manual://" + fileName,
            noticeId: noticeId,
            ocid: null,
            buyer: "ręczne",
            voivodeship: Settings.Voivodeships.FirstOrDefault(),
            priceLevel: null,
            declaredPriceSource: null,
            now,
            sha256: sha,
            fileName: fileName);

        // A failed save does not stop the import; extraction runs on the unsaved record.
        TenderSourceStoreResult save = _store.TrySaveDocument(record, bytes);
        if (save.Succeeded && save.Document is not null)
        {
            record = save.Document;
        }

        TenderExtractResult extraction;
        try
        {
            extraction = TenderDocumentExtractor.Extract(bytes, fileName, record, _importer);
        }
        catch (Exception ex)
        {
            extraction = new TenderExtractResult(Array.Empty<TenderExtractedRow>(), null, null, null, false, ex.GetType().Name);
        }

        record = record.WithProvenance(extraction.PriceLevel, extraction.DeclaredSource);
        // Resaved only when the first save succeeded. The result is ignored, and unlike RunNow the
        // record is not replaced by the store's copy.
        if (save.Succeeded)
        {
            _store.TrySaveDocument(record, bytes);
        }

        extraction = new TenderExtractResult(
            extraction.Rows.Select(r => r.WithDocument(record)).ToArray(),
            extraction.PriceLevel,
            extraction.LaborRate,
            extraction.DeclaredSource,
            extraction.Scanned,
            extraction.FailureReason);

        // On failure nothing changes except the status: LastExtracted, the decision and the review
        // list stay as they were.
        if (extraction.FailureReason is not null)
        {
            LastStatus = $"Upuść: nieczytelny: {extraction.FailureReason} ({fileName}).";
            return false;
        }

        // Covers both scanned files and files with no rows; neither is applied. The return value
        // is true only for a scanned file that still produced rows.
        if (extraction.Scanned || extraction.Rows.Count == 0)
        {
            LastStatus = $"Upuść: brak cen do wczytania ({fileName}).";
            return extraction.Rows.Count > 0;
        }

        // Replaced with this file's rows alone, not merged with earlier results.
        LastExtracted = extraction.Rows.ToArray();

        IReadOnlyList<PriceListItem> current = PriceList?.Selected?.Items ?? Array.Empty<PriceListItem>();
        // Unlike FinishRun, review items are appended rather than rebuilt. The whole queue is
        // saved, no valorization is looked up, and the run history and LastError are left alone.
        TenderAutoApprove.Decision decision = TenderAutoApprove.Decide(extraction.Rows, current);
        LastDecision = decision;
        _review.AddRange(decision.Review);
        _store.TrySaveReview(_review);

        if (PriceList is not null && decision.AutoApproved.Count > 0)
        {
            PriceListDocument next = TenderFeed.Apply(
                PriceList.Selected,
                decision.AutoApproved,
                Settings.Period,
                valorization: null,
                now);
            PriceList.Save(next);
        }

        LastStatus = $"Upuść {fileName}: {extraction.Rows.Count} cen, {decision.AutoApproved.Count} auto, {decision.Review.Count} do sprawdzenia.";
        return true;
    }

    /// <summary>Accept one reviewed row into the active list.</summary>
    public bool AcceptReview(TenderReviewItem item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Removes the given instance plus any item with the same dedup key from a document with
        // the same hash, so copies of one row leave together. The queue is saved before the price
        // list is touched.
        _review.RemoveAll(r => ReferenceEquals(r, item) || (r.Row.DedupKey == item.Row.DedupKey && r.Row.Document.Sha256 == item.Row.Document.Sha256));
        _store.TrySaveReview(_review);
        // Without a price list, removing the row from review counts as success.
        if (PriceList is null)
        {
            return true;
        }

        PriceListDocument next = TenderFeed.Apply(PriceList.Selected, new[] { item.Row }, Settings.Period, valorization: null, now);
        // The result of the price-list save becomes the method's result.
        return PriceList.Save(next);
    }

    public string GenerateLetter(string? buyer, string? noticeId, string? title)
    {
        // The letter is kept in LastLetter as well as returned; null inputs are passed through
        // unchanged.
        LastLetter = TenderAccessRequestLetter.Generate(buyer, noticeId, title);
        return LastLetter;
    }

    /// <summary>Attaches e-Zamówienia document lists to notices that resolve to an OCID.</summary>
    private List<TenderNotice> AttachEzamDocuments(
        List<TenderNotice> notices,
        ITenderDocumentSource? documents,
        List<TenderManualLink> manuals,
        ITenderRunLog log,
        IProgress<TenderRunProgress>? progress,
        int dayIndex,
        int dayCount,
        CancellationToken cancellation,
        out string? stopReason)
    {
        // Stays null unless a list request returns a stop status.
        stopReason = null;
        // The OCID is resolved from the notice's own value or its attachments; this count feeds
        // only the log line.
        int withOcid = notices.Count(n => !string.IsNullOrWhiteSpace(
            TenderNoticeCatalog.ResolveOcid(n.Ocid, n.Attachments, null)));
        log.Line($"lista e-Zamówień: źródło={(documents is null ? "brak" : "tak")} ogłoszeń={notices.Count} z OCID={withOcid} bez OCID={notices.Count - withOcid} {TenderPayload.EstimateText(Settings.LookbackDays, Settings.MaxDocuments)}");
        // Holds one output notice per input. On a stop the method returns early, so notices after
        // the stopping one are dropped from the result.
        var built = new List<TenderNotice>(notices.Count);
        foreach (TenderNotice notice in notices)
        {
            // After cancellation, the remaining notices are still added, minus proceeding-page
            // links and without list requests, so none is lost.
            if (cancellation.IsCancellationRequested)
            {
                built.Add(StripProceeding(notice));
                continue;
            }

            // Proceeding-page links are removed from every notice that reaches this point.
            List<TenderAttachmentLink> nonProceedingLinks = notice.Attachments
                .Where(link => !TenderProceedingPage.IsProceedingUrl(link.Url))
                .ToList();

            string? ocid = TenderNoticeCatalog.ResolveOcid(notice.Ocid, notice.Attachments, null);
            // Without a document source or a resolved OCID, the notice keeps its own links and
            // takes the resolved OCID, which may be blank.
            if (documents is null || string.IsNullOrWhiteSpace(ocid))
            {
                if (documents is not null && string.IsNullOrWhiteSpace(ocid))
                {
                    log.Line($"brak OCID {notice.NoticeId} — pomijam listę dokumentów");
                }

                built.Add(notice.WithOcid(ocid).WithAttachments(nonProceedingLinks));
                continue;
            }

            Report(
                progress, "dokumenty", dayIndex, dayCount,
                notices.Count, 0, 0, 0, 0,
                notice.Title, notice.Buyer,
                true, false, $"Lista dokumentów: {notice.Title}");
            string ezamUrl = TenderEzamowienia.ListUrl(ocid);
            // One list request is made per notice with an OCID; OCIDs shared by several notices
            // are listed again each time.
            TenderDocumentListResult list = documents.ListDocuments(ocid);
            if (list.IsStopStatus)
            {
                stopReason = StopReason(list.StatusCode);
                log.Line($"STOP e-Zamówienia HTTP {list.StatusCode} {ezamUrl} {list.FailureReason ?? "odmowa"}");
                built.Add(notice.WithOcid(ocid).WithAttachments(nonProceedingLinks));
                return built;
            }

            // A non-stop failure keeps the notice with its own links and moves on to the next one.
            if (!list.Succeeded)
            {
                log.Line($"lista dokumentów HTTP {list.StatusCode?.ToString() ?? "?"} {ezamUrl} {list.FailureReason ?? "błąd"}");
                built.Add(notice.WithOcid(ocid).WithAttachments(nonProceedingLinks));
                continue;
            }

            // Applies the same manual rule as the routing step in RunNow: documents that are not
            // downloadable and are non-price become manual entries.
            foreach (TenderEzamDocument document in list.Documents)
            {
                if (!TenderEzamowienia.ShouldDownload(document.Name, document.FileName)
                    && TenderEzamowienia.IsNonPriceAttachment(document.Name, document.FileName))
                {
                    manuals.Add(new TenderManualLink(
                        document.ToDownloadLink(ocid).Url,
                        notice.NoticeId,
                        "pominięto (projekt/dokumentacja)",
                        document.FileName ?? document.Name ?? notice.Title));
                }
            }

            // API documents pass the download filter, are ordered by priority and then file name,
            // and become links bound to the OCID.
            List<TenderAttachmentLink> apiOrdered = list.Documents
                .Where(d => TenderEzamowienia.ShouldDownload(d.Name, d.FileName))
                .OrderBy(d => TenderEzamowienia.Priority(d.Name, d.FileName))
                .ThenBy(d => d.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(d => d.ToDownloadLink(ocid))
                .ToList();
            // Notice links on an official notice host are replaced by the API list; only links
            // that fail to parse or point elsewhere are kept.
            List<TenderAttachmentLink> nonOfficialLinks = nonProceedingLinks
                .Where(link => !Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri) || !TenderHostPolicy.IsOfficialNoticeHost(uri))
                .ToList();

            // API links come first, and dedup by URL keeps the first occurrence, so an API link
            // wins over a notice link with the same URL.
            TenderAttachmentLink[] merged = apiOrdered.Concat(nonOfficialLinks).DistinctBy(l => l.Url, StringComparer.OrdinalIgnoreCase).ToArray();
            log.Line($"OCID {ocid} dokumentów={apiOrdered.Count}");
            // Logs on every 25th notice, counted by output position; when built holds 24 notices,
            // the line shows 25 of the total.
            if ((built.Count + 1) % 25 == 0)
            {
                log.Line($"postęp listy={built.Count + 1}/{notices.Count}");
            }

            built.Add(notice.WithOcid(ocid).WithAttachments(merged));
        }

        return built;
    }

    private bool FinishRun(
        DateTimeOffset now,
        TenderSearchQuery query,
        IReadOnlyList<TenderNotice> notices,
        List<TenderExtractedRow> extracted,
        int documents,
        IReadOnlyList<TenderManualLink> manual,
        IGusBdlTransport? gus,
        ITenderRunLog log,
        IProgress<TenderRunProgress>? progress,
        int dayIndex,
        int dayCount,
        bool cancelled,
        string? stopReason = null)
    {
        // Snapshot of this run's rows, exposed even when the run stopped or was cancelled.
        LastExtracted = extracted.ToArray();

        IReadOnlyList<PriceListItem> current = PriceList?.Selected?.Items ?? Array.Empty<PriceListItem>();
        // Decided against the selected list's items, or against an empty list when there is none.
        TenderAutoApprove.Decision decision = TenderAutoApprove.Decide(extracted, current);
        LastDecision = decision;

        // Keep scan rows recorded during the document pass.
        TenderReviewItem[] carried = _review.Where(r => r.Reason.Contains("skan", StringComparison.OrdinalIgnoreCase)).ToArray();
        _review.Clear();
        _review.AddRange(carried);
        _review.AddRange(decision.Review);

        // Manual links are replaced by this run's set, not merged with earlier ones.
        _manual.Clear();
        _manual.AddRange(manual);

        // Flush on every run, also after a stop.
        _store.TrySaveReview(_review);
        _store.TrySaveManual(_manual);

        GusValorizationRecord? valorization = null;
        // Valorization is looked up only when both GUS and a price list are present. Settings
        // returned by the lookup are saved; a failed lookup leaves valorization null, and Apply
        // then receives null.
        if (gus is not null && PriceList is not null)
        {
            PriceListSettings? cachedSettings = null;
            string? reason = null;
            GusBdlLookup.TryValorization(gus, PriceList.Settings, Settings.Period, now, out valorization, out cachedSettings, out reason);
            if (cachedSettings is not null)
            {
                PriceList.SaveSettings(cachedSettings);
            }
        }

        if (PriceList is not null && decision.AutoApproved.Count > 0)
        {
            PriceListDocument next = TenderFeed.Apply(
                PriceList.Selected,
                decision.AutoApproved,
                Settings.Period,
                valorization,
                now);
            PriceList.Save(next);
        }

        // The review count includes the carried scan placeholders.
        var run = TenderRunSummary.Create(now, notices.Count, documents, extracted.Count, decision.AutoApproved.Count, _review.Count, _manual.Count);
        // The newest run goes first in memory and is also written to the store.
        _runs.Insert(0, run);
        _store.TrySaveRun(run);
        // A failed settings save sets LastError, but LastError is assigned again just below, so it
        // ends as the stop reason or null.
        SaveSettings(Settings.WithLastRun(now));

        // Cancellation takes precedence over a stop reason, and a stop reason over the plain
        // summary.
        LastStatus = cancelled
            ? $"Przebieg anulowany. {run.Text}"
            : stopReason is not null
                ? $"{stopReason} {run.Text}"
                : run.Text;
        LastError = stopReason;
        log.Line(LastStatus);
        Report(
            progress, cancelled ? "anulowano" : "koniec",
            dayIndex, Math.Max(1, dayCount),
            notices.Count, documents, extracted.Count,
            _review.Count, _manual.Count,
            null, null,
            false, cancelled, LastStatus);
        // Returns true on every path, including cancel and stop; callers tell them apart through
        // LastStatus and LastError.
        return true;
    }

    private static void Report(
        IProgress<TenderRunProgress>? progress,
        string stage,
        int dayIndex,
        int dayCount,
        int notices,
        int documents,
        int prices,
        int review,
        int manual,
        string? title,
        string? buyer,
        bool running,
        bool cancelled,
        string status)
    {
        // Nothing is reported when no progress sink is given.
        if (progress is null)
        {
            return;
        }

        // While running, the day share is weighted 0.45 and the document count over 50 is weighted
        // 0.55, capped at 0.99; a finished run reports 1. Day 3 of 7 with 10 documents gives 0.429
        // × 0.45 + 0.2 × 0.55 ≈ 0.30. The first day with 50 documents already reaches the 0.99
        // cap.
        double day = dayCount <= 0 ? 0 : (double)dayIndex / dayCount;
        double documentShare = (double)documents / Math.Max(1, 50);
        // Day progress counts before any document exists; then fold in fetch count for a live bar.
        double fraction = running ? Math.Clamp(day * 0.45 + documentShare * 0.55, 0, 0.99) : 1;
        // Title and buyer are null-forgiven, so null passes through from FinishRun and the
        // progress events without a current notice.
        progress.Report(new TenderRunProgress(
            stage: stage,
            dayIndex: dayIndex, dayCount: Math.Max(1, dayCount),
            notices: notices, documents: documents, prices: prices,
            review: review, manual: manual,
            currentTitle: title!, currentBuyer: buyer!,
            fraction: fraction, running: running, cancelled: cancelled,
            status: status));
    }

    /// <summary>
    /// Used on cancellation to drop proceeding-page links without making a list request.
    /// </summary>
    private static TenderNotice StripProceeding(TenderNotice notice) =>
        notice.WithAttachments(notice.Attachments.Where(l => !TenderProceedingPage.IsProceedingUrl(l.Url)).ToArray());

    /// <summary>
    /// Uses the link's file name when it has one. Otherwise it takes the last segment of the URL
    /// with surrounding slashes removed, so a URL ending in "/b.pdf/" gives "b.pdf".
    /// </summary>
    private static string LeafName(TenderAttachmentLink link)
    {
        if (!string.IsNullOrWhiteSpace(link.FileName))
        {
            return link.FileName!;
        }

        return Path.GetFileName(link.Url.Trim().Trim('/'));
    }

    /// <summary>
    /// A null status code leaves the code part empty.
    /// </summary>
    private static string StopReason(int? statusCode) =>
        $"HTTP {statusCode} — przerwano przebieg (backoff).";

    /// <summary>
    /// Called only when the notice has no voivodeship, so the result is the query's first
    /// voivodeship, or null when the query has none.
    /// </summary>
    private static string GuessVoivodeship(TenderNotice notice, TenderSearchQuery query)
    {
        return notice.Voivodeship ?? query.Voivodeships.FirstOrDefault();
    }
}
