/*
 * Turns calendar entries into ManicTime activities for a requested range, using one of two
 * sources. GetEvents tries stored legacy credentials first. When both the password and username
 * properties exist, it fetches Exchange web service items and maps them all into one red
 * "Exchange" group. Otherwise, if the timeline holds an access token, it loads the selected Office
 * 365 calendars and the mailbox time zone, then maps each calendar's items into either one global
 * group or one group per calendar. In both paths, all-day entries are kept only when they start at
 * the shifted day start, and they then cover the whole range as inactive activities.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{

    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Legacy credentials take precedence over an access token, and the stored password is
        // passed through decryptPassword just before the service call.
        if (timeline.Properties.TryGetValue("PropName_Authentication_Password", out var passwordObj))
        {
            if (timeline.Properties.TryGetValue("PropName_Api_Username", out var usernameObj))
            {
                var calendarItems = ExchangeCalendarService.GetCalendarItems(
                    username: (string)usernameObj,
                    password: decryptPassword((string)passwordObj),
                    from: from,
                    to: to);

                return GetEvents(
                    getNewActivity,
                    getNewGroup,
                    calendarItems.ToArray(),
                    from,
                    to,
                    dayStartShift);
            }
        }

        // Reached when either legacy property is missing; if there is also no token, the method
        // throws below.
        if (timeline.AccessToken is not null)
        {
            // The query window is one day wider on each side than from/to; the private overload
            // later drops non-all-day items for which CalendarItemService.GetTimes, given the
            // shifted range, returns null. Result blocks the calling thread until the asynchronous
            // calls finish.
            var calendarsWithItems = office365CalendarService
                .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                .ToArrayAsync().Result;

            var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

            // The last argument is true when no calendars are selected, which sends every item
            // into the single global Exchange group instead of a group per calendar.
            return GetEvents(
                getNewActivity,
                getNewGroup,
                calendarsWithItems,
                from,
                to,
                dayStartShift,
                timezoneSetting,
                timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Thrown when neither complete legacy credentials nor an access token are present.
        throw new Exception("Old sign-in credentials not found.");
    }

    /// <summary>
    /// Maps Office 365 items to activities; FindSystemTimeZoneById throws TimeZoneNotFoundException
    /// if the mailbox time zone id is unknown on this machine.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] calendarsWithItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timeZone,
        bool setGroupToCalendarName)
    {
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
        var result = new List<Activity>();

        for (var calendarIndex = 0; calendarIndex < calendarsWithItems.Length; calendarIndex++)
        {
            var calendarWithItem = calendarsWithItems[calendarIndex];

            var group =
                //User wanted to have a single timeline, so we need to make it global
                setGroupToCalendarName
                ? getNewGroup().FillGlobalGroupInfo()
                // When having multiple timelines, each of them will have a corresponding
                // group, so we don't need global mode
                : getNewGroup().FillGroupInfo(
                    calendarWithItem.CalendarData.Name,
                    calendarWithItem.CalendarData.Color);

            var items = calendarWithItem.Items;

            for (var itemIndex = 0; itemIndex < items.Length; itemIndex++)
            {
                var item = items[itemIndex];
                // Compares the raw item start with from after GetShiftedTime applies
                // dayStartShift, so only all-day items starting exactly at the shifted start of
                // the requested day are kept.
                if (item.IsAllDay &&
                    from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }
                // The mailbox time zone and the shifted range go to GetTimes; for all-day items
                // its result is not used.
                var startEnd = CalendarItemService.GetTimes(item, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                if (!item.IsAllDay
                    && startEnd == null)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = item.Id;
                // Subject, then the location in brackets and the categories in parentheses when
                // present, e.g. "Standup [Room 2] (Work, Team)".
                activity.DisplayName = item.Subject +
                    (!string.IsNullOrEmpty(item.Location?.DisplayName)
                        ? $" [{item.Location.DisplayName}]"
                        : "") +
                    (item.Categories is not null && item.Categories.Count > 0
                        ? $" ({string.Join(", ", item.Categories)})"
                        : "");

                // One group instance is shared by all items of the current calendar.
                activity.Group = group;
                var subject = item.Subject;
                // Details and tooltip get both the decorated display name and the bare subject.
                activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);

                // All-day items span the whole unshifted from–to range and are marked inactive.
                if (item.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    activity.StartTime = startEnd.StartTime;
                    activity.EndTime = startEnd.EndTime;
                }

                activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);
                result.Add(activity);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Fixed name, source id and color make every calendar and every loaded day resolve to the same
    /// group.
    /// </summary>
    private static Group FillGlobalGroupInfo(this Group group)
    {
        //This group should be on global level. We need to make sure that:
        // - group is not cut in half when we switch days and scroll back
        // - another group with same name is not created
        group.DisplayName = "Exchange";
        group.SourceId = "Exchange";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(255, 0, 0); //red

        return group;
    }

    /// <summary>
    /// The calendar name serves as display name, display key and source id; a null color falls back
    /// to red, and any other value goes through ColorHelper.ToRgb.
    /// </summary>
    private static Group FillGroupInfo(
        this Group group,
        string name,
        string? color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        group.Color = color != null
            ? ColorHelper.ToRgb(color)
            : ColorHelper.RgbValuesToColor(255, 0, 0); //red
        group.SourceId = name;

        return group;
    }

    /// <summary>
    /// Maps legacy web service items into one group created here and shared by all of them, with
    /// the same values FillGlobalGroupInfo sets.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] rawCalendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var result = new List<Activity>();

        var group = getNewGroup();
        group.DisplayName = "Exchange";
        group.SourceId = "Exchange";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(255, 0, 0); //red

        for (var eventIndex = 0; eventIndex < rawCalendarItems.Length; eventIndex++)
        {
            var rawEvent = rawCalendarItems[eventIndex];
            // Start is converted with ToClockLocalTime before it is compared with the shifted day
            // start.
            if (rawEvent.IsAllDayEvent &&
                from.GetShiftedTime(dayStartShift) != rawEvent.Start.ToClockLocalTime())
            {
                continue;
            }

            var activity = getNewActivity();
            // The Exchange item id becomes the activity's source id.
            activity.SourceId = rawEvent.ItemId.Id;
            activity.DisplayName = rawEvent.Subject +
                               (!string.IsNullOrEmpty(rawEvent.Location)
                                   ? $" [{rawEvent.Location}]"
                                   : "") +
                               (rawEvent.Categories is null or { Length: 0 }
                                   ? ""
                                   : $" ({string.Join(", ", rawEvent.Categories)})");
            activity.Group = group;
            var subject = rawEvent.Subject;
            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);

            if (rawEvent.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.IsActive = false;
                activity.EndTime = to;
            }
            else
            {
                //If there is a day start shift set and the event is just before the day start
                // it should be moved to the beginning of the day.
                activity.StartTime = from > rawEvent.Start.ToClockLocalTime() ? from : rawEvent.Start.ToClockLocalTime();
                // End is clipped to the range the same way; e.g. an event from 23:30 to 01:00,
                // with to at 00:00, ends at 00:00.
                activity.EndTime = to < rawEvent.End.ToClockLocalTime() ? to : rawEvent.End.ToClockLocalTime();
            }

            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);
            result.Add(activity);
        }

        return result.ToArray();
    }
}
