/*
 * Loads calendar events for the day view on a background work item and reports them through a
 * callback. BeginLoad returns at once. The worker applies credentials from the first timeline and
 * fetches events for the requested local range using the current day start shift. It then hands
 * the same activity array to every timeline it was given, and reports any failure through the same
 * callback instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    Office365Credentials credentials,
    Office365CalendarService office365CalendarService,
    IPE ipe,
    GlobalAppSettings globalAppSettings) : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory = timelineEntityFactory;
    private readonly Office365CalendarService office365CalendarService = office365CalendarService;
    private readonly Office365Credentials credentials = credentials;
    private readonly IPE ipe = ipe;
    private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // onLoadComplete is invoked on the worker thread, not on the caller's thread, on both the
        // success and the failure path.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                // Only the first key is fetched. With an empty dictionary, First throws, and the
                // catch reports an empty result together with that exception.
                Timeline timeline = timelinesWithTimestamps.Keys.First();

                var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                if (exchangeTimeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                Activity[] activities = ExchangeCalendarImporter.GetEvents(
                    exchangeTimeline,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    fromLocalTime,
                    toLocalTime,
                    office365CalendarService,
                    ipe.DOrNull,
                    globalAppSettings.GetSnapshot().GetDayStartShift());

                // Every key gets a result that holds the same activities array, an empty
                // collection and null.
                onLoadComplete(
                    timelinesWithTimestamps.Keys.ToDictionary(
                        a => a,
                        a => new DayViewLoadResult(activities, [], null)),
                    null);
            }
            catch (Exception ex)
            {
                // Mapping every key to null lets the callback still see each requested timeline
                // alongside the caught exception.
                onLoadComplete(
                    timelinesWithTimestamps.Keys.ToDictionary(
                        a => a,
                        a => (DayViewLoadResult?)null),
                    ex);
            }
        });
    }
}
