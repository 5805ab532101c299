/*
 * Registers the Exchange calendar integration with the host, all inside the constructor, using
 * injected services. It first builds a timeline type that allows multiple instances. It then
 * registers a factory for ExchangeCalendarTimeline objects and one for SingleGroupActivity
 * entities. After that, it registers the day view loader, the add-timeline wizard view model
 * factory and the activity fetcher under the source type name. Finally, it registers the source
 * type itself with its display name, help topic, icon and description.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using System;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string Name = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
        )
    {
        // The display name is a lambda, so the translation is looked up whenever it is needed
        // rather than once here.
        var timelineType = new TimelineType(
                    pluginContext.Spec,
                    name: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    getDefaultDisplayName: () => translator.GetTranslation("Exchange"))
                .WithAllowMultipleInstances(true);

        // Each created timeline shares the one timelineType instance and takes its default display
        // name from that type's translated name.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(
                timelineType: timelineType,
                typeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                genericTypeName: "Exchange",
                getDefaultDisplayName: t => t.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Entities of this timeline are SingleGroupActivity, matching the single group the
        // importer assigns to each activity.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        // Loader, wizard factory and fetcher are all keyed by the same source type name as the
        // SourceType registered below.
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        // Source type and timeline type use the same name string, and maxTimelineCount is set to 4
        // for this source.
        sourceTypeRegistry.RegisterSourceType(new SourceType(
            name: ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            getAddTimelineDisplayName: () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddTimeline.DisplayName"),
            maxTimelineCount: 4)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Images/Exchange-32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description3")));
    }
}
