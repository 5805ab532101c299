// Stand-in for the desktop client (the host): registers the host services the parts ask for, runs every
// IServiceConfigurator with its own PluginContext, creates every [Plugin] class and keeps what they register.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Common.O.UserSettings;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

public class PluginHost : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory, ITimelineFactory, ITranslator
{
    public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
    public List<TimelineType> TimelineTypes { get; } = new();
    public Dictionary<string, List<Delegate>> EntityFactories { get; } = new();
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
    public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
    public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
    public List<SourceType> SourceTypes { get; } = new();
    public List<object> Plugins { get; } = new();
    public IServiceProvider Services { get; private set; }
    public string DataDir { get; }

    private PluginHost(string dataDir) => DataDir = dataDir;

    /// <summary>The host's start; commandArgs are the arguments of an mtc command, if one runs.</summary>
    public static PluginHost Start(string dataDir, string[] commandArgs = null)
    {
        var host = new PluginHost(dataDir);
        Directory.CreateDirectory(Path.Combine(dataDir, "Logs"));
        ApplicationLog.LogFilePath = Path.Combine(dataDir, "Logs", "host.log");

        var services = new ServiceCollection();
        services.AddSingleton<ITimelineTypeRegistry>(host);
        services.AddSingleton<ISourceTypeRegistry>(host);
        services.AddSingleton<ITimelineEntityFactory>(host);
        services.AddSingleton<ITimelineFactory>(host);
        services.AddSingleton<ITranslator>(host);
        services.AddSingleton(new GlobalAppSettings(dataDir));
        services.AddSingleton<IPE, PlainPE>();
        services.AddSingleton<TimelinesMessageClient>();
        services.AddTransient<MessageClient>();
        services.AddSingleton(new CommandExecutionContext(dataDir, commandArgs ?? []));
        services.AddSingleton<IDatabaseEncryptionService, SqliteDatabaseEncryptionService>();
        services.AddSingleton<SettingsFileUpdater>();
        services.AddSingleton<ScreenshotStorageService>();

        var types = LoadableTypes(typeof(ExchangeCalendarPlugin).Assembly);
        var contexts = new Dictionary<string, PluginContext>();
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var context = contexts[type.Namespace!] = CreateContext(dataDir, type.Namespace!);
            var configurator = type.GetConstructor([typeof(PluginContext)]) is { } withContext
                ? withContext.Invoke([context])
                : Activator.CreateInstance(type);
            ((IServiceConfigurator)configurator!).ConfigureServices(services);
        }

        host.Services = services.BuildServiceProvider();

        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            var context = contexts.GetValueOrDefault(type.Namespace!) ?? CreateContext(dataDir, type.Namespace!);
            var constructor = type.GetConstructors().Single();
            var arguments = constructor.GetParameters().Select(p => host.Resolve(p.ParameterType, context)).ToArray();
            host.Plugins.Add(constructor.Invoke(arguments));
        }

        return host;
    }

    /// <summary>Views derive from WPF types, which do not load here; every other type does.</summary>
    public static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray()!;
        }
    }

    private static PluginContext CreateContext(string dataDir, string name)
    {
        var contentDir = Path.Combine(dataDir, "Plugins", name);
        Directory.CreateDirectory(contentDir);
        return new PluginContext(name, AppContext.BaseDirectory, contentDir);
    }

    private object Resolve(Type type, PluginContext context)
    {
        if (type == typeof(PluginContext))
            return context;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
        {
            var target = type.GetGenericArguments()[0];
            var getService = Expression.Call(Expression.Constant(Services), typeof(IServiceProvider).GetMethod(nameof(IServiceProvider.GetService))!, Expression.Constant(target));
            return Expression.Lambda(type, Expression.Convert(getService, target)).Compile();
        }
        return Services.GetRequiredService(type);
    }

    /// <summary>Creates the timeline of the file's "type" through its registered factory and fills its properties.</summary>
    public Timeline LoadTimeline(string path)
    {
        var document = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        var timeline = TimelineFactories[document.GetProperty("type").GetString()!]();
        foreach (var property in document.GetProperty("properties").EnumerateObject())
        {
            var clrProperty = timeline.GetType().GetProperty(property.Name);
            if (clrProperty is { CanWrite: true })
                clrProperty.SetValue(timeline, property.Value.Deserialize(clrProperty.PropertyType));
            else
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value;
        }
        return timeline;
    }

    public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => TimelineFactories[timelineTypeName] = factory;

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory)
    {
        if (!EntityFactories.TryGetValue(timelineTypeName, out var factories))
            EntityFactories[timelineTypeName] = factories = new List<Delegate>();
        factories.Add(factory);
    }

    public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

    public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

    public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel) => AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

    public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

    /// <summary>An entity from the factory that the timeline's type registered for it, else a plain one.</summary>
    public T Create<T>(Timeline timeline)
    {
        var factory = EntityFactories.GetValueOrDefault(timeline.TypeName)?.FirstOrDefault(f => typeof(T).IsAssignableFrom(f.Method.ReturnType));
        return factory != null ? (T)factory.DynamicInvoke()! : Activator.CreateInstance<T>();
    }

    public Timeline Create(string timelineTypeName, string genericTypeName) => TimelineFactories[timelineTypeName]();

    public string GetTranslation(string key) => key;
}
