// Stand-in servers program: serves, on loopback only, from one JSON data file that a run makes,
// the endpoints that the project's clients call. Usage: Servers DATA.json [HTTP_PORT] [HTTPS_PORT]
// Sections of the data file: "graph", "google", "ews", "tracker" (see each *Endpoints.cs).
using System.Net;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();
var httpPort = args.Length > 1 ? int.Parse(args[1]) : 5080;
var httpsPort = args.Length > 2 ? int.Parse(args[2]) : 5443;

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpPort);
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(ServerCertificate.Load()));
});

var app = builder.Build();
GraphEndpoints.Map(app, data["graph"]?.AsObject() ?? new JsonObject());
GoogleEndpoints.Map(app, data["google"]?.AsObject() ?? new JsonObject());
EwsEndpoints.Map(app, data["ews"]?.AsObject() ?? new JsonObject());
TrackerEndpoints.Map(app, data["tracker"]?.AsObject() ?? new JsonObject());
Console.WriteLine($"Listening on http://127.0.0.1:{httpPort} and https://127.0.0.1:{httpsPort}");
app.Run();
