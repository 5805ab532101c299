/*
 * Reads calendar lists and events from the Google Calendar REST API using OAuth tokens stored per
 * key in a FileDataStore under contentDir. GetCredentialsAsync runs the interactive authorization
 * and stores a token under secretId; every data call later loads the token under timelineKey, so
 * the two keys must be the same value. GetCalendarEvents fetches the calendar list, keeps the
 * requested ids and downloads each calendar's events, and GetItems follows nextPageToken until no
 * page remains. client_secret.json in contentDir is needed both to authorize and to refresh a
 * stale token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    /// <summary>
    /// Read-only scope: the service only lists calendars and events.
    /// </summary>
    private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };
    /// <summary>
    /// Read once per process; setting GOOGLE_CALENDAR_URL redirects every request to another base
    /// address.
    /// </summary>
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3";
    /// <summary>
    /// One HttpClient shared by all instances, so connections are reused across calls.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly string contentDir;
    private readonly FileDataStore dataStore;

    public GoogleCalendarService(string contentDir)
    {
        this.contentDir = contentDir;
        // true makes FileDataStore use contentDir as a full path instead of a folder under the
        // user's application data.
        dataStore = new FileDataStore(contentDir, true);
    }

    public Task<UserCredential> GetCredentialsAsync(string secretId, CancellationToken ct)
    {
        return GoogleWebAuthorizationBroker.AuthorizeAsync(LoadClientSecrets(), Scopes, secretId, ct, dataStore);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        // Fields missing from an entry become null, since casting a null JsonNode to string yields
        // null.
        return (await GetItems(timelineKey, "/users/me/calendarList"))
            .Select(calendar => new GoogleCalendarListItem
            {
                Id = (string)calendar["id"],
                Title = (string)calendar["summary"],
                Color = (string)calendar["backgroundColor"]
            })
            .ToArray();
    }

    public async Task<IEnumerable<GoogleCalendarEventGroup>> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        var groups = new List<GoogleCalendarEventGroup>();
        // Requested ids not in the user's calendar list are skipped without error.
        foreach (var calendar in (await GetCalendarList(timelineKey)).Where(c => calendarIds.Contains(c.Id)))
        {
            var events = await GetItems(timelineKey,
                $"/calendars/{Uri.EscapeDataString(calendar.Id)}/events?timeMin={ToRfc3339(from)}&timeMax={ToRfc3339(to)}&singleEvents=true");
            groups.Add(new GoogleCalendarEventGroup
            {
                Title = calendar.Title,
                Id = calendar.Id,
                Color = Convert.ToInt32(calendar.Color?.TrimStart('#'), 16),
                CalendarEvents = events.Select(calendarEvent => new GoogleCalendarEvent
                {
                    Id = (string)calendarEvent["id"],
                    Summary = (string)calendarEvent["summary"],
                    Location = (string)calendarEvent["location"],
                    Description = (string)calendarEvent["description"],
                    IsAllDay = calendarEvent["start"]["date"] != null,
                    StartTime = ParseTime(calendarEvent["start"]),
                    EndTime = ParseTime(calendarEvent["end"])
                }).ToArray()
            });
        }
        return groups;
    }

    private async Task<List<JsonNode>> GetItems(string timelineKey, string pathAndQuery)
    {
        // The token is fetched once and reused for every page of this listing.
        var accessToken = await GetAccessToken(timelineKey);
        var items = new List<JsonNode>();
        string pageToken = null;
        do
        {
            // The page token joins with & when the path already has a query, as the events paths
            // do, and with ? otherwise, as for the calendar list.
            var url = BaseUrl + pathAndQuery + (pageToken == null
                ? ""
                : (pathAndQuery.Contains('?') ? "&" : "?") + "pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A JSON error body contributes its error.message; any other body is put into the
                // exception text as is.
                var message = body.TrimStart().StartsWith("{") ? (string)JsonNode.Parse(body)["error"]?["message"] : null;
                throw new GoogleApiException("calendar", $"{(int)response.StatusCode} {response.ReasonPhrase}: {message ?? body}")
                {
                    HttpStatusCode = response.StatusCode
                };
            }
            var page = JsonNode.Parse(body);
            // A page without items adds nothing but may still carry a next page token.
            items.AddRange(page["items"]?.AsArray() ?? new JsonArray());
            pageToken = (string)page["nextPageToken"];
        } while (pageToken != null);
        return items;
    }

    private async Task<string> GetAccessToken(string timelineKey)
    {
        // A missing token means GetCredentialsAsync never stored one under this key.
        var token = await dataStore.GetAsync<TokenResponse>(timelineKey)
            ?? throw new InvalidOperationException($"No Google authorization is stored for timeline {timelineKey}.");
        // A fresh token is returned directly; otherwise the flow below refreshes it.
        if (!token.IsStale)
            return token.AccessToken;
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = LoadClientSecrets(),
            Scopes = Scopes,
            DataStore = dataStore
        });
        // Refreshes with the stored refresh token, and the flow's DataStore saves the new token
        // under the same key.
        return await new UserCredential(flow, timelineKey, token).GetAccessTokenForRequestAsync();
    }

    private ClientSecrets LoadClientSecrets()
    {
        var path = Path.Combine(contentDir, "client_secret.json");
        if (!File.Exists(path))
            throw new FileNotFoundException($"Google client secrets are missing: put the OAuth client's client_secret.json into {contentDir}.", path);
        return GoogleClientSecrets.FromFile(path).Secrets;
    }

    private static string ToRfc3339(DateTime time)
    {
        // new DateTimeOffset uses the local offset for Local or Unspecified kinds and zero for
        // Utc; escaping turns the offset's + and : into %2B and %3A so the query keeps them.
        return Uri.EscapeDataString(new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture));
    }

    private static DateTimeOffset ParseTime(JsonNode time)
    {
        // All-day dates become local midnight, while timed values are parsed with their own offset
        // and converted to local time.
        return time["date"] != null
            ? new DateTimeOffset(DateTime.ParseExact((string)time["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture))
            : DateTimeOffset.Parse((string)time["dateTime"], CultureInfo.InvariantCulture).ToLocalTime();
    }
}
