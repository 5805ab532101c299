/*
 * Runs the restore, set-password and stop-stopwatch commands through a plugin host's services and
 * checks their exit codes and the files or server state they leave behind. Each fixture database
 * is a small SQLite file whose table t holds one text value, so a restore or an encryption change
 * is checked by reading that value back, with or without a password.
 */
using System.IO.Compression;
using Finkit.ManicTime.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Mtc.Commands.Restore;
using Mtc.Commands.SetPassword;
using Mtc.Commands.StartStopwatch;
using Xunit;

[Collection("servers")]
public class CommandTests
{
    /// <summary>
    /// Builds the command with ActivatorUtilities, so its constructor dependencies come from the
    /// host, and returns its StatusCode: 0 on success and 1 on refusal in these tests. Without a
    /// host, a fresh one is started with the same arguments as its command arguments.
    /// </summary>
    private static int Run<TCommand>(string[] args, PluginHost host = null) where TCommand : ICommand
    {
        host ??= TestHost.Start(args);
        return ((ICommand)ActivatorUtilities.CreateInstance(host.Services, typeof(TCommand))).Execute(args).StatusCode;
    }

    private static void CreateDatabase(string path, string value, string password = null)
    {
        // Pooling is off, so disposing the connection closes the file and leaves it free for a
        // command to move or replace.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = password, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE t(x TEXT); INSERT INTO t VALUES ($value)";
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    private static string ReadDatabase(string path, string password = null)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = password, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT x FROM t";
        return (string)command.ExecuteScalar();
    }

    [Fact]
    public void RestorePutsBothDatabasesAndTheScreenshotsBack()
    {
        var dir = Directory.CreateTempSubdirectory("restore-").FullName;
        var data = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
        CreateDatabase(Path.Combine(data, "ManicTimeCore.db"), "current");
        // core.db and reports.db are the backup's contents, zipped below under the names that
        // restore expects; the data folder starts with only a current core database.
        CreateDatabase(Path.Combine(dir, "core.db"), "backup core");
        CreateDatabase(Path.Combine(dir, "reports.db"), "backup reports");
        var backup = Path.Combine(dir, "backup.zip");
        using (var zip = ZipFile.Open(backup, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(dir, "core.db"), "ManicTimeCore.db");
            zip.CreateEntryFromFile(Path.Combine(dir, "reports.db"), "ManicTimeReports.db");
            // Empty entries are enough to check that screenshot folders land under the /ssd:
            // folder without their Screenshots prefix.
            zip.CreateEntry("Screenshots/2026-03-10/a.jpg");
            zip.CreateEntry("Screenshots/2026-03-11/b.jpg");
        }
        var screenshots = Path.Combine(dir, "shots");

        Assert.Equal(0, Run<RestoreCommand>([backup, "/d:" + data, "/ssd:" + screenshots]));

        Assert.Equal("backup core", ReadDatabase(Path.Combine(data, "ManicTimeCore.db")));
        Assert.Equal("backup reports", ReadDatabase(Path.Combine(data, "ManicTimeReports.db")));
        Assert.True(File.Exists(Path.Combine(screenshots, "2026-03-10", "a.jpg")));
        Assert.True(File.Exists(Path.Combine(screenshots, "2026-03-11", "b.jpg")));
        Assert.Contains(screenshots, File.ReadAllText(Path.Combine(data, "Restore.json")));

        // A second restore into the same folder succeeds too, keeping the databases that both runs replaced.
        Assert.Equal(0, Run<RestoreCommand>([backup, "/d:" + data, "/ssd:" + screenshots]));
        Assert.Equal("backup core", ReadDatabase(Path.Combine(data, CommandExecutionContext.DatabaseFileName)));
        // Each run keeps the core database it replaced as a .old file: the first run keeps current
        // and the second keeps backup core, sorted alphabetically here. There was no reports
        // database before the first run, so only the second run leaves a .old copy of it.
        var replaced = Directory.GetFiles(data, CommandExecutionContext.DatabaseFileName + ".*.old").Select(f => ReadDatabase(f)).Order();
        Assert.Equal(["backup core", "current"], replaced);
        Assert.Single(Directory.GetFiles(data, CommandExecutionContext.ReportsDatabaseFileName + ".*.old"));

        // A data folder without databases yet takes the backup's.
        var empty = Directory.CreateDirectory(Path.Combine(dir, "empty")).FullName;
        Assert.Equal(0, Run<RestoreCommand>([backup, "/d:" + empty]));
        Assert.Equal("backup core", ReadDatabase(Path.Combine(empty, CommandExecutionContext.DatabaseFileName)));
    }

    [Fact]
    public void RestoreRefusesAMissingFileABackupWithoutTheCoreDatabaseAndUnknownArguments()
    {
        var dir = Directory.CreateTempSubdirectory("restore-").FullName;
        CreateDatabase(Path.Combine(dir, "ManicTimeCore.db"), "current");
        var backup = Path.Combine(dir, "backup.zip");
        using (var zip = ZipFile.Open(backup, ZipArchiveMode.Create))
            zip.CreateEntry("ManicTimeReports.db");

        Assert.Equal(1, Run<RestoreCommand>([Path.Combine(dir, "missing.zip"), "/d:" + dir]));
        // This backup holds only a reports entry, so it is refused and the current core database
        // stays as it was.
        Assert.Equal(1, Run<RestoreCommand>([backup, "/d:" + dir]));
        Assert.Equal("current", ReadDatabase(Path.Combine(dir, "ManicTimeCore.db")));

        // A damaged reports entry fails after the core database is extracted: the current one comes back.
        var damaged = Path.Combine(dir, "damaged.zip");
        CreateDatabase(Path.Combine(dir, "core.db"), "backup core");
        using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(dir, "core.db"), "ManicTimeCore.db");
            using var reports = new StreamWriter(zip.CreateEntry("ManicTimeReports.db").Open());
            // 4000 bytes of text give the reports entry deflate data to damage.
            reports.Write(string.Concat(Enumerable.Repeat("reports ", 500)));
        }
        var bytes = File.ReadAllBytes(damaged);
        // IndexOf finds the first copy of the name, which is in the entry's local header, because
        // local headers come before the central directory that repeats each name.
        var name = System.Text.Encoding.ASCII.GetBytes("ManicTimeReports.db");
        bytes[bytes.AsSpan().IndexOf(name) + name.Length] = 0x07; // a reserved deflate block type
        File.WriteAllBytes(damaged, bytes);
        Assert.Equal(1, Run<RestoreCommand>([damaged, "/d:" + dir]));
        Assert.Equal("current", ReadDatabase(Path.Combine(dir, "ManicTimeCore.db")));
        // An unknown /x: switch and an empty argument list both give 1.
        Assert.Equal(1, Run<RestoreCommand>([backup, "/x:1"]));
        Assert.Equal(1, Run<RestoreCommand>([]));
    }

    [Fact]
    public void SetPasswordEncryptsTheDatabasesAndRemovesThePasswordAgain()
    {
        var dir = Directory.CreateTempSubdirectory("password-").FullName;
        var core = Path.Combine(dir, "ManicTimeCore.db");
        CreateDatabase(core, "core");
        CreateDatabase(Path.Combine(dir, "ManicTimeReports.db"), "reports");
        // One host serves every run below, because the password is recorded in its settings.json.
        var host = TestHost.Start(["/d:" + dir]);

        Assert.Equal(0, Run<SetPasswordCommand>(["/p:first", "/d:" + dir], host));
        Assert.Equal("core", ReadDatabase(core, "first"));
        Assert.Equal("reports", ReadDatabase(Path.Combine(dir, "ManicTimeReports.db"), "first"));
        Assert.Throws<SqliteException>(() => ReadDatabase(core));
        Assert.Contains("DatabasePassword", File.ReadAllText(Path.Combine(host.DataDir, "settings.json")));

        // A wrong old password given with /o: is refused. /oe: passes the old password encoded
        // with PlainPE.E, and with no new /p: the password is removed from the core database and
        // from the settings.
        Assert.Equal(1, Run<SetPasswordCommand>(["/p:second", "/o:wrong", "/d:" + dir], host));
        Assert.Equal(0, Run<SetPasswordCommand>(["/oe:" + Finkit.ManicTime.Common.Servers.Repositories.PlainPE.E("first"), "/d:" + dir], host));
        Assert.Equal("core", ReadDatabase(core));
        Assert.DoesNotContain("DatabasePassword", File.ReadAllText(Path.Combine(host.DataDir, "settings.json")));
        Assert.Equal(1, Run<SetPasswordCommand>(["/q:1"], host));
    }

    [Fact]
    public void StopStopwatchStopsTheRunningOneAndReportsWhenNoneRunsOrNoTrackerAnswers()
    {
        Assert.Equal(0, Run<StopStopwatchCommand>([]));
        Assert.Equal(1, Run<StopStopwatchCommand>([]));

        var address = Environment.GetEnvironmentVariable("TRACKER_URL");
        var host = TestHost.Start();
        try
        {
            // TRACKER_URL is process-wide and other tests in the collection use it, hence the
            // restore in finally; nothing is expected to answer at this address.
            Environment.SetEnvironmentVariable("TRACKER_URL", "http://127.0.0.1:9/tracker");
            Assert.Equal(1, Run<StopStopwatchCommand>([], host));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TRACKER_URL", address);
        }
    }
}
