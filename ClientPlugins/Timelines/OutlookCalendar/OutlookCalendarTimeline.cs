/*
 * Defines the Outlook calendar timeline, whose settings live in the base Properties bag: a list of
 * chosen calendars and a categories flag.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // When nothing is stored, a new empty list is written back through the setter and
            // returned, so items added to that list are kept in Properties.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ??
                   (OutlookCalendars = new ());
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        public bool UseCategories {
            // Defaults to true and stores that default on the first read.
            get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? (UseCategories = true);
            set => Properties[nameof(UseCategories)] = value;
        }

        public OutlookCalendarTimeline(
            TimelineType timelineType, 
            string typeName, 
            string genericTypeName, 
            Func<Timeline, string> getDefaultDisplayName) : base(
                timelineType,
                typeName,
                genericTypeName,
                getDefaultDisplayName)
        {
        }
    }
}
