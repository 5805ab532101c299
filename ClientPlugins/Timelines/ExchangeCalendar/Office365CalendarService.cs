/*
 * Reads Office 365 calendars, their items and the time zone setting through the data access API,
 * using the access token held in the shared credentials object. Each public method first calls
 * EnsureAuthenticatedAsync, which renews the token when it is close to expiry. When a timeline is
 * passed in, the renewed token data is copied into that timeline, which is then saved through the
 * timelines message client. The timeline's new timestamp from that save is written back onto it.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Main.Logic;

public class Office365CalendarService
{
    private readonly Office365Authentication _office365Auth;
    /// <summary>
    /// Credentials are read after every authentication step, so all methods rely on them reflecting
    /// the latest token.
    /// </summary>
    private readonly Office365Credentials _credentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials,
                                    Office365Authentication authentication,
                                    TimelinesMessageClient timelinesMessageClient,
                                    DataAccessApi dataAccessApi)
    {
        _credentials = globCredentials;
        _office365Auth = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Items are fetched and yielded one calendar at a time, so a caller that stops enumerating
    /// early skips the remaining requests.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);

        var data = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

        var selectedCalendarIds = timeline?.SelectedCalendars;

        // A timeline with a non-empty SelectedCalendars list filters by those ids. A null timeline
        // or an empty list falls back to only the calendars flagged IsDefault.
        var selectedCalendars = !selectedCalendarIds.IsNullOrEmpty()
            ? data.Where(x => selectedCalendarIds!.Contains(x.Id)).ToList()
            : data.Where(calendar => calendar.IsDefault).ToList();

        foreach (var calendar in selectedCalendars)
        {
            // Each call returns the items between from and to for one calendar, collected into an
            // array before the pair is yielded.
            var items = await _dataAccessApi.GetCalendarItemsForCalendar(_credentials.AccessToken, calendar.Id, from, to).ToArrayAsync();
            yield return new CalendarWithItems(calendar, items);
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

        return calendars;
    }


    /// <summary>
    /// GetCalendars is called without a timeline, so any token renewed here is not saved into a
    /// timeline.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);
        // Calendars with an empty color get the default calendar color instead of a parsed one.
        return calendars.Select(calendar => new Office365CalendarViewModelItem()
        {
            Id = calendar.Id,
            Name = calendar.Name,
            IsChecked = false,

            CalendarColor = ClientColorHelper.FromArgb(calendar.Color.IsNullOrEmpty()
                ? Office365DefaultCalendarColor.Get()
                : ColorHelper.ToArgb(calendar.Color))
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
    }

    private async Task EnsureAuthenticatedAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // refresh token if needed
        var expiresIn = TimeSpan.FromMinutes(20);

        // Renews once fewer than 20 minutes remain. For example, with a token valid until 10:15
        // and the time now 10:00, 10:15 is earlier than 10:20, so it renews.
        if (_credentials.ValidUntilUtc < DateTime.UtcNow.Add(expiresIn))
        {
            // With no serialized token cache, interactive authentication runs. Otherwise a silent
            // refresh is attempted.
            if (_credentials.SerializedTokenCache == null)
            {
                await _office365Auth.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _office365Auth.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            // Only a renewal with a timeline present stores the new token data.
            if (timeline != null)
            {
                SaveTimeline(timeline);
            }
        }
    }

    private void SaveTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
        // Each element of the token cache is cast to int for the timeline's storage.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache!.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        // Save possibly refreshed timestamp (timeline may be changed)
        var response = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        // Keeps the timeline's timestamp in line with the saved copy, so later saves of the same
        // timeline use the current value.
        timeline.Timestamp = response.Timestamp;
    }
}
