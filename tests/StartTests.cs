/*
 * Two xUnit tests cover plugin host startup. The first starts a host and checks that each of three
 * calendar source types appears in every registration table with the expected implementation, and
 * that the generated custom-title rules file holds only comment lines. The second seeds a data
 * folder with an example file and starts the host twice, checking that an unchanged example is
 * removed and that a changed one's text becomes the rules file.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void StartRegistersTheThreeCalendarSourceTypesAndCreatesTheExampleRulesFile()
    {
        var host = TestHost.Start();

        foreach (var (sourceType, loader, fetcher, wizard) in new[]
                 {
                     ("ManicTime/ExchangeCalendar", "ExchangeCalendarDayViewLoader", "ExchangeCalendarActivityFetcher", "AddExchangeCalendarSourceTimelineViewModel"),
                     ("ManicTime/GoogleCalendar", "GoogleCalendarDayViewLoader", "GoogleCalendarActivityFetcher", "AddGoogleCalendarTimelineViewModel"),
                     ("ManicTime/OutlookCalendar", "OutlookCalendarDayViewLoader", "OutlookCalendarActivityFetcher", "AddOutlookCalendarSourceTimelineViewModel")
                 })
        {
            Assert.Contains(host.SourceTypes, s => s.Name == sourceType);
            Assert.Contains(host.TimelineTypes, t => t.Name == sourceType);
            Assert.Equal(loader, host.DayViewLoaders[sourceType].GetType().Name);
            Assert.Equal(fetcher, host.ActivityFetchers[sourceType].GetType().Name);
            // The factory type is generic, and its first type argument is the wizard view model
            // class being compared.
            Assert.Equal(wizard, host.AddTimelineViewModelFactories[sourceType].GetType().GetGenericArguments()[0].Name);
            Assert.Equal(sourceType, host.TimelineFactories[sourceType]().TypeName);
        }

        var rules = File.ReadAllText(Path.Combine(host.DataDir, "Plugins", "Plugins.CustomTitle", "CustomTitles.txt"));
        // Every non-empty line starting with "#" means the generated file has no active rule.
        Assert.All(rules.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => Assert.StartsWith("#", line));
    }

    [Fact]
    public void AnUnchangedExampleFileLeftInTheDataFolderIsDeletedAndAChangedOneBecomesTheRulesFile()
    {
        var dataDir = Directory.CreateTempSubdirectory("host-").FullName;
        var example = Path.Combine(dataDir, "ManicTime_TitleAndExecutableRulesExample.xml");
        File.WriteAllText(example, Resource.ManicTime_TitleAndExecutableRulesExample);
        PluginHost.Start(dataDir);
        Assert.False(File.Exists(example));

        var rulesPath = Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "CustomTitles.txt");
        // Reusing the same folder, this text differs from the embedded resource, so the second
        // start takes the changed-file path.
        File.WriteAllText(example, "notepad\t^(.*) - Notepad$");
        PluginHost.Start(dataDir);
        Assert.False(File.Exists(example));
        Assert.Equal("notepad\t^(.*) - Notepad$", File.ReadAllText(rulesPath));
    }
}
