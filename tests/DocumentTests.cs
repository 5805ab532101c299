/*
 * Checks two document retrievers that turn a window's process name and title into a document name.
 * The Bluebeam Revu one reads a recent-files cache, and the custom-title one applies a
 * tab-separated rules file and can look names up in a jump-list folder. Each test writes its input
 * files, resolves the retriever from a plugin host and calls GetDocument on windows built by
 * Window.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.BluebeamRevu;
using Plugins.CustomTitle;
using Xunit;

public class DocumentTests
{
    private static IDocumentRetreiver Retriever<T>(PluginHost host) =>
        host.Services.GetServices<IDocumentRetreiver>().Single(r => r is T);

    private static ApplicationInfo Window(string process, string title, int? major = null) =>
        new() { ProcessName = process, WindowTitle = title, ProcessId = Environment.ProcessId, ProductMajorPart = major };

    [Fact]
    public void RevuDocumentComesFromItsRecentFilesCache()
    {
        // The folder Revu-2098 goes with the major version 98 that the windows below pass; a
        // window with no major version finds nothing.
        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bluebeam Software", "Revu-2098");
        Directory.CreateDirectory(cacheDir);
        using (var writer = new BinaryWriter(File.Create(Path.Combine(cacheDir, "RecentFiles.cxfdb")), Encoding.UTF8))
        {
            var entries = new[] { ("/plans", "Tower A.pdf", 2L), ("/plans/old", "Tower A.pdf", 1L), ("/docs", "Spec.pdf", 1L) };
            // BinaryWriter writes strings as length-prefixed UTF-8 and the other fields at fixed
            // widths, and the header and each record are laid out in the order the retriever is
            // expected to read them.
            writer.Write((uint)entries.Length);
            writer.Write(0u);
            writer.Write(0L);
            foreach (var (directory, fileName, ticks) in entries)
            {
                writer.Write(0L);
                writer.Write(true);
                writer.Write(directory);
                writer.Write(fileName);
                writer.Write(ticks);
                writer.Write(1);
                writer.Write("label");
                writer.Write(" note ");
            }
        }
        var revu = Retriever<BluebeamRevuRetriever>(TestHost.Start());

        // Two entries are named Tower A.pdf; the one with the larger ticks, under /plans, is
        // expected, matched by the title's name without its extension.
        Assert.Equal("/plans/Tower A.pdf", revu.GetDocument(Window("Revu", "Tower A - Revu", 98)).DocumentName);
        // A trailing * and the session part of the title are expected to be ignored, and this
        // process name also counts as Revu.
        Assert.Equal("/docs/Spec.pdf", revu.GetDocument(Window("Bluebeam Revu 64", "Spec* - Session 123-456 - Revu", 98)).DocumentName);
        Assert.Null(revu.GetDocument(Window("Revu", "Unknown - Revu", 98)));
        Assert.Null(revu.GetDocument(Window("Revu", "Tower A - Revu")));
        Assert.Null(revu.GetDocument(Window("Acrobat", "Tower A - Revu", 98)));
    }

    [Fact]
    public void CustomTitleRulesApplyWithAndWithoutReplacementsAndReloadWhenTheFileChanges()
    {
        var host = TestHost.Start();
        var retriever = host.Services.GetRequiredService<CustomTitleRetreiver>();
        // Columns are tab-separated: the process, then a regex whose first group gives
        // DocumentGroupName, then one whose group gives DocumentName. The chrome row's fifth
        // column, Project $2, is used for both names, with $2 the second capture. A leading #
        // turns the code row off.
        File.WriteAllText(retriever.GetLocalRulesFilePath(),
            "notepad\t^(.*?) - Notepad$\t^(.*?)\\.\\w+ - Notepad$\n" +
            "chrome\t^(.*?) - (.*?) - Google Chrome$\t\t\tProject $2\n" +
            "#code\t^(.*) - Code$\n");

        var notepad = retriever.GetDocument(Window("Notepad", "todo.txt - Notepad"));
        Assert.Equal(("todo.txt", "todo", "BaseTitleRegex"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));
        var chrome = retriever.GetDocument(Window("chrome", "Issue 5 - Tracker - Google Chrome"));
        Assert.Equal(("Project Tracker", "Project Tracker"), (chrome.DocumentGroupName, chrome.DocumentName));
        Assert.Null(retriever.GetDocument(Window("chrome", "New Tab")));
        Assert.Null(retriever.GetDocument(Window("code", "a.cs - Code")));

        File.WriteAllText(retriever.GetLocalRulesFilePath(), "code\t^(.*) - Code$\n");
        // The retriever reloads the rules when the file changes without being asked, so the test
        // polls for up to ten seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (retriever.GetDocument(Window("code", "a.cs - Code")) == null && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal("a.cs", retriever.GetDocument(Window("code", "a.cs - Code"))?.DocumentName);
        Assert.Null(retriever.GetDocument(Window("notepad", "todo.txt - Notepad")));
    }

    [Fact]
    public void WithTheJumpListSettingOnTheDocumentIsTheRecentFilesFullPath()
    {
        // XDG_CONFIG_HOME is set before JumpListDirectory is used, and each line of the jump-list
        // file is the full path of one recent file.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("config-").FullName);
        Directory.CreateDirectory(JumpListRecentFileRetriever.JumpListDirectory);
        File.WriteAllLines(Path.Combine(JumpListRecentFileRetriever.JumpListDirectory, "1a2b.automaticDestinations-ms"), ["/home/me/notes/todo.txt", "/home/me/plan.txt"]);
        var dataDir = Directory.CreateTempSubdirectory("host-").FullName;
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), """{"GlobalPlugins.Title.JumpListRecentFilesEnabled": true}""");
        // The host gets its own folder so that settings.json with the jump-list switch is already
        // in place when the host starts.
        var retriever = PluginHost.Start(dataDir).Services.GetRequiredService<CustomTitleRetreiver>();
        File.WriteAllText(retriever.GetLocalRulesFilePath(), "notepad\t^(.*?) - Notepad$\n");

        Assert.Equal("/home/me/notes/todo.txt", retriever.GetDocument(Window("notepad", "todo.txt - Notepad")).DocumentName);
        // A title name without an extension matches plan.txt by name alone, so the group keeps the
        // title's name while the document becomes the full path. other.txt is not in the list and
        // stays as the title gives it.
        Assert.Equal("plan", retriever.GetDocument(Window("notepad", "plan - Notepad")).DocumentGroupName);
        Assert.Equal("/home/me/plan.txt", retriever.GetDocument(Window("notepad", "plan - Notepad")).DocumentName);
        Assert.Equal("other.txt", retriever.GetDocument(Window("notepad", "other.txt - Notepad")).DocumentName);
    }
}
