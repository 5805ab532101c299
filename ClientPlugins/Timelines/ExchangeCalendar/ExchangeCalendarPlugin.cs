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
        var timelineType = new TimelineType(
                    pluginContext.Spec,
                    name: "ManicTime/ExchangeCalendar",
                    getDefaultDisplayName: () => translator.GetTranslation("Exchange"))
                .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimelineFactory(
            "ManicTime/ExchangeCalendar",
            () => new ExchangeCalendarTimeline(
                timelineType: timelineType,
                typeName: "ManicTime/ExchangeCalendar",
                genericTypeName: "Exchange",
                getDefaultDisplayName: t => t.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(timelineType);

        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            "ManicTime/ExchangeCalendar",
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader("ManicTime/ExchangeCalendar", loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ManicTime/ExchangeCalendar", createAddExchangeCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher("ManicTime/ExchangeCalendar", exchangeCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(
            name: "ManicTime/ExchangeCalendar",
            getAddTimelineDisplayName: () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddTimeline.DisplayName"),
            maxTimelineCount: 4)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Images/Exchange-32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description3")));
    }
}
