using Finkit.ManicTime.Client.Main.Api;
using Finkit.ManicTime.Client.Main.Framework;
using Finkit.ManicTime.Client.Main.Framework.Layouts;
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(StringLookup.LookupString(5711));
            set => Properties[StringLookup.LookupString(5996)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(StringLookup.LookupString(6104));
            set => Properties[StringLookup.LookupString(6128)] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName,
            string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(
            timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {

        }
    }
}
