// STAND-IN for GUS BDL, the Local Data Bank API of Statistics Poland (hosts.md §11): GET api/v1/variables?search=…
// and GET api/v1/data/by-variable/{id}?from=…&to=…, written from the callers HttpGusBdlTransport (Cysator.Desktop.Tender) and
// GusBdlQueries / GusBdlCatalog / GusBdlLookup (Cysator.Domain/src). It answers in the shape those classes read
// (results[] with id/name/measureUnitName; results[].values[] with year and val as strings), from data/gus-bdl.json.
// Served under /api/v1/ because the program keeps the real base address's path when it is pointed at this machine.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Cysator.Stubs.Server;

public static class GusBdlStandIn
{
    public static void Map(WebApplication app)
    {
        // Search: a variable matches when every word of the phrase (four letters or more) matches a word of its
        // name by stem, so "przeciętne wynagrodzenie budownictwo" finds "…wynagrodzenie … w budownictwie".
        app.MapGet("/api/v1/variables", (HttpRequest request, StandInData data) =>
        {
            var search = StandInData.Words(request.Query["search"]);
            var pageSize = Math.Clamp(int.TryParse(request.Query["page-size"], out var size) ? size : 10, 1, 100);
            var page = Math.Max(0, int.TryParse(request.Query["page"], out var p) ? p : 0);
            var found = (data.Load("gus-bdl.json")["variables"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Where(v => search.Length > 0 && search.All(word =>
                    StandInData.Words((string?)v["name"]).Any(name => StandInData.SameStem(word, name))))
                .ToList();
            return Results.Json(new JsonObject
            {
                ["totalRecords"] = found.Count,
                ["page"] = page,
                ["pageSize"] = pageSize,
                ["results"] = new JsonArray(found.Skip(page * pageSize).Take(pageSize).Select(v => (JsonNode)new JsonObject
                {
                    ["id"] = (int?)v["id"],
                    ["name"] = (string?)v["name"],
                    ["measureUnitName"] = (string?)v["measureUnitName"],
                }).ToArray()),
            });
        });

        // Data of one variable for Poland (unit level 0), the years from..to (or the repeated year= the real API takes).
        app.MapGet("/api/v1/data/by-variable/{id:int}", (int id, HttpRequest request, StandInData data) =>
        {
            var variable = (data.Load("gus-bdl.json")["variables"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .FirstOrDefault(v => (int?)v["id"] == id);
            if (variable is null)
                return Results.Json(new { errors = new[] { new { message = $"Nie znaleziono zmiennej {id}." } } }, statusCode: 404);

            var years = request.Query["year"].Select(y => int.TryParse(y, out var year) ? year : (int?)null).OfType<int>().ToHashSet();
            var from = int.TryParse(request.Query["from"], out var f) ? f : int.MinValue;
            var to = int.TryParse(request.Query["to"], out var t) ? t : int.MaxValue;
            var values = (variable["values"] as JsonObject ?? [])
                .Select(pair => (Year: int.Parse(pair.Key, CultureInfo.InvariantCulture), Value: (decimal?)pair.Value))
                .Where(point => point.Value is not null && point.Year >= from && point.Year <= to
                    && (years.Count == 0 || years.Contains(point.Year)))
                .OrderBy(point => point.Year)
                .Select(point => (JsonNode)new JsonObject
                {
                    ["year"] = point.Year.ToString(CultureInfo.InvariantCulture),
                    ["val"] = point.Value!.Value.ToString(CultureInfo.InvariantCulture),
                    ["attrId"] = 1,
                })
                .ToArray();
            return Results.Json(new JsonObject
            {
                ["variableId"] = id,
                ["measureUnitId"] = (int?)variable["measureUnitId"],
                ["lastUpdate"] = (string?)variable["lastUpdate"],
                ["totalRecords"] = 1,
                ["results"] = new JsonArray(new JsonObject
                {
                    ["id"] = "000000000000",
                    ["name"] = "POLSKA",
                    ["lastUpdate"] = (string?)variable["lastUpdate"],
                    ["values"] = new JsonArray(values),
                }),
            });
        });
    }
}
