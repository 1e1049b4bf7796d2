// STAND-IN for the licence server's functions (hosts.md §2): POST functions/v1/license-activate,
// license-refresh and license-deactivate, written from the caller LicenseApiClient and LicenseSession.ReadSeatPayload
// (Cysator.Desktop/src/Licensing). It ALWAYS refuses and never issues a licence token: a signed-in user
// gets 403 with a `message`, an `error` code and the seat information the client reads (transfers_used_this_year,
// transfers_limit, activations[] with is_this_device worked out from the request's device_hash), taken from
// data/licenses.json for the account the access token belongs to.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cysator.Stubs.Server;

public static partial class LicenseStandIn
{
    public static void Map(WebApplication app)
    {
        foreach (var action in new[] { "license-activate", "license-refresh", "license-deactivate" })
        {
            app.MapPost("/functions/v1/" + action, async (HttpRequest request, StandInData data, AuthSessions sessions) =>
            {
                if (!data.ApiKeyOk(request)) return StandInData.InvalidApiKey();
                // A missing, unknown or expired access token is a 401: the client then says the session expired.
                var email = sessions.User(request);
                if (email is null)
                    return Results.Json(new { error = "invalid_auth", message = "Brak ważnej sesji konta." }, statusCode: 401);

                var body = await StandInData.ReadObject(request);
                var deviceHash = (string?)body?["device_hash"] ?? string.Empty;
                if (!DeviceHashPattern().IsMatch(deviceHash))
                    return Results.Json(new { error = "invalid_device_hash", message = "device_hash musi mieć 64 znaki szesnastkowe." }, statusCode: 400);

                var licenses = data.Load("licenses.json");
                var seats = (licenses["accounts"] as JsonObject)?[email] as JsonObject;
                var activations = new JsonArray();
                var thisDeviceActive = false;
                foreach (var seat in (seats?["activations"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var isThis = string.Equals((string?)seat["device_hash"], deviceHash, StringComparison.OrdinalIgnoreCase);
                    thisDeviceActive |= isThis;
                    activations.Add(new JsonObject
                    {
                        ["device_hash"] = (string?)seat["device_hash"],
                        ["device_name"] = (string?)seat["device_name"],
                        ["last_seen_at"] = (string?)seat["last_seen_at"],
                        ["is_this_device"] = isThis,
                    });
                }

                var (error, message) = action switch
                {
                    "license-deactivate" when !thisDeviceActive =>
                        ("device_not_activated", "Ten komputer nie ma aktywnego stanowiska."),
                    "license-deactivate" =>
                        ("deactivation_refused", "Serwer licencji (zastępnik) nie zwalnia stanowisk."),
                    _ when seats is null =>
                        ("no_subscription", "Brak subskrypcji dla konta " + email + "."),
                    _ =>
                        ("license_refused", "Serwer licencji (zastępnik) nie wydaje licencji."),
                };
                return Results.Json(new JsonObject
                {
                    ["error"] = error,
                    ["message"] = message,
                    ["transfers_used_this_year"] = (int?)seats?["transfers_used_this_year"] ?? 0,
                    ["transfers_limit"] = (int?)seats?["transfers_limit"] ?? (int?)licenses["defaultTransfersLimit"] ?? 1,
                    ["activations"] = activations,
                }, statusCode: 403);
            });
        }
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex DeviceHashPattern();
}
