// STAND-IN for the shared backend's database API and price-search function (hosts.md §0, §3–§6), written from
// the callers in this repo:
//   POST rest/v1/rpc/get_published_price_quarter — HttpSharedPriceListTransport + SharedPriceListJsonV1Codec (Cysator.Persistence):
//        the newest published quarter of data/price-quarters.json (or the one named by an optional "quarter"
//        argument), as {"period":{…},"items":[…]}; JSON null when there is none.
//   GET  rest/v1/shared_libraries, rest/v1/shared_library_entries — HttpSharedKnrLibrarySource (Cysator.Persistence): the tables in
//        data/knr-libraries.json, honouring select=, column=eq.value filters, order=col.asc|desc, limit= and offset=
//        (a missing content_hash is computed as the program computes it).
//   POST rest/v1/rpc/submit_user_contribution — HttpUserContributionTransport (Cysator.Persistence): the payload is checked as
//        hosts.md §6 says the server does (allowed top-level keys, forbidden keys anywhere, 64 KiB, row caps), stored
//        in state/contributions.json and answered {"ok":true}; otherwise {"ok":false,"error":"…"}.
//   POST functions/v1/price-search — KosztoPriceSearch (Cysator.Desktop): searches the offers of data/offers.json by the
//        position name, unit and requested kind and answers {"content":"<JSON text with lines>"} in the shape
//        RmsPriceDraftParser reads; requestedKind "V" answers {"content":"{\"rate\": n}"} from the VAT rules.
// Every call must carry the anon key of data/backend.json as `apikey`; the price search also needs a signed-in
// user's access token (AuthStandIn.cs) as Bearer.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cysator.Stubs.Server;

public static partial class SharedBackend
{
    private static readonly string[] ContributionKeys =
        ["contributor_id", "observed_on", "voivodeship", "locality", "prices", "norms", "rates"];

    private static readonly string[] ForbiddenKeys =
    [
        "file_name", "filename", "source_file_name", "nip", "investor", "inwestor", "address", "adres", "email",
        "name", "contracting_authority", "notice_url", "ocid",
    ];

    public static void Map(WebApplication app)
    {
        app.MapPost("/rest/v1/rpc/get_published_price_quarter", async (HttpRequest request, StandInData data) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            var args = await StandInData.ReadObject(request) ?? [];
            var wanted = (string?)args["quarter"];
            // Quarter labels are "YYYY-Qn", so their ordinal order is their time order.
            var period = (data.Load("price-quarters.json")["periods"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Where(p => (string?)p["status"] == "published" && (wanted is null || (string?)p["quarter"] == wanted))
                .OrderByDescending(p => (string?)p["quarter"], StringComparer.Ordinal)
                .ThenByDescending(p => (string?)p["published_at"], StringComparer.Ordinal)
                .FirstOrDefault();
            if (period is null) return Results.Text("null", "application/json");

            var quarter = (string?)period["quarter"];
            var periodId = (string?)period["id"];
            var items = (period["items"] as JsonArray ?? []).OfType<JsonObject>().Select(item =>
            {
                var row = (JsonObject)item.DeepClone();
                row["name_normalized"] = StandInData.Fold((string?)item["name"]).Trim();
                row["quarter"] = quarter;
                row["period_id"] = periodId;
                return (JsonNode)row;
            });
            return Results.Json(new JsonObject
            {
                ["period"] = new JsonObject
                {
                    ["id"] = periodId,
                    ["quarter"] = quarter,
                    ["status"] = (string?)period["status"],
                    ["published_at"] = (string?)period["published_at"],
                    ["notes"] = (string?)period["notes"],
                },
                ["items"] = new JsonArray(items.ToArray()),
            });
        });

        app.MapGet("/rest/v1/{table}", (string table, HttpRequest request, StandInData data) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            if (data.Load("knr-libraries.json")[table] is not JsonArray rows)
                return Results.Json(new { code = "PGRST205", message = $"Could not find the table 'public.{table}'." }, statusCode: 404);
            var result = Query(table, rows.OfType<JsonObject>().Select(r => WithComputedColumns(table, r)).ToList(), request.Query);
            return result.Error is { } error
                ? Results.Json(new { code = "PGRST100", message = error }, statusCode: 400)
                : Results.Json(result.Rows);
        });

        app.MapPost("/rest/v1/rpc/submit_user_contribution", async (HttpRequest request, StandInData data) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            var args = await StandInData.ReadObject(request);
            if (args is null || args.Count != 1 || args["payload"] is not JsonObject payload)
                return Results.Json(new { code = "PGRST202", message = "submit_user_contribution takes one argument: payload (an object)." }, statusCode: 400);

            var error = CheckContribution(payload);
            if (error is null)
            {
                // At most contributionsPerHour accepted packets per contributor in the last hour.
                var limit = (int?)data.Load("backend.json")["contributionsPerHour"] ?? 20;
                var contributor = (string?)payload["contributor_id"];
                var since = DateTimeOffset.UtcNow.AddHours(-1);
                var recent = data.LoadState("contributions.json").OfType<JsonObject>().Count(c =>
                    (string?)c["payload"]?["contributor_id"] == contributor
                    && DateTimeOffset.TryParse((string?)c["received_at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                    && at > since);
                error = recent >= limit ? "rate_limit" : null;
            }

            if (error is not null) return Results.Json(new { ok = false, error });
            data.AppendState("contributions.json", new JsonObject
            {
                ["received_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["payload"] = payload.DeepClone(),
            });
            return Results.Json(new { ok = true });
        });

        app.MapPost("/functions/v1/price-search", async (HttpRequest request, StandInData data, AuthSessions sessions) =>
        {
            if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
            if (sessions.User(request) is null)
                return Results.Json(new { message = "Sesja wygasła. Zaloguj się ponownie." }, statusCode: 401);
            var body = await StandInData.ReadObject(request);
            var positionName = ((string?)body?["positionName"] ?? string.Empty).Trim();
            if (!DeviceHashPattern().IsMatch((string?)body?["deviceHash"] ?? string.Empty) || positionName.Length == 0)
                return Results.Json(new { message = "Zapytanie wymaga deviceHash (64 znaki) i positionName." }, statusCode: 400);

            var offers = data.Load("offers.json");
            var kind = (string?)body?["requestedKind"] ?? string.Empty;
            var content = kind == "V"
                ? VatContent(offers["vat"], positionName)
                : LinesContent(offers["offers"] as JsonArray ?? [], positionName, ((string?)body?["unit"] ?? string.Empty).Trim(), kind);
            return Results.Json(new { content });
        });
    }

    // --- tables -----------------------------------------------------------------------------------------------

    /// <summary>
    /// Entries without a content_hash get the one the program gives a shared entry (SharedKnrLibraryMapping.ContentHash,
    /// Cysator.Domain): SHA-256 of its folded base code, description and unit and of its resources sorted by type and name,
    /// each as type|name|unit|norm.
    /// </summary>
    private static JsonObject WithComputedColumns(string table, JsonObject row)
    {
        var copy = (JsonObject)row.DeepClone();
        if (table == "shared_library_entries" && copy["content_hash"] is null)
        {
            var key = new StringBuilder(StandInData.Fold((string?)row["base_code"]) + "\n" + StandInData.Fold((string?)row["description"])
                + "\n" + StandInData.Fold((string?)row["unit"]));
            foreach (var resource in (row["payload"]?["resources"] as JsonArray ?? []).OfType<JsonObject>()
                         .OrderBy(r => (string?)r["type"] ?? string.Empty, StringComparer.Ordinal)
                         .ThenBy(r => (string?)r["name"] ?? string.Empty, StringComparer.Ordinal))
            {
                var norm = resource["baseNorm"] is JsonValue value && value.GetValueKind() == JsonValueKind.Number
                    ? value.GetValue<decimal>().ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                key.Append("\n" + StandInData.Fold((string?)resource["type"]) + "|" + StandInData.Fold((string?)resource["name"])
                    + "|" + StandInData.Fold((string?)resource["unit"]) + "|" + norm);
            }

            copy["content_hash"] = StandInData.Sha256Hex(key.ToString());
        }

        return copy;
    }

    private static (JsonArray Rows, string? Error) Query(string table, List<JsonObject> rows, IQueryCollection query)
    {
        var columns = rows.SelectMany(r => r.Select(p => p.Key)).ToHashSet(StringComparer.Ordinal);
        string? Unknown(string column) => columns.Contains(column) ? null : $"column {table}.{column} does not exist";

        IEnumerable<JsonObject> result = rows;
        foreach (var (column, values) in query)
        {
            if (column is "select" or "order" or "limit" or "offset") continue;
            if (Unknown(column) is { } error) return ([], error);
            foreach (var value in values.OfType<string>())
            {
                if (!value.StartsWith("eq.", StringComparison.Ordinal))
                    return ([], $"operator of {column}={value} is not served by this stand-in (eq. only)");
                var wanted = value[3..];
                result = result.Where(r => Text(r[column]) == wanted);
            }
        }

        if (query["order"].ToString() is { Length: > 0 } order)
        {
            IOrderedEnumerable<JsonObject>? ordered = null;
            foreach (var term in order.Split(','))
            {
                var parts = term.Split('.');
                if (Unknown(parts[0]) is { } error) return ([], error);
                var descending = parts.Contains("desc");
                // Postgres puts nulls last going up and first going down, unless told otherwise.
                var nullsFirst = parts.Contains("nullsfirst") || (descending && !parts.Contains("nullslast"));
                var comparer = Comparer<JsonNode?>.Create((a, b) => CompareValues(a, b, nullsFirst != descending));
                ordered = ordered is null
                    ? descending ? result.OrderByDescending(r => r[parts[0]], comparer) : result.OrderBy(r => r[parts[0]], comparer)
                    : descending ? ordered.ThenByDescending(r => r[parts[0]], comparer) : ordered.ThenBy(r => r[parts[0]], comparer);
            }

            result = ordered ?? result;
        }

        if (!TryCount(query["offset"], out var offset) || !TryCount(query["limit"], out var limit))
            return ([], "limit and offset must be whole numbers of 0 or more");
        result = result.Skip(offset ?? 0);
        if (limit is { } take) result = result.Take(take);

        var select = query["select"].ToString() is { Length: > 0 } s && s != "*" ? s.Split(',') : null;
        if (select?.Select(Unknown).FirstOrDefault(e => e is not null) is { } selectError) return ([], selectError);
        return (new JsonArray(result.Select(r => (JsonNode)(select is null
            ? r.DeepClone()
            : new JsonObject(select.Select(c => KeyValuePair.Create(c, r[c]?.DeepClone()))))).ToArray()), null);
    }

    private static bool TryCount(Microsoft.Extensions.Primitives.StringValues raw, out int? value)
    {
        value = null;
        if (raw.Count == 0) return true;
        if (!int.TryParse(raw.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    private static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        _ => node.ToJsonString(),
    };

    /// <summary>Numbers compare as numbers, everything else as text; <paramref name="nullsLow"/> sorts nulls first
    /// in ascending order.</summary>
    private static int CompareValues(JsonNode? a, JsonNode? b, bool nullsLow)
    {
        if (a is null || b is null) return a is null && b is null ? 0 : (a is null) == nullsLow ? -1 : 1;
        if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
            return a.GetValue<decimal>().CompareTo(b.GetValue<decimal>());
        return string.CompareOrdinal(Text(a), Text(b));
    }

    // --- contributions ----------------------------------------------------------------------------------------

    /// <summary>The server-side checks of hosts.md §6; null when the payload is accepted.</summary>
    private static string? CheckContribution(JsonObject payload)
    {
        var text = payload.ToJsonString();
        if (Encoding.UTF8.GetByteCount(text) > 64 * 1024) return "payload_too_large";
        if (payload.Any(p => !ContributionKeys.Contains(p.Key))) return "unknown_key";
        if (HasForbiddenKey(payload)) return "forbidden_key";
        if (!ContributorPattern().IsMatch((string?)payload["contributor_id"] ?? string.Empty)
            || !DateOnly.TryParseExact((string?)payload["observed_on"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return "invalid_payload";
        foreach (var (key, cap) in new[] { ("prices", 200), ("norms", 100), ("rates", 8) })
        {
            if (payload[key] is null) continue;
            if (payload[key] is not JsonArray list || list.Any(i => i is not JsonObject)) return "invalid_payload";
            if (list.Count > cap) return "too_many_rows";
        }

        return null;
    }

    private static bool HasForbiddenKey(JsonNode? node) => node switch
    {
        JsonObject obj => obj.Any(p => ForbiddenKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase) || HasForbiddenKey(p.Value)),
        JsonArray array => array.Any(HasForbiddenKey),
        _ => false,
    };

    // --- price search -----------------------------------------------------------------------------------------

    /// <summary>
    /// Offers whose name or keywords share a word stem with the position name, of the requested kind (R, M, S;
    /// empty = any); of each kind only those that share as many words as that kind's best match, so a search
    /// answers the searched position's lines, not every product with one word in common. Best match first
    /// (more shared words, then the position's unit, then the lower price), at most eight — as the JSON text a
    /// model would answer with.
    /// </summary>
    private static string LinesContent(JsonArray offers, string positionName, string unit, string kind)
    {
        var wanted = StandInData.Words(positionName);
        var lines = offers.OfType<JsonObject>()
            .Where(o => kind is not ("R" or "M" or "S") || (string?)o["kind"] == kind)
            .Select(o =>
            {
                var terms = StandInData.Words((string?)o["name"])
                    .Concat((o["keywords"] as JsonArray ?? []).SelectMany(k => StandInData.Words((string?)k)))
                    .ToArray();
                return (Offer: o, Score: wanted.Count(w => terms.Any(t => StandInData.SameStem(w, t))));
            })
            .Where(m => m.Score > 0)
            .GroupBy(m => (string?)m.Offer["kind"])
            .Select(g => (Offers: g, Best: g.Max(m => m.Score)))
            .SelectMany(g => g.Offers.Where(m => m.Score == g.Best))
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => unit.Length > 0 && string.Equals((string?)m.Offer["unit"], unit, StringComparison.OrdinalIgnoreCase))
            .ThenBy(m => (decimal?)m.Offer["unitPriceNet"] ?? decimal.MaxValue)
            .Take(8)
            .Select(m => (JsonNode)new JsonObject
            {
                ["kind"] = (string?)m.Offer["kind"],
                ["name"] = (string?)m.Offer["name"],
                ["unit"] = (string?)m.Offer["unit"],
                ["unitPriceNet"] = (decimal?)m.Offer["unitPriceNet"],
                ["amount"] = (decimal?)m.Offer["amount"],
                ["url"] = (string?)m.Offer["url"],
                ["title"] = (string?)m.Offer["title"],
            })
            .ToArray();
        return new JsonObject { ["lines"] = new JsonArray(lines) }.ToJsonString();
    }

    /// <summary>The first VAT rule with a keyword in the proceeding's name gives the rate; otherwise the default.</summary>
    private static string VatContent(JsonNode? vat, string proceedingName)
    {
        var folded = StandInData.Fold(proceedingName);
        var rule = (vat?["rules"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(r =>
            (r["keywords"] as JsonArray ?? []).Any(k => folded.Contains(StandInData.Fold((string?)k), StringComparison.Ordinal)));
        var rate = (decimal?)rule?["rate"] ?? (decimal?)vat?["defaultRate"];
        return "{\"rate\": " + (rate is { } r ? r.ToString(CultureInfo.InvariantCulture) : "null") + "}";
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex DeviceHashPattern();

    [GeneratedRegex("^inst_[0-9a-f]{32}$")]
    private static partial Regex ContributorPattern();
}
