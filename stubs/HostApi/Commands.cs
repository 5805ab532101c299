// Stand-in for the host's command-line framework: commands, their context, arguments, output and results.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Finkit.ManicTime.Shared
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandAttribute(string info, string help, string alias = null, string loadingMessage = null,
        bool cancellable = false, bool hidden = false, Type[] requiredServices = null) : Attribute
    {
        public string Info => info;
        public string Help => help;
        public string LoadingMessage => loadingMessage;
        public bool Cancellable => cancellable;
        public Type[] RequiredServices => requiredServices ?? [];
    }

    public interface ICommand
    {
        CommandResult Execute(string[] args);
    }

    public static class CommandResultStatusCodes
    {
        public const int Success = 0;
        public const int Error = 1;
    }

    public class CommandResult(int statusCode, bool waitForButton)
    {
        public int StatusCode => statusCode;
        public bool WaitForButton => waitForButton;

        public static CommandResult WaitForButtonThenClose(int statusCode) => new(statusCode, true);
        public static CommandResult Close(int statusCode) => new(statusCode, false);
    }

    public static class Output
    {
        public static void WriteLine(string text) => Console.WriteLine(text);
    }

    public static class StartupArguments
    {
        /// <summary>"/x:value" gives "value".</summary>
        public static string GetArgumentValue(string argument) => argument[(argument.IndexOf(':') + 1)..];
    }

    public static class CommonCommandArguments
    {
        public static readonly string[] CommonStartsWithArguments = ["/d:", "/t:", "/w:", "/c:", "/ca:"];
    }

    /// <summary>The databases a command works on: /d: names the data folder, /t: the folder for temporary files,
    /// where each run's temporary database names carry that run's time stamp.</summary>
    public class CommandExecutionContext
    {
        public const string DatabaseFileName = "ManicTimeCore.db";
        public const string ReportsDatabaseFileName = "ManicTimeReports.db";

        public CommandExecutionContext(string defaultDataDirectory, string[] args, CancellationToken cancellationToken = default)
        {
            DatabaseDirectory = Value(args, "/d:") ?? defaultDataDirectory;
            TemporaryDirectory = Value(args, "/t:") ?? DatabaseDirectory;
            CancellationToken = cancellationToken;
            runStamp = DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        private readonly string runStamp;

        public string DatabaseDirectory { get; }
        public string TemporaryDirectory { get; }
        public CancellationToken CancellationToken { get; }
        public string DatabasePath => Path.Combine(DatabaseDirectory, DatabaseFileName);
        public string ReportsDatabasePath => Path.Combine(DatabaseDirectory, ReportsDatabaseFileName);
        public string TemporaryDatabasePath => Path.Combine(TemporaryDirectory, $"{DatabaseFileName}.{runStamp}.old");
        public string TemporaryReportsDatabasePath => Path.Combine(TemporaryDirectory, $"{ReportsDatabaseFileName}.{runStamp}.old");
        public bool DatabaseExists => File.Exists(DatabasePath);
        public bool ReportsDatabaseExists => File.Exists(ReportsDatabasePath);

        private static string Value(string[] args, string prefix) =>
            args.Where(a => a.StartsWith(prefix)).Select(StartupArguments.GetArgumentValue).LastOrDefault();
    }
}

namespace Finkit.ManicTime.Common.Restore
{
    /// <summary>A settings document built by dotted paths.</summary>
    public class DynamicSettings
    {
        private readonly JsonObject root = new();

        public DynamicSettings Update(string path, string value)
        {
            var parts = path.Split('.');
            var node = root;
            foreach (var part in parts[..^1])
                node = (JsonObject)(node[part] ??= new JsonObject());
            node[parts[^1]] = value;
            return this;
        }

        public string SerializeFormatted() => root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}

namespace Finkit.ManicTime.Shared.Screenshots
{
    /// <summary>Backups keep screenshots under "Screenshots/", by their path in the screenshot folder.</summary>
    public static class ArchivedScreenshotExtensions
    {
        private const string Prefix = "Screenshots/";

        public static bool IsArchivedScreenshot(this System.IO.Compression.ZipArchiveEntry entry) =>
            entry.FullName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && entry.Name.Length > 0;

        public static string GetRelativePath(this System.IO.Compression.ZipArchiveEntry entry) => entry.FullName[Prefix.Length..];
    }

    public class ScreenshotStorageConfigurationService
    {
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    public class ScreenshotStorageService
    {
        public string Directory { get; private set; }

        public Task Initialize(string directory, bool create)
        {
            if (create)
                System.IO.Directory.CreateDirectory(directory);
            Directory = directory;
            return Task.CompletedTask;
        }
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Events
{
    public enum ScreenshotDeleteReason
    {
        Restore
    }
}
