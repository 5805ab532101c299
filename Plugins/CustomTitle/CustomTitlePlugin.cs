/*
 * At construction, this plugin reconciles a rules example file left in the data directory with the
 * local rules file, wires the jump-list retriever's on/off state to global app settings, and then
 * writes the embedded example as the local rules file if none exists yet. Errors during file
 * handling are logged and never stop construction. Disposing ends the settings subscription and
 * disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;
        var appSettingsSnapshot = appSettings.GetSnapshot();

        const string exampleFileName = "ManicTime_TitleAndExecutableRulesExample.xml";
        var localRulesPath = _customTitleRetreiver.GetLocalRulesFilePath();
        var exampleSourcePath = Path.Combine(appSettingsSnapshot.DataDir(), exampleFileName);
        MigrateOrCreateExampleFile(exampleSourcePath, localRulesPath);

        _subscription = appSettings.SafeSubscribe(OnAppSettingsUpdated);
        // Applies the current snapshot right away so the retriever's enabled state is set without
        // waiting for a settings change.
        OnAppSettingsUpdated(appSettingsSnapshot);

        CreateExampleFileIfNotExists(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void OnAppSettingsUpdated(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing or null setting becomes false, so jump-list retrieval is off unless explicitly
        // turned on.
        bool enabled = appSettings.Get<bool?>(SettingsKeys.GlobalPlugins.Title.JumpListRecentFilesEnabled) ?? false;
        _jumpListRecentFileRetriever.SetIsEnabled(enabled);
    }

    private static void MigrateOrCreateExampleFile(
        string exampleSourcePath,
        string localRulesPath)
    {
        try
        {
            if (!File.Exists(exampleSourcePath))
                return;

            string exampleData = File.ReadAllText(exampleSourcePath);
            // An example identical to the embedded resource holds no user edits, so it is deleted
            // instead of migrated.
            if (exampleData == Resource.ManicTime_TitleAndExecutableRulesExample)
            {
                File.Delete(exampleSourcePath);
                return;
            }
            
            // An edited example is moved into place when no local rules exist; if local rules
            // exist, it replaces them only when they still equal the embedded default, so
            // user-edited local rules win and the example is left where it is.
            if (!File.Exists(localRulesPath))
            {
                CreateDirIfNotExists(localRulesPath);
                File.Move(exampleSourcePath, localRulesPath);
            }
            else
            {
                bool isModified = File.ReadAllText(localRulesPath) != Resource.ManicTime_TitleAndExecutableRulesExample;
                if (!isModified)
                {
                    File.Delete(localRulesPath);
                    File.Move(exampleSourcePath, localRulesPath);
                }
            }
        }
        catch (Exception e)
        {
            // Any I/O failure is logged and swallowed, so the constructor continues with settings
            // and example creation.
            ApplicationLog.WriteError(e);
        }
    }

    private void CreateExampleFileIfNotExists(string localRulesPath)
    {
        try
        {
            // An existing file, whether user-edited or just migrated, is never overwritten.
            if (File.Exists(localRulesPath))
                return;
            
            // Create an example file
            CreateDirIfNotExists(localRulesPath);
            File.WriteAllText(localRulesPath, Resource.ManicTime_TitleAndExecutableRulesExample);
            ApplicationLog.WriteInfo("Example file for custom titles created: {0}", localRulesPath);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void CreateDirIfNotExists(string filePath)
    {
        var dirPath = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path, in which case no directory is created.
        if (dirPath is not null && Directory.Exists(dirPath) is false)
            Directory.CreateDirectory(dirPath);
    }

    public void Dispose()
    {
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
