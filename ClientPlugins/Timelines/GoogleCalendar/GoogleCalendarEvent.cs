/*
 * Holds Google calendar results as plain data: each group carries one calendar's title, id, color
 * as an integer and its events, each with summary, location, description, all-day flag and
 * DateTimeOffset times.
 */
using System;

namespace ManicTime.GoogleCalendar
{
    public class GoogleCalendarEventGroup
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public int Color { get; set; }
        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
