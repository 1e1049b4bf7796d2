// STAND-IN for the public tender sources (hosts.md §12–§15), written from the callers HttpTenderSearchTransport,
// HttpTenderDocumentSource, HttpRobotsTxtTransport, HttpTenderDownloadTransport (Cysator.Desktop.Tender) and the parsers
// TenderNoticeCatalog.ParseBzp/ParseTed and TenderEzamowienia.ParseConfig/ParseList (Cysator.Domain/src):
//   GET  mo-board/api/v1/notice — the e-Zamówienia BZP notice board: the notices of data/bzp-notices.json published
//        between PublicationDateFrom and PublicationDateTo (UTC), of the NoticeType/OrderType asked for, newest first,
//        PageSize per page (PageNumber from 1), as a JSON array.
//   POST v3/notices/search — TED search: the notices of data/ted-notices.json that the query text selects
//        (publication-date >=/<=/=/>/< yyyyMMdd, classification-cpv=45*, buyer-nuts=… OR …), with only the fields
//        asked for, `limit` per `page`, as {"notices":[…],"totalNoticeCount":n}.
//   GET  mp-web/api/v1/Config, mp-readmodels/api/Search/GetTenderDocuments?tenderId=,
//        mp-readmodels/api/Tender/DownloadDocument/{ocid}/{objectId} — the e-Zamówienia portal: data/ezam-config.json,
//        the document list of data/ezam-documents.json for that OCID, and the document's file from data/files/.
//   GET  robots.txt (data/robots.txt) and files/{name} (attachments linked from notices, from data/files/).
// Publication dates are kept in the data as days before today (publishedDaysAgo), so a run over the last days
// always finds notices; "{origin}" in the data becomes the origin the request came to.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

namespace Cysator.Stubs.Server;

public static partial class TenderBoard
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/mo-board/api/v1/notice", (HttpRequest request, StandInData data) =>
        {
            if (!TryBzpDate(request.Query["PublicationDateFrom"], DateTime.MinValue, out var from)
                || !TryBzpDate(request.Query["PublicationDateTo"], DateTime.MaxValue, out var to))
                return Results.Json(new { title = "PublicationDateFrom/To: oczekiwano yyyy-MM-ddTHH:mm:ss." }, statusCode: 400);
            var noticeType = request.Query["NoticeType"].ToString();
            var orderType = request.Query["OrderType"].ToString();
            var pageSize = Math.Clamp(int.TryParse(request.Query["PageSize"], out var size) ? size : 10, 1, 500);
            var page = Math.Max(1, int.TryParse(request.Query["PageNumber"], out var number) ? number : 1);

            var notices = Notices(data, "bzp-notices.json", request)
                .Select(n => (Notice: n, At: Published(n)))
                .Where(n => n.At >= from && n.At <= to
                    && (noticeType.Length == 0 || (string?)n.Notice["noticeType"] == noticeType)
                    && (orderType.Length == 0 || (string?)n.Notice["orderType"] == orderType))
                .OrderByDescending(n => n.At)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(n =>
                {
                    n.Notice.Remove("publishedDaysAgo");
                    n.Notice.Remove("publishedTime");
                    n.Notice["publicationDate"] = n.At.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                    return (JsonNode)n.Notice;
                });
            return Results.Json(new JsonArray(notices.ToArray()));
        });

        app.MapPost("/v3/notices/search", async (HttpRequest request, StandInData data) =>
        {
            var body = await StandInData.ReadObject(request);
            var query = (string?)body?["query"];
            if (string.IsNullOrWhiteSpace(query))
                return Results.Json(new { message = "The query is missing." }, statusCode: 400);
            var fields = (body!["fields"] as JsonArray ?? []).Select(f => (string?)f).OfType<string>().ToArray();
            if (fields.Length == 0) fields = ["ND", "PD", "TI"];
            var limit = Math.Clamp((int?)body["limit"] ?? 10, 1, 250);
            var page = Math.Max(1, (int?)body["page"] ?? 1);

            var dateRules = DateRule().Matches(query).Select(m =>
                (Op: m.Groups[1].Value, Date: DateTime.ParseExact(m.Groups[2].Value, "yyyyMMdd", CultureInfo.InvariantCulture))).ToArray();
            var cpv = CpvRule().Matches(query).Select(m => m.Groups[1].Value).ToArray();
            var nuts = NutsRule().Matches(query).Select(m => m.Groups[1].Value).ToArray();
            var found = Notices(data, "ted-notices.json", request)
                .Where(n => dateRules.All(rule => Holds(Published(n).Date, rule.Op, rule.Date))
                    && (cpv.Length == 0 || Codes(n, "classification-cpv").Any(c => cpv.Any(p => c.StartsWith(p, StringComparison.Ordinal))))
                    && (nuts.Length == 0 || Codes(n, "buyer-nuts").Any(c => nuts.Any(p => c.StartsWith(p, StringComparison.OrdinalIgnoreCase)))))
                .OrderByDescending(Published)
                .ToList();
            var notices = found.Skip((page - 1) * limit).Take(limit).Select(n =>
            {
                var result = new JsonObject();
                foreach (var field in fields)
                {
                    result[field] = field == "PD" ? TedDate(Published(n)) : n[field]?.DeepClone();
                }

                return (JsonNode)result;
            });
            return Results.Json(new JsonObject
            {
                ["notices"] = new JsonArray(notices.ToArray()),
                ["totalNoticeCount"] = found.Count,
                ["timedOut"] = false,
            });
        });

        app.MapGet("/mp-web/api/v1/Config", (StandInData data) => Results.Json(data.Load("ezam-config.json")));

        app.MapGet("/mp-readmodels/api/Search/GetTenderDocuments", (HttpRequest request, StandInData data) =>
        {
            var ocid = request.Query["tenderId"].ToString().Trim();
            if (ocid.Length == 0) return Results.Json(new { title = "tenderId jest wymagany." }, statusCode: 400);
            var origin = StandInData.Origin(request);
            var documents = Documents(data, ocid).Select(d =>
            {
                var row = (JsonObject)d.DeepClone();
                var file = (string?)row["file"];
                row.Remove("file");
                row["url"] = origin + "/mp-readmodels/api/Tender/DownloadDocument/" + Uri.EscapeDataString(ocid) + "/"
                             + Uri.EscapeDataString(Id(d) ?? string.Empty);
                row["fileSize"] = file is null ? null : new FileInfo(DataFile(data, Path.Combine("files", file))).Length;
                return (JsonNode)row;
            });
            return Results.Json(new JsonArray(documents.ToArray()));
        });

        app.MapGet("/mp-readmodels/api/Tender/DownloadDocument/{ocid}/{objectId}", (string ocid, string objectId, StandInData data) =>
        {
            // Only a published document that was not deleted can be downloaded, as the list shows.
            var document = Documents(data, ocid).FirstOrDefault(d => Id(d) == objectId
                && (string?)d["tenderDocumentState"] == "Published" && d["deleteDate"] is null);
            return document is null || (string?)document["file"] is not { } file
                ? Results.Json(new { title = "Nie ma takiego dokumentu." }, statusCode: 404)
                : FileResult(data, file, (string?)document["fileName"] ?? file);
        });

        app.MapGet("/robots.txt", (StandInData data) =>
            Results.Text(File.ReadAllText(DataFile(data, "robots.txt")), "text/plain; charset=utf-8"));

        app.MapGet("/files/{name}", (string name, StandInData data) =>
            name == Path.GetFileName(name) && File.Exists(DataFile(data, Path.Combine("files", name)))
                ? FileResult(data, name, name)
                : Results.NotFound());
    }

    /// <summary>The notices of a data file, with "{origin}" replaced by the origin the request came to.</summary>
    private static IEnumerable<JsonObject> Notices(StandInData data, string file, HttpRequest request) =>
        (JsonNode.Parse(data.Load(file).ToJsonString().Replace("{origin}", StandInData.Origin(request))) as JsonArray ?? [])
        .OfType<JsonObject>()
        .Select(notice => (JsonObject)notice.DeepClone());

    /// <summary>Publication time (UTC): today minus publishedDaysAgo, at publishedTime (HH:mm:ss, default noon).</summary>
    private static DateTime Published(JsonObject notice) =>
        DateTime.UtcNow.Date.AddDays(-((int?)notice["publishedDaysAgo"] ?? 0))
            .Add(TimeSpan.TryParse((string?)notice["publishedTime"], CultureInfo.InvariantCulture, out var time) ? time : TimeSpan.FromHours(12));

    private static bool TryBzpDate(Microsoft.Extensions.Primitives.StringValues raw, DateTime missing, out DateTime value)
    {
        value = missing;
        return raw.Count == 0 || DateTime.TryParseExact(raw.ToString(), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
    }

    private static bool Holds(DateTime date, string op, DateTime bound) => op switch
    {
        ">=" => date >= bound,
        "<=" => date <= bound,
        ">" => date > bound,
        "<" => date < bound,
        _ => date == bound,
    };

    /// <summary>TED gives the publication day with the Warsaw offset, e.g. 2026-03-02+01:00.</summary>
    private static string TedDate(DateTime utc)
    {
        var offset = TimeZoneInfo.TryFindSystemTimeZoneById("Europe/Warsaw", out var zone) ? zone.GetUtcOffset(utc) : TimeSpan.Zero;
        return utc.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
    }

    private static IEnumerable<string> Codes(JsonObject notice, string field) => notice[field] switch
    {
        JsonArray list => list.Select(c => (string?)c).OfType<string>(),
        JsonValue single when (string?)single is { } code => [code],
        _ => [],
    };

    private static IEnumerable<JsonObject> Documents(StandInData data, string ocid) =>
        (data.Load("ezam-documents.json")[ocid] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>objectId as the portal gives it: text or number.</summary>
    private static string? Id(JsonObject document) => document["objectId"]?.ToString();

    private static string DataFile(StandInData data, string name) => Path.Combine(data.DataDirectory, name);

    private static IResult FileResult(StandInData data, string file, string downloadName)
    {
        var path = DataFile(data, Path.Combine("files", file));
        if (!File.Exists(path)) return Results.NotFound();
        var contentType = ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
        return Results.File(File.ReadAllBytes(path), contentType, downloadName);
    }

    [GeneratedRegex(@"publication-date\s*(>=|<=|>|<|=)\s*(\d{8})")]
    private static partial Regex DateRule();

    [GeneratedRegex(@"classification-cpv\s*=\s*(\d+)\*?")]
    private static partial Regex CpvRule();

    [GeneratedRegex(@"buyer-nuts\s*=\s*([A-Za-z0-9]+)")]
    private static partial Regex NutsRule();
}
