/*
 * Registers the Outlook calendar with the host as both a timeline type and a source type, with all
 * work done in the constructor from injected services. One TimelineType instance backs both the
 * factory that creates timelines and the registered timeline type. Under SourceTypeName it
 * registers the day view loader, the factory for the add-timeline wizard page and the activity
 * fetcher, then the source type itself. Both type names hold the same string, so lookups by either
 * reach these registrations.
 */
using System;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translation is looked up each time it is asked
            // for; several timelines of this type may exist.
            var timelineType = new TimelineType(
                        pluginContext.Spec,
                        name: TimelineTypeName,
                        getDefaultDisplayName: () => translator.GetTranslation(NameTranslationKey))
                    .WithAllowMultipleInstances(true);

            // Each call builds a new timeline that shares the single timelineType created above.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(
                    timelineType: timelineType,
                    typeName: TimelineTypeName,
                    genericTypeName: "Customizable.Main.CalendarTimeline",
                    getDefaultDisplayName: t => t.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            // Registered last, after its loader, wizard factory and fetcher are in place; 4 is
            // passed as maxTimelineCount.
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                name: SourceTypeName,
                getAddTimelineDisplayName: () => translator.GetTranslation(NameTranslationKey),
                maxTimelineCount: 4));
        }
    }
}
