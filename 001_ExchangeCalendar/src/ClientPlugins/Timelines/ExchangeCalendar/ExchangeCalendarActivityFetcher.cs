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
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher :  IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalenderService;
    private readonly IPE iIpe;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalenderService = office365CalenderService;
        this.iIpe = iIpe;
        this.globalAppSettings = globalAppSettings;
    }


    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        Office365Credentials? office365Credentials = new()
        {
            ClientId = globalAppSettings.CalendarApp.ClientId,
            Scope = globalAppSettings.CalendarApp.Scope,
        };
        DayStartShift dayStartShift = new DayStartShift(TimeSpan.Zero);

        foreach (Activity? activity in office365CalenderService
            .GetActivitysForDayRange(
                startDate,
                endDate,
                dayStartShift,
                office365Credentials,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline))
            .OrderBy(a => a.EndTime))
        {
            yield return activity;
        }
    }
}
