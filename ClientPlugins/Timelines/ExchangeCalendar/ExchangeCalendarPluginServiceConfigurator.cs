/*
 * Registers the Exchange calendar plugin's types with the dependency injection container. Every
 * type except the add-source wizard view model is a singleton, so authentication, credentials,
 * calendar service and fetcher each share one instance per container.
 */
using System.Runtime.CompilerServices;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();

        // Transient, so each resolution of this view model yields a fresh instance with no state
        // left from an earlier one.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
    }
}
