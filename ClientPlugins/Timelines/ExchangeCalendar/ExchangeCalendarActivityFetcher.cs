/*
 * Turns Office 365 calendar events into activities for a timeline, one day at a time. Enumerate
 * first applies the timeline's credentials when it has an access token, and reads the day start
 * shift once. It then calls ExchangeCalendarImporter for each day, between that day's shifted
 * start and end. Since Enumerate is an iterator, nothing runs until the caller starts enumerating,
 * and each day is fetched only when the caller reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher :  IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE ipe;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalendarService,
        IPE ipe,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalendarService = office365CalendarService;
        this.ipe = ipe;
        this.globalAppSettings = globalAppSettings;
    }


    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // The cast throws InvalidCastException for any other timeline type, and this surfaces on
        // the first MoveNext rather than when Enumerate is called.
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        if (exchangeTimeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
        DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        // The range is inclusive: startDate 5 and endDate 7 make three fetches, and a startDate
        // above endDate yields nothing. The EndTime sort applies within each day only, so the
        // order across days comes from this loop.
        for (int date = startDate; date <= endDate; date++)
        foreach (Activity? activity in ExchangeCalendarImporter
            .GetEvents(
                exchangeTimeline,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift),
                office365CalendarService,
                ipe.DOrNull,
                dayStartShift)
            .OrderBy(a => a.EndTime))
        {
            yield return activity;
        }
    }
}
