using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;

/// <summary>Starts the stand-in servers program on free loopback ports with the tests' data, and points the clients at it.</summary>
public sealed class StandInServers : IDisposable
{
    public const string Data = """
    {
      "graph": {"token": "good-token", "timeZone": "UTC", "calendars": [
        {"id": "cal-work", "name": "Work", "hexColor": "#1E90FF", "isDefaultCalendar": true, "events": [
          {"id": "w0", "subject": "Day before", "start": "2026-03-09T09:00:00", "end": "2026-03-09T10:00:00"},
          {"id": "w1", "subject": "Standup", "location": "Room 1", "categories": ["Team"], "start": "2026-03-10T09:00:00", "end": "2026-03-10T09:30:00"},
          {"id": "w2", "subject": "Holiday", "isAllDay": true, "start": "2026-03-10T00:00:00", "end": "2026-03-11T00:00:00"},
          {"id": "w3", "subject": "Night deploy", "start": "2026-03-10T23:00:00", "end": "2026-03-11T01:00:00"},
          {"id": "w4", "subject": "Day after", "start": "2026-03-11T14:00:00", "end": "2026-03-11T15:00:00"}]},
        {"id": "cal-home", "name": "Home", "hexColor": "#00AA00", "isDefaultCalendar": false, "events": [
          {"id": "h1", "subject": "Dentist", "start": "2026-03-10T16:00:00", "end": "2026-03-10T17:00:00"}]}]},
      "ews": {"username": "old.user", "password": "secret", "items": [
          {"id": "e0", "subject": "Before", "start": "2026-03-09T09:00:00Z", "end": "2026-03-09T10:00:00Z"},
          {"id": "e1", "subject": "Review", "location": "Room 2", "categories": ["Work", "Q1"], "start": "2026-03-10T10:00:00Z", "end": "2026-03-10T11:00:00Z"},
          {"id": "e2", "subject": "Offsite", "isAllDay": true, "start": "2026-03-10T00:00:00Z", "end": "2026-03-11T00:00:00Z"},
          {"id": "e3", "subject": "After", "start": "2026-03-11T09:00:00Z", "end": "2026-03-11T10:00:00Z"}]},
      "google": {"token": "g-token", "calendars": [
        {"id": "primary", "summary": "Me", "backgroundColor": "#9fe1e7", "events": [
          {"id": "g0", "summary": "Outside", "start": "2026-03-09T12:00:00Z", "end": "2026-03-09T13:00:00Z"},
          {"id": "g1", "summary": "Lunch", "location": "Cafe", "start": "2026-03-10T12:00:00Z", "end": "2026-03-10T13:00:00Z"},
          {"id": "g2", "summary": "Late", "start": "2026-03-10T23:30:00Z", "end": "2026-03-11T00:30:00Z"},
          {"id": "g3", "summary": "Trip", "date": "2026-03-10"}]},
        {"id": "other", "summary": "Other", "backgroundColor": "#16a765", "events": [
          {"id": "o1", "summary": "Not asked", "start": "2026-03-10T12:00:00Z", "end": "2026-03-10T13:00:00Z"}]}]},
      "tracker": {"stopwatchRunning": true}
    }
    """;

    public static readonly string RepoRoot = FindRepoRoot();
    private readonly Process process;

    public StandInServers()
    {
        var dir = Directory.CreateTempSubdirectory("standin-").FullName;
        File.WriteAllText(Path.Combine(dir, "data.json"), Data);
        // This is a fixed folder shared by all runs, so the certificate made on the first run is
        // reused and the trust step below usually finds it already installed.
        var certDir = Path.Combine(Path.GetTempPath(), "standin-cert");
        var (httpPort, httpsPort) = (FreePort(), FreePort());
        // Takes the newest Servers.dll under bin, whichever build configuration wrote it; First
        // throws if the servers have not been built.
        var serversDll = Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "Servers", "bin"), "Servers.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var start = new ProcessStartInfo("dotnet", [serversDll, Path.Combine(dir, "data.json"), httpPort.ToString(), httpsPort.ToString()])
        {
            RedirectStandardOutput = true,
            Environment = { ["STANDIN_CERT_DIR"] = certDir }
        };
        process = Process.Start(start)!;
        // If the process exits before printing its Listening line, ReadLine returns null and the
        // loop ends.
        while (process.StandardOutput.ReadLine() is { } line && !line.StartsWith("Listening"))
        {
        }

        // The project's own script makes this machine trust the servers' certificate.
        var pem = Path.Combine(certDir, "standin-cert.pem");
        const string trusted = "/usr/local/share/ca-certificates/standin-servers.crt";
        // The script runs only when the installed copy is missing or differs from the PEM, and
        // WaitForExit holds the tests until it has finished.
        if (!File.Exists(trusted) || File.ReadAllText(trusted) != File.ReadAllText(pem))
            Process.Start("sh", [Path.Combine(RepoRoot, "stubs", "Servers", "trust-cert.sh"), pem])!.WaitForExit();

        // These variables are process-wide; only EWS goes over HTTPS, which is why the certificate
        // has to be trusted.
        Environment.SetEnvironmentVariable("GRAPH_URL", $"http://127.0.0.1:{httpPort}/graph/v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", $"http://127.0.0.1:{httpPort}/calendar/v3");
        Environment.SetEnvironmentVariable("TRACKER_URL", $"http://127.0.0.1:{httpPort}/tracker");
        Environment.SetEnvironmentVariable("EWS_URL", $"https://127.0.0.1:{httpsPort}/EWS/exchange.asmx");
    }

    public void Dispose() => process.Kill(true);

    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read and then released so the servers can bind
    /// it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder to the one holding ClientPlugins.csproj; past
        // the root, GetDirectoryName returns null and Path.Combine throws.
        while (!File.Exists(Path.Combine(dir, "ClientPlugins.csproj")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>
/// xUnit builds one StandInServers for all classes tagged [Collection("servers")], disposes it
/// after the last of them, and never runs those classes in parallel, so they share one server
/// process and its state.
/// </summary>
[CollectionDefinition("servers")]
public class ServersCollection : ICollectionFixture<StandInServers>
{
}

public static class TestHost
{
    /// <summary>
    /// Each call gets a new temporary data folder, so hosts share no settings, tokens or timeline
    /// files.
    /// </summary>
    public static PluginHost Start(string[] commandArgs = null) =>
        PluginHost.Start(Directory.CreateTempSubdirectory("host-").FullName, commandArgs);

    public static Timeline Timeline(PluginHost host, string json)
    {
        var path = Path.Combine(host.DataDir, Guid.NewGuid() + ".json");
        File.WriteAllText(path, json);
        return host.LoadTimeline(path);
    }

    /// <summary>Runs the day-view loader that the timeline's source type registered, as the day view does.</summary>
    public static (Activity[] Activities, Exception Error) LoadDay(PluginHost host, Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(Activity[], Exception)>();
        // The dictionary maps the one timeline to a null state. TrySetResult keeps the first
        // callback's outcome, and a missing result for the timeline gives null activities.
        host.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => done.TrySetResult((results[timeline]?.Activities, error)));
        return done.Task.Wait(TimeSpan.FromSeconds(60)) ? done.Task.Result : throw new TimeoutException();
    }

    /// <summary>
    /// Days show as day of the month only; for example, a 09:00 to 09:30 event on the tenth reads
    /// 10 09:00-10 09:30.
    /// </summary>
    public static string Describe(Activity a) => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName}]";
}
