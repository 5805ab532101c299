// Stand-in for the Office 365 calendar library's Graph client (base address from GRAPH_URL) and its time helpers.
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public record CalendarWithItems(Office365CalendarData CalendarData, Office365CalendarItem[] Items);

public class CalendarItemTimes
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

public static class Office365DefaultCalendarColor
{
    public static int Get() => unchecked((int)0xFF0078D4);
}

// Time zones: events are asked for with Prefer: outlook.timezone="UTC", so Graph sends Start/End in UTC.
// GetTimes turns them from the item's own timeZone (the given TimeZoneInfo when it has none or an unknown one)
// into local clock time, clips them to from..to and returns null when they do not overlap it. All-day events
// come as midnight dates; their Start/End stay as they are and are taken as local dates.
public static class CalendarItemService
{
    public static CalendarItemTimes? GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToLocal(item, item.Start, timeZone);
        var end = ToLocal(item, item.End, timeZone);
        if (end <= from || start >= to)
            return null;
        return new CalendarItemTimes { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
    }

    private static DateTime ToLocal(Office365CalendarItem item, Office365DateTimeTimeZone time, TimeZoneInfo timeZone)
    {
        if (item.IsAllDay)
            return time.DateTime;
        if (time.TimeZone == null || !TimeZoneInfo.TryFindSystemTimeZoneById(time.TimeZone, out var itemZone))
            itemZone = timeZone;
        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), itemZone, TimeZoneInfo.Local);
    }
}

public class DataAccessApi
{
    private static readonly HttpClient Http = new();
    private static readonly string BaseUrl =
        (Environment.GetEnvironmentVariable("GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

    public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
    {
        var calendars = new List<Office365CalendarData>();
        await foreach (var calendar in GetPages(accessToken, $"{BaseUrl}/me/calendars").ConfigureAwait(false))
        {
            calendars.Add(new Office365CalendarData
            {
                Id = (string)calendar["id"]!,
                Name = (string?)calendar["name"],
                Color = string.IsNullOrEmpty((string?)calendar["hexColor"]) ? null : (string?)calendar["hexColor"],
                IsDefault = (bool?)calendar["isDefaultCalendar"] ?? false
            });
        }
        return calendars.ToArray();
    }

    public async IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(
        string accessToken, string calendarId, DateTime from, DateTime to)
    {
        var url = $"{BaseUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                  $"?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}" +
                  $"&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        await foreach (var item in GetPages(accessToken, url).ConfigureAwait(false))
            yield return item.Deserialize<Office365CalendarItem>(JsonSerializerOptions.Web)!;
    }

    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        var answer = await Get(accessToken, $"{BaseUrl}/me/mailboxSettings/timeZone").ConfigureAwait(false);
        return new Office365TimeZone { TimeZone = (string)answer["value"]! };
    }

    private static async IAsyncEnumerable<JsonNode> GetPages(string accessToken, string? url)
    {
        while (url != null)
        {
            var page = await Get(accessToken, url).ConfigureAwait(false);
            foreach (var item in page["value"]!.AsArray())
                yield return item!;
            url = (string?)page["@odata.nextLink"];
        }
    }

    private static async Task<JsonNode> Get(string accessToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("Prefer", "outlook.timezone=\"UTC\"");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? message;
            try { message = (string?)JsonNode.Parse(body)?["error"]?["message"]; }
            catch (JsonException) { message = null; }
            throw new HttpRequestException(
                $"Graph request failed: {(int)response.StatusCode} {response.StatusCode}: {message ?? body}",
                null, response.StatusCode);
        }
        return JsonNode.Parse(body)!;
    }
}
