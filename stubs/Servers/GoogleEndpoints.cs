// Stand-in for the Google Calendar REST API (calendar list and events) that GoogleCalendarService calls.
// Data: { "token": "...", "calendars": [ { "id", "summary", "backgroundColor", "events": [ { "id", "summary",
// "location", "description", "start": "2026-03-10T09:00:00Z", "end": "..." } or, all-day, { ..., "date": "2026-03-10",
// "end": "2026-03-11" (optional, exclusive; default the next day) } ] } ] }. Requests need "Authorization: Bearer <token>".
using System.Globalization;
using System.Text.Json.Nodes;

static class GoogleEndpoints
{
    public static void Map(WebApplication app, JsonObject data)
    {
        var calendars = data["calendars"]?.AsArray() ?? new JsonArray();
        var google = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {data["token"]}"
                ? await next(context)
                : Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.",
                    "authError", "Invalid Credentials", "UNAUTHENTICATED"));

        // The list comes back whole with no nextPageToken, unlike Google, which pages it.
        google.MapGet("/users/me/calendarList", () => Results.Json(new JsonObject
        {
            ["kind"] = "calendar#calendarList",
            ["items"] = new JsonArray(calendars.Select(calendar => (JsonNode)new JsonObject
            {
                ["kind"] = "calendar#calendarListEntry",
                ["id"] = calendar["id"]?.DeepClone(),
                ["summary"] = calendar["summary"]?.DeepClone(),
                ["backgroundColor"] = calendar["backgroundColor"]?.DeepClone()
            }).ToArray())
        }));

        // timeMin and timeMax are required here, so a request without either is rejected, while
        // Google treats both as optional. orderBy, singleEvents and paging are not read.
        google.MapGet("/calendars/{calendarId}/events", (string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
        {
            // Only an exact id matches, so the alias primary gives 404 here, while Google takes it
            // as the user's main calendar.
            var calendar = calendars.FirstOrDefault(c => (string)c["id"] == calendarId);
            if (calendar == null)
                return Error(404, "Not Found", "notFound", "Not Found", "NOT_FOUND");
            return Results.Json(new JsonObject
            {
                ["kind"] = "calendar#events",
                ["summary"] = calendar["summary"]?.DeepClone(),
                ["items"] = new JsonArray((calendar["events"]?.AsArray() ?? new JsonArray())
                    .Where(e => Start(e) < timeMax && End(e) > timeMin)
                    .Select(e => (JsonNode)new JsonObject
                    {
                        ["kind"] = "calendar#event",
                        ["id"] = e["id"]?.DeepClone(),
                        ["status"] = "confirmed",
                        ["summary"] = e["summary"]?.DeepClone(),
                        ["location"] = e["location"]?.DeepClone(),
                        ["description"] = e["description"]?.DeepClone(),
                        ["start"] = e["date"] != null
                            ? new JsonObject { ["date"] = e["date"].DeepClone() }
                            : new JsonObject { ["dateTime"] = e["start"]?.DeepClone() },
                        ["end"] = e["date"] != null
                            ? new JsonObject { ["date"] = End(e).ToString("yyyy-MM-dd") }
                            : new JsonObject { ["dateTime"] = e["end"]?.DeepClone() }
                    }).ToArray())
            });
        });
    }

    // All-day dates count from local midnight, as the calendar's own time zone would.
    static DateTimeOffset Start(JsonNode e) => Parse(e["date"] ?? e["start"]);

    static DateTimeOffset End(JsonNode e) => e["end"] != null ? Parse(e["end"]) : Parse(e["date"]).AddDays(1);

    static DateTimeOffset Parse(JsonNode value) => DateTimeOffset.Parse((string)value!, CultureInfo.InvariantCulture);

    static IResult Error(int code, string message, string reason, string errorMessage, string status) =>
        Results.Json(new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = errorMessage, ["domain"] = "global", ["reason"] = reason }),
                ["status"] = status
            }
        }, statusCode: code);
}
