/*
 * Registers AcrobatRetreiver as the singleton IDocumentRetreiver in the services collection passed
 * in.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

// Configurator para o Acrobat Reader
// ===================================


namespace Plugins.Acrobat;

public class AcrobatPluginServiceConfigurator : IServiceConfigurator {
public void ConfigureServices(IServiceCollection services) {
// One shared instance, so the retriever's last-title cache persists between calls.
services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
} // ConfigureServices
} // Classe AcrobatPluginServiceConfigurator
