/*
 * Defines a timeline type whose group colour and list of calendars are kept in the base timeline's
 * Properties store, each read or written under a key fetched from StringTable.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// The getter falls back to the default int when no value is stored under its key.
        /// </summary>
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(StringTable.GetString(5711));
            set => Properties[StringTable.GetString(5996)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(StringTable.GetString(6104));
            set => Properties[StringTable.GetString(6128)] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName,
            string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(
            timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {

        }
    }
}
