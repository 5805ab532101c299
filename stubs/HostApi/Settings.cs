// Stand-in for the host's settings, day-start shift and plugin-loading API.
using System.Text.Json;
using System.Text.Json.Nodes;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Time
{
    public readonly struct DayStartShift(TimeSpan shift)
    {
        public TimeSpan Shift => shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        DayStartShift GetDayStartShift();
        string DataDir();
        string LogsDir();
    }

    /// <summary>Settings of the data folder: settings.json, a flat object of setting keys and values.</summary>
    public class GlobalAppSettings(string dataDir)
    {
        public string SettingsFilePath => Path.Combine(dataDir, "settings.json");

        public IGlobalAppSettingsSnapshot GetSnapshot() =>
            new Snapshot(dataDir, File.Exists(SettingsFilePath) ? JsonNode.Parse(File.ReadAllText(SettingsFilePath))!.AsObject() : new JsonObject());

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onUpdated) => new Subscription();

        private sealed class Subscription : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private sealed class Snapshot(string dataDir, JsonObject values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values[key] is { } value ? value.Deserialize<T>() : default;

            public DayStartShift GetDayStartShift() => new(TimeSpan.FromHours(Get<double?>(SettingsKeys.DayStartShiftHours) ?? 0));

            public string DataDir() => dataDir;

            public string LogsDir() => Path.Combine(dataDir, "Logs");
        }
    }

    public static class SettingsKeys
    {
        public const string DayStartShiftHours = "DayStartShiftHours";

        public static class GlobalPlugins
        {
            public static class Title
            {
                public const string JumpListRecentFilesEnabled = "GlobalPlugins.Title.JumpListRecentFilesEnabled";
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec => spec;
        public string AssemblyDir => assemblyDir;
        public string ContentDir => contentDir;
    }
}

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}
