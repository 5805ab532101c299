/*
 * Loads Outlook calendar events for the day view on a worker thread and passes each timeline's
 * result to the callback. BeginLoad returns at once after queuing the work. The callback may run
 * once for each timeline, on the worker thread, with a dictionary that holds only that timeline.
 * If a timeline fails, the error is logged and that timeline is reported with a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// Runs later on a thread-pool thread, so onLoadComplete is not called on the caller's
			// thread.
			void LoadAsync()
			{
				try
				{
					foreach (Timeline timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							OutlookCalendarTimeline outlookTimeline = (OutlookCalendarTimeline)timeline;
							// The settings snapshot is read again for each timeline, not once for
							// the whole load.
							DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

							Activity[] events = OutlookCalendarImporter.GetEvents(
								outlookTimeline.OutlookCalendars,
								outlookTimeline.UseCategories,
								getNewGroup: () => timelineEntityFactory.Create<Group>(timeline),
								getNewActivity: () => timelineEntityFactory.Create<Activity>(timeline),
								from: fromLocalTime,
								to: toLocalTime,
								dayStartShift: dayStartShift
							);

							// The result carries the events and an empty folder array.
							DayViewLoadResult dayViewLoadResult = new DayViewLoadResult(
								events,
								new Folder[0],
								null
							);

							onLoadComplete(
								new[] { timeline }.ToDictionary(t => t, _ => dayViewLoadResult),
								null
							);
						}
						catch (Exception exception)
						{
							// A failure on one timeline is caught here, so the loop goes on with
							// the remaining timelines.
							ApplicationLog.WriteError(exception);
							onLoadComplete(
								new[] { timeline }.ToDictionary(t => t, _ => (DayViewLoadResult)null),
								exception
							);
						}
					}
				}
				catch (Exception exception)
				{
					// Catches errors outside the per-timeline handling and reports every requested
					// timeline with a null result and the exception.
					ApplicationLog.WriteError(exception);
					onLoadComplete(
						timelinesWithTimestamps.Keys.ToDictionary(
							t => t, _ => (DayViewLoadResult)null
						),
						exception
					);
				}
			}

			ThreadHelper.QueueUserWorkItem(LoadAsync);
		}
	}
}
