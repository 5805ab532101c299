// Stand-in for the tracker's message endpoint that MessageClient talks to.
// Data: { "stopwatchRunning": true|false }. A stop request stops a running stopwatch;
// with none running it answers an error.
using System.Text.Json.Nodes;

static class TrackerEndpoints
{
    public static void Map(WebApplication app, JsonObject data)
    {
        app.MapGet("/tracker/connect", () => Results.Ok());
        app.MapPost("/tracker/messages/{type}", (string type) =>
        {
            if (type != "MtcStopStopwatchRequest")
                return Results.BadRequest(new { message = $"Unknown request {type}." });
            lock (data)
            {
                if (data["stopwatchRunning"]?.GetValue<bool>() != true)
                    return Results.Conflict(new { message = "No stopwatch is running." });
                data["stopwatchRunning"] = false;
            }
            return Results.Ok(new { });
        });
    }
}
