/*
 * Loads Google Calendar events for the day view on a thread-pool work item and reports each
 * timeline through its own onLoadComplete call. For each timeline key it asks
 * GoogleCalendarImporter for events between fromLocalTime and toLocalTime, wraps them in a
 * DayViewLoadResult with no folders, and passes a one-entry dictionary to the callback. The
 * dictionary's timestamp values are not read. A failure for one timeline is reported for that
 * timeline alone, and the loop goes on.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;

		public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, 
			GoogleCalendarImporter googleCalendarImporter)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, 
			DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timelineWithTimestamp in timelinesWithTimestamps.Keys)
					{
						try
						{
							// The value selector runs inside ToDictionary, so an exception from
							// GetEvents is thrown before onLoadComplete is called and is handled
							// by the catch below.
							onLoadComplete(new[] { timelineWithTimestamp }
									.ToDictionary(a => a,
										_ =>
										{
											var activities = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timelineWithTimestamp).TimelineKey,
												() => timelineEntityFactory.Create<Group>(timelineWithTimestamp),
												() => timelineEntityFactory.Create<Activity>(timelineWithTimestamp),
												((GoogleCalendarTimeline)timelineWithTimestamp).CalendarsToShow,
												fromLocalTime,
												toLocalTime);

											return new DayViewLoadResult(activities, new Folder[] { }, null);
										}),
								null);
						}
						catch (Exception e)
						{
							onLoadComplete(new[] { timelineWithTimestamp }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
						}
					}
				}
				catch (Exception e)
				{
					// Reports every timeline with a null result, including any already passed to
					// the callback.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
				}
			});
		}
	}
}
