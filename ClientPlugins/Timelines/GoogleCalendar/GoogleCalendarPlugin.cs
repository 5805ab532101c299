/*
 * Registers the Google Calendar timeline and source with the host registries, all from the
 * constructor. It defines one timeline type, which allows multiple instances, and a factory that
 * builds a GoogleCalendarTimeline on that type. It also wires the day view loader, the
 * add-timeline wizard factory and the activity fetcher under the source name. Finally it registers
 * a source type capped at four timelines, with a help topic.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source and timeline names share the same string. Each registry lookup is keyed by one of
    /// these constants.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The default display name is translated through the delegate when requested, not fixed at
        // registration.
        var timelineType = new TimelineType(
                    pluginContext.Spec,
                    name: TimelineTypeName,
                    getDefaultDisplayName: () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances(true);

        // The factory runs for each new timeline and passes the same shared timelineType to every
        // instance.
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () => new GoogleCalendarTimeline(
                timelineType: timelineType,
                typeName: TimelineTypeName,
                genericTypeName: "Customizable.Main.CalendarTimeline",
                getDefaultDisplayName: t => t.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(timelineType);

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        // The source's display name comes from the same translation key as the timeline's default
        // name.
        sourceTypeRegistry.RegisterSourceType(new SourceType(
            name: SourceTypeName,
            getAddTimelineDisplayName: () => translator.GetTranslation(NameTranslationKey),
            maxTimelineCount: 4)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
    }
}
