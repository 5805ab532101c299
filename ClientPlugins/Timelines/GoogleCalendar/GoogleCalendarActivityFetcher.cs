/*
 * Supplies activities for a Google Calendar timeline one day at a time. It walks from endDate back
 * to startDate and asks GoogleCalendarImporter for each day's events between that day's shifted
 * start and end times. Events are sorted within each day only, by end time descending, so the days
 * come out newest first. Enumerate is an iterator, so the importer is called only as the caller
 * pulls items, and stopping early skips the older days.
 */
using Finkit.ManicTime.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;
		private readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, 
			GoogleCalendarImporter googleCalendarImporter,
		    GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

			// If startDate is greater than endDate the loop never runs and nothing is yielded;
			// with endDate 12 and startDate 10, days 12, 11 and 10 are fetched in that order.
			for (var i = endDate; i >= startDate; i--)
			{
				var activities = googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey,
				    () => timelineEntityFactory.Create<Group>(timeline),
					() => timelineEntityFactory.Create<Activity>(timeline),
					googleCalendarTimeline.CalendarsToShow,
				    i.AsStartDateTime(dayStartShift),
				    i.AsEndDateTime(dayStartShift));

				foreach (var googleCalendarActivity in activities.OrderByDescending(a => a.EndTime))
				{
					yield return googleCalendarActivity;
				}
			}
		}
	}
}
