// Stand-in for Microsoft Graph v1.0's calendar endpoints (calendars, calendarView, mailbox time zone) under /graph/v1.0.
// Data: { "token": "...", "timeZone": "UTC", "calendars": [ { "id", "name", "hexColor", "isDefaultCalendar",
//   "events": [ { "id", "subject", "location", "categories": [...], "start", "end", "isAllDay" } ] } ] }
// Event times are UTC (all-day events: dates at midnight) and are sent back in UTC. A wrong or missing bearer
// token gets 401; calendarView answers in pages of two events linked by @odata.nextLink.
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// Registers the calendar routes behind one bearer-token filter and answers each request straight
/// from the shared data object, keeping a calendar's events that overlap the asked window before
/// paging them.
/// </summary>
static class GraphEndpoints
{
    private const int PageSize = 2;

    public static void Map(WebApplication app, JsonObject data)
    {
        var me = app.MapGroup("/graph/v1.0/me").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {data["token"]}"
                ? await next(context)
                : Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid."));

        me.MapGet("/calendars", () => new
        {
            value = Calendars(data).Select(calendar => new
            {
                id = (string?)calendar["id"],
                name = (string?)calendar["name"],
                hexColor = (string?)calendar["hexColor"] ?? "",
                isDefaultCalendar = (bool?)calendar["isDefaultCalendar"] ?? false
            })
        });

        me.MapGet("/calendars/{id}/calendarView", (HttpRequest request, string id, string startDateTime, string endDateTime, int? skip) =>
        {
            var calendar = Calendars(data).FirstOrDefault(c => (string?)c["id"] == id);
            if (calendar == null)
                return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            var windowStart = Utc(startDateTime);
            var windowEnd = Utc(endDateTime);
            var events = (calendar["events"]?.AsArray() ?? [])
                .Where(e => Utc((string)e!["start"]!) < windowEnd && Utc((string)e!["end"]!) > windowStart)
                .ToArray();
            var from = skip ?? 0;
            var nextLink = from + PageSize < events.Length
                ? $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(startDateTime)}" +
                  $"&endDateTime={Uri.EscapeDataString(endDateTime)}&skip={from + PageSize}"
                : null;
            var page = new JsonObject
            {
                ["value"] = new JsonArray(events.Skip(from).Take(PageSize).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)e!["id"],
                    ["subject"] = (string?)e["subject"],
                    ["isAllDay"] = (bool?)e["isAllDay"] ?? false,
                    ["start"] = new JsonObject { ["dateTime"] = GraphTime(Utc((string)e["start"]!)), ["timeZone"] = "UTC" },
                    ["end"] = new JsonObject { ["dateTime"] = GraphTime(Utc((string)e["end"]!)), ["timeZone"] = "UTC" },
                    ["location"] = new JsonObject { ["displayName"] = (string?)e["location"] ?? "" },
                    ["categories"] = e["categories"]?.DeepClone() ?? new JsonArray()
                }).ToArray())
            };
            if (nextLink != null)
                page["@odata.nextLink"] = nextLink;
            return Results.Json(page);
        });

        me.MapGet("/mailboxSettings/timeZone", () => new { value = (string?)data["timeZone"] ?? "UTC" });
    }

    private static IEnumerable<JsonNode> Calendars(JsonObject data) =>
        (data["calendars"]?.AsArray() ?? []).Select(c => c!);

    private static DateTime Utc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static string GraphTime(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);
}
