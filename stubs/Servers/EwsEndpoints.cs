// Stand-in for an Exchange server's EWS endpoint (FindItem on the calendar) that ExchangeCalendarService calls.
// Data: { "username": "...", "password": "...", "items": [ { "id", "subject", "location", "categories": ["..."],
// "start": "2026-03-10T09:00:00Z", "end": "...", "isAllDay": false } ] }. Answers with the items overlapping the CalendarView.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

static class EwsEndpoints
{
    static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Map(WebApplication app, JsonObject data)
    {
        app.MapPost("/EWS/exchange.asmx", async (HttpContext context) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["username"]}:{data["password"]}"));
            if (context.Request.Headers.Authorization.ToString() != expected)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"exchange\"";
                return Results.Unauthorized();
            }

            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            // MaxEntriesReturned on the CalendarView is not read, so all overlapping items come
            // back in one answer and IncludesLastItemInRange stays true, while Exchange stops at
            // that count.
            var view = request.Descendants(M + "FindItem").Single().Element(M + "CalendarView")!;
            var from = ParseTime((string)view.Attribute("StartDate"));
            var to = ParseTime((string)view.Attribute("EndDate"));

            var items = (data["items"]?.AsArray() ?? new JsonArray())
                .Select(item => item!.AsObject())
                .Where(item => ParseTime((string)item["start"]) < to && ParseTime((string)item["end"]) > from)
                .OrderBy(item => ParseTime((string)item["start"]))
                .Select(item => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", (string)item["id"])),
                    new XElement(T + "Subject", (string)item["subject"]),
                    new XElement(T + "Categories", (item["categories"]?.AsArray() ?? new JsonArray()).Select(c => new XElement(T + "String", (string)c))),
                    new XElement(T + "Start", FormatTime(item["start"])),
                    new XElement(T + "End", FormatTime(item["end"])),
                    new XElement(T + "IsAllDayEvent", item["isAllDay"]?.GetValue<bool>() == true ? "true" : "false"),
                    new XElement(T + "Location", (string)item["location"])))
                .ToList();

            var response = new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S),
                new XElement(S + "Body",
                    new XElement(M + "FindItemResponse",
                        new XAttribute(XNamespace.Xmlns + "m", M),
                        new XAttribute(XNamespace.Xmlns + "t", T),
                        new XElement(M + "ResponseMessages",
                            new XElement(M + "FindItemResponseMessage",
                                new XAttribute("ResponseClass", "Success"),
                                new XElement(M + "ResponseCode", "NoError"),
                                new XElement(M + "RootFolder",
                                    new XAttribute("TotalItemsInView", items.Count),
                                    new XAttribute("IncludesLastItemInRange", "true"),
                                    new XElement(T + "Items", items)))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    static DateTimeOffset ParseTime(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    static string FormatTime(JsonNode value) =>
        ParseTime((string)value).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
