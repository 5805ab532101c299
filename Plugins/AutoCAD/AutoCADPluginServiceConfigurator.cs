/*
 * Registers AutoCADRetriever as the IDocumentRetreiver implementation in the dependency injection
 * container.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD;

public class AutoCADPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // AddSingleton makes every resolution share one retriever instance.
        services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
    }
}
