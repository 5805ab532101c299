/*
 * Restores a ManicTime data set from a backup file given on the command line, with an optional
 * screenshot directory. Execute parses the arguments and moves any existing core and reports
 * databases to temporary paths. It then either copies a plain backup file or unpacks a zip archive
 * into the database paths. If anything fails after the databases were moved aside, they are moved
 * back over the original paths before the error is logged and reported. Screenshot restoration
 * runs last, replaces the subdirectories of the target screenshot folder, and logs its own errors
 * so they do not change the command's result.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Restore;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Mtc.Commands.Restore;

[Command(
    Info,
    Help,
    null,
    "Restoring database...",
    false,
    false,
    new[] { typeof(ScreenshotStorageConfigurationService) })]
public class RestoreCommand : ICommand
{
    public const string Info = "Restores ManicTime database from backup";
    public const string Help = "Warning: ManicTime must not be running during restore\n\n" +
                               "Usage: mtc restore <backup file path> [/d:<db directory>] [/ssd:screenshot directory] [/t:<temp directory>] [/c:<shell command>]\n" +
                               "                                      [/ca:<shell command args>] [/w:<process id list>]\n\n" +
                               "  <backup file path>       Backup file path\n" +
                               "  /d:<db directory>        Data directory\n" +
                               "                           If not set, default data directory will be used\n" +
                               "  /t:<temp directory>      Directory for temporary files\n" +
                               "                           If not set, data directory will be used\n" +
                               "  /w:<process id list>     Comma-separated id list of processes to wait\n" +
                               "  /c:<shell command>       Shell command to execute after restore\n" +
                               "  /ca:<shell command args> Shell command arguments\n\n" +
                               "Example:  mtc restore c:\\backup\\ManicTime.zip";

    // Used only when a zip backup contains screenshots and /ssd: gave a directory; it is
    // initialized against that directory before any database is extracted.
    private readonly ScreenshotStorageService _screenshotStorageService;
    // Read only to print the logs directory in the error message.
    private readonly GlobalAppSettings _globalAppSettings;
    // Supplies the core and reports database paths, their temporary counterparts and the database
    // directory where Restore.json is written.
    private readonly CommandExecutionContext _executionContext;

    public RestoreCommand(ScreenshotStorageService screenshotStorageService,
        GlobalAppSettings globalAppSettings,
        CommandExecutionContext executionContext)
    {
        _screenshotStorageService = screenshotStorageService;
        _globalAppSettings = globalAppSettings;
        _executionContext = executionContext;
    }

    // A parsing error is printed and ends the command before any file is touched. Every other
    // outcome, including exceptions, ends in WaitForButtonThenClose with a Success or Error code.
    // Exceptions are caught here, logged and summarised with the logs directory rather than
    // propagated.
    public CommandResult Execute(string[] args)
    {
        var arguments = new RestoreCommandArguments(args);

        var screenshotDirectory = arguments.ScreenshotDirectory;

        if (!string.IsNullOrEmpty(arguments.Error))
        {
            Output.WriteLine(arguments.Error);
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        try
        {
            // Checked before InitializeRestoreDirectory so a missing backup never causes the
            // current databases to be moved aside.
            if (!File.Exists(arguments.BackupFilePath))
                throw new FileNotFoundException("Backup file does not exist");

            var databasePath = _executionContext.DatabasePath;

            var reportsDatabasePath = _executionContext.ReportsDatabasePath;

            _ = _executionContext.DatabaseDirectory;
            _ = _executionContext.TemporaryDirectory;

            var temporaryDatabasePath = _executionContext.TemporaryDatabasePath;
            var temporaryReportsDatabasePath = _executionContext.TemporaryReportsDatabasePath;

            // Moves the current databases to their temporary paths so the restore writes into free
            // locations; a false return means the move did not succeed and the core move, if made,
            // was already undone.
            if (!InitializeRestoreDirectory(databasePath, reportsDatabasePath, temporaryDatabasePath, temporaryReportsDatabasePath))
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);

            try
            {
                Output.WriteLine($"Restoring data from '{arguments.BackupFilePath}' to '{databasePath}'");

                if (!File.Exists(arguments.BackupFilePath))
                    throw new ArgumentException("Backup file not found.");

                // The branch is chosen from the backup file's extension: 'C:\backup\ManicTime.zip'
                // gives '.zip' and goes to RestoreArchive, a '.sdf' file is rejected, and any
                // other extension, for example '.db', is copied directly to the core database
                // path.
                switch (Path.GetExtension(arguments.BackupFilePath))
                {
                    case ".sdf":
                        throw new NotSupportedException("Restoring old database (.sdf) is not supported.");
                    case ".zip":
                        RestoreArchive(arguments, databasePath, reportsDatabasePath, screenshotDirectory);
                        break;
                    default:
                        // File.Copy without overwrite relies on the earlier move having freed
                        // databasePath; if a file is still there, Copy throws and the catch below
                        // moves the saved databases back.
                        File.Copy(arguments.BackupFilePath, databasePath);
                        break;
                }

                Output.WriteLine("Data restored successfully!");

                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success);
            }
            catch (Exception)
            {
                // The temporary copies overwrite whatever a partial restore wrote to the original
                // paths; a temporary file that does not exist, because no database was there
                // before, is skipped.
                if (File.Exists(temporaryDatabasePath))
                    File.Move(temporaryDatabasePath, databasePath, true);

                if (File.Exists(temporaryReportsDatabasePath))
                    File.Move(temporaryReportsDatabasePath, reportsDatabasePath, true);

                Output.WriteLine("Current databases moved back to original location.");

                // Rethrown so the outer catch logs the error and reports it; the return at the end
                // then yields the Error result.
                throw;
            }
        }
        catch (Exception e)
        {
            // Reached for a missing backup file, an exception rethrown by
            // InitializeRestoreDirectory, or the rollback path above; the user sees the message
            // plus the logs directory path.
            ApplicationLog.WriteError(e);

            Output.WriteLine("Error restoring data: " + e.Message + "\n" +
                             "See log for more details:\n" +
                             _globalAppSettings.GetSnapshot().LogsDir());
        }

        return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
    }

    // Moves the core database and then the reports database to their temporary paths, returning
    // true once each one that existed has been moved. If the reports move fails after the core
    // move succeeded, the finally block moves the core file back. Exceptions are rethrown after
    // that rollback.
    private static bool InitializeRestoreDirectory(string databasePath, string reportsDatabasePath, string temporaryDatabasePath, string temporaryReportsDatabasePath)
    {
        string? newDatabaseFile = null;
        string? newReportsDatabaseFile = null;
        // Set on every failure path, including exceptions, so the finally block knows to undo
        // moves already made.
        var hasError = false;

        try
        {
            if (File.Exists(databasePath) && !MoveDatabaseFile(databasePath, temporaryDatabasePath, "core"))
            {
                Output.WriteLine("Error restoring core database.");
                hasError = true;
                return false;
            }

            // Recorded after the core move so the rollback moves a core file back only when a
            // temporary core file is present.
            newDatabaseFile = File.Exists(temporaryDatabasePath) ? temporaryDatabasePath : null;

            if (File.Exists(reportsDatabasePath))
            {
                if (!MoveDatabaseFile(reportsDatabasePath, temporaryReportsDatabasePath, "reports"))
                {
                    Output.WriteLine("Error restoring reports database.");
                    hasError = true;
                    return false;
                }

                newReportsDatabaseFile = temporaryReportsDatabasePath;
            }
        }
        catch
        {
            hasError = true;
            throw;
        }
        finally
        {
            // Runs after both false returns and after the rethrow; on success hasError stays false
            // and the moved files stay at their temporary paths for Execute's rollback to use.
            if (hasError)
            {
                if (newDatabaseFile != null)
                    File.Move(temporaryDatabasePath, databasePath);

                if (newReportsDatabaseFile != null)
                    File.Move(newReportsDatabaseFile, reportsDatabasePath);
            }
        }

        return true;
    }

    // Tries the move up to three times, waiting five seconds after each of the first two
    // IOExceptions; the third IOException is rethrown. Other exception types propagate at once.
    // Returns true after a successful move and false only when the source file does not exist.
    private static bool MoveDatabaseFile(string databasePath, string temporaryDatabasePath, string databaseType)
    {
        if (File.Exists(databasePath))
        {
            for (var i = 0; i < 3; i++)
            {
                Output.WriteLine("Moving current " + databaseType + " database to temporary location.");
                try
                {
                    File.Move(databasePath, temporaryDatabasePath);
                    return true;
                }
                catch (IOException exception)
                {
                    // Worked count: i = 0 leaves 2 retries, i = 1 leaves 1, and i = 2 leaves 0,
                    // which rethrows instead of waiting.
                    var retriesLeft = 3 - i - 1;
                    if (retriesLeft == 0)
                        throw;

                    ApplicationLog.WriteError(exception);
                    Output.WriteLine($"Unable to move {databaseType} database. Please make sure ManicTime is not running.\n" +
                                     $"Retrying in 5 seconds. {retriesLeft} {(retriesLeft == 1 ? "attempt" : "attempts")} left.");
                    Thread.Sleep(5000);
                }
            }
        }

        return false;
    }

    // Scans the archive once to pick out the core database, the reports database and the
    // screenshot entries, then extracts them in that order. A missing core entry aborts before
    // anything is written; the reports database and screenshots are optional.
    private void RestoreArchive(RestoreCommandArguments arguments, string databasePath, string reportsDatabasePath, string? screenshotDirectory)
    {
        using var fileStream = File.OpenRead(arguments.BackupFilePath);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read);

        ZipArchiveEntry? coreDatabaseEntry = null;
        ZipArchiveEntry? reportsEntry = null;
        List<ZipArchiveEntry> screenshotsDirectoryEntries = new();

        foreach (var entry in archive.Entries)
        {
            // Names are matched exactly against the archive root, so a database file inside a
            // subfolder is not recognised and falls through to the screenshot check.
            switch (entry.FullName)
            {
                case "ManicTimeCore.db":
                {
                    coreDatabaseEntry = entry;
                    continue;
                }
                case "ManicTimeReports.db":
                {
                    reportsEntry = entry;
                    continue;
                }
            }

            if (entry.IsArchivedScreenshot())
                screenshotsDirectoryEntries.Add(entry);
        }

        if (coreDatabaseEntry == null)
            throw new ArgumentException("Invalid Backup data, core database not found.");

        // Screenshots are restored only when the archive holds at least one screenshot entry and
        // /ssd: supplied a non-empty directory; otherwise those entries are ignored.
        var restoreScreenshots = screenshotsDirectoryEntries.Any() && !string.IsNullOrEmpty(screenshotDirectory);

        if (restoreScreenshots)
        {
            try
            {
                // Writes Restore.json into the database directory, holding the chosen screenshot
                // directory under settings.screenshotDirectory.
                File.WriteAllText(
                    Path.Combine(_executionContext.DatabaseDirectory, "Restore.json"),
                    new DynamicSettings()
                        .Update("settings.screenshotDirectory", screenshotDirectory)
                        .SerializeFormatted());

                // Blocks until storage initialization finishes. This runs before any database is
                // extracted, so a failure here is wrapped in InvalidOperationException and reaches
                // Execute's rollback before anything has been written to the database paths.
                _screenshotStorageService.Initialize(screenshotDirectory, true).Wait();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to establish screenshots directory.", e);
            }
        }

        Output.WriteLine("Restoring core database...");
        // ExtractToFile without overwrite expects the path freed by InitializeRestoreDirectory; an
        // existing file makes it throw.
        coreDatabaseEntry.ExtractToFile(databasePath);

        if (reportsEntry != null)
        {
            Output.WriteLine("Restoring reports database...");
            reportsEntry.ExtractToFile(reportsDatabasePath);
        }

        // Screenshots come last so that their errors, which RestoreScreenshots only logs, cannot
        // affect the databases already extracted.
        if (restoreScreenshots)
            RestoreScreenshots(arguments, screenshotsDirectoryEntries);
    }

    // Clears the target screenshot directory and extracts each screenshot entry beneath it. Every
    // failure is logged and swallowed, either per entry or for the whole step, so Execute still
    // reports success.
    private void RestoreScreenshots(RestoreCommandArguments arguments, List<ZipArchiveEntry> screenshotsDirectoryEntries)
    {
        try
        {
            Output.WriteLine("Restoring screenshots...");

            var dir = new DirectoryInfo(arguments.ScreenshotDirectory!);
            if (dir.Exists)
            {
                // Only subdirectories are deleted, each recursively and with retry; files lying
                // directly in the screenshot directory are left.
                foreach (var dateDir in dir.EnumerateDirectories())
                {
                    IOHelper.PerformIOActionWithRetry(() => { dateDir.Delete(true); });
                }

                ApplicationLog.WriteInfo($"Screenshot device deleted " +
                                         $"reason: {ScreenshotDeleteReason.Restore}");
            }

            var screenshotsDirectoryEntriesCount = screenshotsDirectoryEntries.Count;

            foreach (var (screenshotEntry, i) in screenshotsDirectoryEntries.Select((x, i) => (x, i)))
            {
                // The counter is zero-based: with 5 entries the lines read 0/5 through 4/5.
                Output.WriteLine($"Restoring screenshots ({i}/{screenshotsDirectoryEntriesCount})");

                try
                {
                    // The entry is resolved against the full base directory and rejected when the
                    // result leaves it. For example, base 'C:\shots' and relative '..\x.jpg'
                    // resolve to 'C:\x.jpg', which is '..\x.jpg' relative to the base and throws.
                    // A path on another root comes back absolute from GetRelativePath, which
                    // IsPathRooted catches.
                    var relative = screenshotEntry.GetRelativePath();
                    var baseDirectory = Path.GetFullPath(arguments.ScreenshotDirectory!);
                    var newPath = Path.GetFullPath(Path.Combine(baseDirectory, relative));
                    var pathWithinBase = Path.GetRelativePath(baseDirectory, newPath);
                    if (pathWithinBase == ".." ||
                        pathWithinBase.StartsWith(".." + Path.DirectorySeparatorChar) ||
                        pathWithinBase.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
                        Path.IsPathRooted(pathWithinBase))
                        throw new InvalidDataException($"Screenshot entry '{screenshotEntry.FullName}' is outside of the screenshot directory.");

                    // Creates the parent directory when needed and overwrites any existing file,
                    // with the whole action retried by PerformIOActionWithRetry.
                    IOHelper.PerformIOActionWithRetry(() =>
                    {
                        var newPathInfo = new FileInfo(newPath);

                        var directory = newPathInfo.Directory;
                        if (directory == null)
                            return;

                        if (!directory.Exists)
                            directory.Create();

                        screenshotEntry.ExtractToFile(newPath, true);
                    });
                }
                catch (Exception e)
                {
                    // Logging here skips only the failing entry, including one rejected by the
                    // check above, and the loop moves on.
                    ApplicationLog.WriteError(e);
                }
            }
        }
        catch (Exception e)
        {
            // Catches failures outside the per-entry handling, such as deleting the old
            // subdirectories.
            ApplicationLog.WriteError(e);
        }
    }
}

/// <summary>
/// The first argument is always taken as the backup path, even if it starts with '/'. Later
/// arguments may be /ssd: or one of the common prefixes; the first other argument sets Error and
/// stops parsing. With no arguments at all, Error reports the missing backup path.
/// </summary>
public class RestoreCommandArguments
{
    public string Error { get; }
    public string BackupFilePath { get; }
    public string? ScreenshotDirectory { get; }

    public RestoreCommandArguments(string[] args)
    {
        if (args.Length != 0)
            BackupFilePath = args[0];

        foreach (var arg in args.Skip(1))
        {
            // A repeated /ssd: overwrites the previous value.
            if (arg.StartsWith("/ssd:"))
            {
                ScreenshotDirectory = StartupArguments.GetArgumentValue(arg);
            }
            else if (CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
            {
                continue;
            }
            else
            {
                Error = $"Invalid command argument: {arg}";
                return;
            }
        }

        if (BackupFilePath == null)
            Error = "Backup file path not set";
    }
}
