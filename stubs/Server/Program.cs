// STAND-IN host for every outside server the program calls (/work/shared/hosts.md), on one HTTPS origin on
// this machine (https://localhost:STUB_PORT, default 5443). Each endpoint group lives in its own file, which says at
// its top what it stands in for:
//   SharedBackend.cs  — the shared backend's tables and RPCs and the price-search function (hosts.md §0, §3–§6)
//   AuthStandIn.cs    — account sign-in (hosts.md §1)
//   LicenseStandIn.cs — the licence functions, which always refuse (hosts.md §2)
//   GusBdlStandIn.cs  — GUS BDL variables and data (hosts.md §11)
//   TenderBoard.cs    — BZP notices, TED search, e-Zamówienia documents, robots.txt, attachments (hosts.md §12–§15)
// Answers are computed from the request and the JSON files in data/ (read on every request, so edits apply at
// once); what the stand-in writes (sign-ups, contributions) goes to state/.
using System.Security.Cryptography.X509Certificates;
using Cysator.Stubs.Server;

var builder = WebApplication.CreateBuilder(args);
var root = builder.Environment.ContentRootPath;
var port = int.TryParse(Environment.GetEnvironmentVariable("STUB_PORT"), out var parsedPort) ? parsedPort : 5443;
var state = Environment.GetEnvironmentVariable("STUB_STATE_DIR") is { Length: > 0 } stateDir ? stateDir : Path.Combine(root, "state");
var data = Environment.GetEnvironmentVariable("STUB_DATA_DIR") is { Length: > 0 } dataDir ? dataDir : Path.Combine(root, "data");
var certificate = X509Certificate2.CreateFromPemFile(
    Environment.GetEnvironmentVariable("STUB_CERT") is { Length: > 0 } cert ? cert : Path.Combine(state, "localhost.crt"),
    Environment.GetEnvironmentVariable("STUB_KEY") is { Length: > 0 } key ? key : Path.Combine(state, "localhost.key"));

builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
builder.Services.AddSingleton(new StandInData(data, state));
builder.Services.AddSingleton<AuthSessions>();

var app = builder.Build();
// start.sh stops the stand-in by this id.
app.Lifetime.ApplicationStarted.Register(() =>
{
    Directory.CreateDirectory(state);
    File.WriteAllText(Path.Combine(state, "server.pid"), Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
});
SharedBackend.Map(app);
AuthStandIn.Map(app);
LicenseStandIn.Map(app);
GusBdlStandIn.Map(app);
TenderBoard.Map(app);
app.Run();
