// Host stand-in program: starts the parts as the desktop client does, then runs one job and prints its result.
// Data folder (settings.json, plugin content folders, Logs): environment variable HOST_DATA_DIR, default ./host-data.
using System.Reflection;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

var dataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("HOST_DATA_DIR") ?? "host-data");
var verb = args.FirstOrDefault();
var host = PluginHost.Start(dataDir, verb == "mtc" ? args.Skip(2).ToArray() : null);

switch (verb)
{
    case "plugins":
        foreach (var timelineType in host.TimelineTypes)
            Console.WriteLine($"timeline type {timelineType.Name} ({timelineType.GetDefaultDisplayName()})");
        foreach (var sourceType in host.SourceTypes)
            Console.WriteLine($"source type {sourceType.Name}: loader {host.DayViewLoaders.GetValueOrDefault(sourceType.Name)?.GetType().Name}, " +
                              $"fetcher {host.ActivityFetchers.GetValueOrDefault(sourceType.Name)?.GetType().Name}, " +
                              $"wizard {host.AddTimelineViewModelFactories.GetValueOrDefault(sourceType.Name)?.GetType().GetGenericArguments()[0].Name}");
        foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
            Console.WriteLine($"document retriever {retriever.GetType().Name}");
        foreach (var plugin in host.Plugins)
            Console.WriteLine($"plugin {plugin.GetType().Name}");
        return 0;

    case "dayview":
    {
        var timeline = host.LoadTimeline(args[1]);
        var shift = (TimeSpan)host.Services.GetRequiredService<Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings>().GetSnapshot().GetDayStartShift();
        var from = DateTime.Parse(args[2]).Date.Add(shift);
        var to = args.Length > 3 ? DateTime.Parse(args[3]).Date.Add(shift) : from.AddDays(1);
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        host.DayViewLoaders[timeline.SourceTypeName ?? timeline.TypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, to,
            (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
        var (result, exception) = done.Task.Result;
        if (exception != null)
        {
            Console.WriteLine($"error: {exception.GetBaseException().Message}");
            return 1;
        }
        Print(result.Activities);
        return 0;
    }

    case "activities":
    {
        var timeline = host.LoadTimeline(args[1]);
        int Day(string date) => (DateTime.Parse(date).Date - DateTime.UnixEpoch).Days;
        try
        {
            Print(host.ActivityFetchers[timeline.SourceTypeName ?? timeline.TypeName].Enumerate(timeline, Day(args[2]), Day(args[3]), "", DefaultNodeBehavior.Include));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {e.GetBaseException().Message}");
            return 1;
        }
    }

    case "document":
    {
        var application = new ApplicationInfo
        {
            ProcessName = args[1],
            WindowTitle = args[2],
            ProcessId = args.Length > 3 ? int.Parse(args[3]) : Environment.ProcessId,
            ProductMajorPart = args.Length > 4 ? int.Parse(args[4]) : null
        };
        var document = host.Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .Select(r => AskRetriever(r, application))
            .FirstOrDefault(d => d != null);
        Console.WriteLine(document == null ? "no document" : $"{document.DocumentType}: {document.DocumentGroupName} | {document.DocumentName}");
        return 0;
    }

    case "mtc":
    {
        var commandType = PluginHost.LoadableTypes(typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly)
            .FirstOrDefault(t => typeof(ICommand).IsAssignableFrom(t) && string.Equals(t.Name, args[1] + "Command", StringComparison.OrdinalIgnoreCase));
        if (commandType == null)
        {
            Console.WriteLine($"Unknown command: {args[1]}");
            return CommandResultStatusCodes.Error;
        }
        var command = (ICommand)ActivatorUtilities.CreateInstance(host.Services, commandType);
        return command.Execute(args.Skip(2).ToArray()).StatusCode;
    }

    default:
        Console.WriteLine("Usage: host plugins | dayview TIMELINE.json FROM [TO] | activities TIMELINE.json FROMDATE TODATE |\n" +
                          "       document PROCESS \"WINDOW TITLE\" [PROCESSID] [PRODUCTMAJOR] | mtc COMMAND ARGS...");
        return 2;
}

// Like the tracker, a retriever that fails is logged and passed over.
static DocumentInfo AskRetriever(IDocumentRetreiver retriever, ApplicationInfo application)
{
    try
    {
        return retriever.GetDocument(application);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"{retriever.GetType().Name} failed: {e.GetBaseException().Message}");
        return null;
    }
}

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName}  [{activity.Group?.DisplayName}]");
}
