/*
 * Turns the events of the chosen calendars within a time range into ManicTime activities. The
 * service returns events grouped, and each group becomes one Group made by the caller's factory.
 * Its events become Activities made by the activity factory and linked to that group. All-day
 * events are filtered against the range using the configured day start shift and then stretched
 * over the whole range. Timed events are kept and clipped to the range.
 */
using System;
using System.Linq;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService calendarService;
    private readonly GlobalAppSettings appSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        calendarService = googleCalendarService;
        appSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to
    )
    {
        // Reading Result blocks until the service has fetched every event group. SelectMany then
        // flattens each group's activities into one array.
        return calendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result.SelectMany(eventGroup =>
            {
                Group group = createGroup();
                group.DisplayName = eventGroup.Title;
                group.SourceId = eventGroup.Id;
                group.Color = eventGroup.Color;
                // The display key is copied from the title, so it matches the calendar's display
                // name.
                group.DisplayKey = group.DisplayName;
                // The shift is read from a fresh settings snapshot for each event group.
                DayStartShift dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
                return (eventGroup.CalendarEvents
                    .Where(calendarEvent =>
                    {
                        // Timed events always pass this filter; only all-day events are tested
                        // against the range.
                        if (!calendarEvent.IsAllDay)
                        {
                            return true;
                        }

                        // The comparison is <=, so an all-day event ending exactly at the shifted
                        // start of from's day is dropped.
                        if (calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift))
                        {
                            return false;
                        }

                        // An all-day event is kept only if it starts before the shifted start of
                        // to's day.
                        return calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift);
                    })
                    .Select(calendarEvent =>
                    {
                        string description = calendarEvent.Description;
                        Activity activity = createActivity();
                        // Prefixing the group id keeps activities distinct when two groups hold
                        // the same event id.
                        activity.SourceId = $"{group.GroupId}-{calendarEvent.Id}";
                        // For example, summary "Standup" with location "Room 2" gives "Standup
                        // (Room 2)", while a null or empty location leaves just "Standup".
                        activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : " (" + calendarEvent.Location + ")");
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        activity.Group = group;
                        // All-day events cover the whole requested range and are marked inactive.
                        if (calendarEvent.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the range. For example, with a range of
                            // 9:00 to 17:00, an 8:30 to 9:30 event becomes 9:00 to 9:30.
                            activity.StartTime =
                                from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                            activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                        }

                        return activity;
                    }));
            })
            .ToArray();
    }
}
