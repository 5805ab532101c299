/*
 * Lists Outlook calendar events for a timeline as activities, one day at a time, newest day first.
 * For each day number it converts the day into a start and end time using the day start shift from
 * the global settings. It then asks OutlookCalendarImporter for that window's events, with new
 * groups and activities made by the entity factory for this timeline. Because the method is an
 * iterator, the cast, the settings read and each import run only as the caller enumerates.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
			DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

			// Walks backwards from endDate to startDate inclusive, so endDate 12 and startDate 10
			// query days 12, 11, 10; when startDate is greater than endDate nothing is yielded.
			for (int currentDate = endDate; currentDate >= startDate; currentDate--)
			{
				Activity[] events = OutlookCalendarImporter.GetEvents(
					outlookCalendarTimeline.OutlookCalendars,
					outlookCalendarTimeline.UseCategories,
					getNewGroup: () => timelineEntityFactory.Create<Group>(timeline),
					getNewActivity: () => timelineEntityFactory.Create<Activity>(timeline),
					from: WindowsDayStartShiftHelper.AsStartDateTime(currentDate, dayStartShift),
					to: WindowsDayStartShiftHelper.AsEndDateTime(currentDate, dayStartShift),
					dayStartShift: dayStartShift
				);

				// Within a day, events with later end times come first, so the whole stream runs
				// from newest to oldest.
				foreach (Activity outlookCalendarEvent in events.OrderByDescending(a => a.EndTime))
				{
					yield return outlookCalendarEvent;
				}
			}
		}
	}
}
