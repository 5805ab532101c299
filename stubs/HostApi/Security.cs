// Stand-in for the host's password protection (IPE), settings-file updater and database encryption.
// IPE's scheme here is plain and reversible: the UTF-8 bytes of the password in Base64. It hides nothing.
using System.Text;
using System.Text.Json.Nodes;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Data.Sqlite;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
        /// <summary>Decrypts a protected value, or gives null when it is not one.</summary>
        string DOrNull(string value);
    }

    public class PlainPE : IPE
    {
        public static string E(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        public string DOrNull(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}

namespace Finkit.ManicTime.Common.O.UserSettings
{
    /// <summary>Updates the data folder's settings.json.</summary>
    public class SettingsFileUpdater(GlobalAppSettings appSettings)
    {
        public Task<Updater> GetUpdaterAsync(CancellationToken cancellationToken) => Task.FromResult(new Updater(appSettings.SettingsFilePath));

        public sealed class Updater(string path) : IDisposable
        {
            private readonly JsonObject values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();

            /// <summary>Kept protected by IPE's scheme; removed when null.</summary>
            public void SetDatabasePassword(string password)
            {
                if (password == null)
                    values.Remove("DatabasePassword");
                else
                    values["DatabasePassword"] = Servers.Repositories.PlainPE.E(password);
            }

            public Task CommitAsync(CancellationToken cancellationToken) => File.WriteAllTextAsync(path, values.ToJsonString(), cancellationToken);

            public void Dispose()
            {
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.DatabaseEncryption
{
    public interface IDatabaseEncryptionService
    {
        Task EncryptAsync(string newPassword, string oldPassword, bool databaseExists, bool reportsDatabaseExists, CancellationToken cancellationToken);
    }

    /// <summary>Encrypts the SQLite databases with SQLite3 Multiple Ciphers: opens each with the old password and re-keys it.</summary>
    public class SqliteDatabaseEncryptionService(CommandExecutionContext executionContext) : IDatabaseEncryptionService
    {
        public Task EncryptAsync(string newPassword, string oldPassword, bool databaseExists, bool reportsDatabaseExists, CancellationToken cancellationToken)
        {
            if (databaseExists)
                Rekey(executionContext.DatabasePath, newPassword, oldPassword);
            if (reportsDatabaseExists)
                Rekey(executionContext.ReportsDatabasePath, newPassword, oldPassword);
            return Task.CompletedTask;
        }

        private static void Rekey(string path, string newPassword, string oldPassword)
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = oldPassword ?? "", Pooling = false }.ToString());
            connection.Open();
            using (var check = connection.CreateCommand())
            {
                check.CommandText = "SELECT count(*) FROM sqlite_master";
                check.ExecuteScalar();
            }
            var result = SQLitePCL.raw.sqlite3_rekey(connection.Handle, Encoding.UTF8.GetBytes(newPassword ?? ""));
            if (result != SQLitePCL.raw.SQLITE_OK)
                throw new InvalidOperationException($"Unable to change the password of {path}: {SQLitePCL.raw.sqlite3_errmsg(connection.Handle).utf8_to_string()}");
        }
    }
}
