/*
 * Sets, changes or clears the password of the ManicTime databases from command-line arguments. The
 * argument class collects the /p:, /o:, /pe: and /oe: values. Execute blocks on SetPasswordAsync,
 * which takes the /p: or /o: value when present and otherwise passes the /pe: or /oe: value
 * through DOrNull. It applies the result with the database encryption service and then stores the
 * new password in the settings file. Any exception is logged and becomes an error result, while
 * success closes immediately.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.O.UserSettings;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mtc.Commands.SetPassword;

[Command(
    Info,
    Help,
    loadingMessage: "Setting password for database...")]
public class SetPasswordCommand : ICommand
{
    public const string Info = "Creates or removes password for ManicTime database";
    public const string Help = "Usage: mtc setpassword [/o:<old password>]\n" +
                               "                       [/p:<new password>]\n\n" +
                               "  /o:<old password>        Old database password\n" +
                               "                           Required if database is already password protected\n" +
                               "  /p:<new password>        New database password\n" +
                               "                           If not set, database password will be removed \n" +
                               "  /w:<process id list>     Comma-separated id list of processes to wait\n" +
                               "  /c:<shell command>       Shell command to execute after restore\n" +
                               "  /ca:<shell command args> Shell command arguments\n\n" +
                               "Example: mtc setpassword /p:password";

    private readonly IDatabaseEncryptionService _databaseEncryptionService;
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly IPE _ipe;
    private readonly CommandExecutionContext _executionContext;

    public SetPasswordCommand(IDatabaseEncryptionService databaseEncryptionService,
        SettingsFileUpdater settingsFileUpdater,
        IPE ipe,
        CommandExecutionContext executionContext)
    {
        _databaseEncryptionService = databaseEncryptionService;
        _settingsFileUpdater = settingsFileUpdater;
        _ipe = ipe;
        _executionContext = executionContext;
    }

    /// <summary>
    /// Argument errors are printed and end the command before any database work; the existence
    /// flags from the execution context are passed on unchanged as the databaseExists and
    /// reportsDatabaseExists parameters.
    /// </summary>
    public CommandResult Execute(string[] args)
    {
        var arguments = new SetPasswordCommandArguments(args);
        if (!string.IsNullOrEmpty(arguments.Error))
        {
            Output.WriteLine(arguments.Error);
            return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
        }

        var databaseState = (_executionContext.DatabaseExists, _executionContext.ReportsDatabaseExists);
        // Blocks on the async work; SetPasswordAsync catches all of its exceptions, so failures
        // arrive here as false rather than as exceptions.
        var result = SetPasswordAsync(arguments, databaseState, _executionContext.CancellationToken).Result;
        // Success uses Close, unlike the error path, which uses WaitForButtonThenClose.
        if (result)
            return CommandResult.Close(CommandResultStatusCodes.Success);

        return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
    }

    private async Task<bool> SetPasswordAsync(SetPasswordCommandArguments arguments,
        (bool databaseExists, bool reportsDatabaseExist) databaseState, CancellationToken cancellationToken)
    {
        try
        {
            // The /p: and /o: values take precedence over /pe: and /oe: when both are given; if
            // neither form is present the password is null, and that null is passed on to
            // EncryptAsync and SetDatabasePassword.
            var newPassword = arguments.NewPassword ?? DecryptPassword(arguments.NewPasswordEncrypted);
            var oldPassword = arguments.OldPassword ?? DecryptPassword(arguments.OldPasswordEncrypted);

            await _databaseEncryptionService.EncryptAsync(
                    newPassword: newPassword,
                    oldPassword: oldPassword,
                    databaseExists: databaseState.databaseExists,
                    reportsDatabaseExists: databaseState.reportsDatabaseExist,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // The settings file is updated only after EncryptAsync completes, so an encryption
            // failure leaves the stored password unchanged; the updater is disposed when the
            // method exits.
            using var updater = await _settingsFileUpdater.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
            updater.SetDatabasePassword(newPassword);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (Exception e)
        {
            // Every exception, including cancellation, is logged and reported as false.
            ApplicationLog.WriteError(e);
            return false;
        }
    }

    /// <summary>
    /// Null stays null without calling _ipe; any other value is returned exactly as DOrNull gives
    /// it.
    /// </summary>
    private string DecryptPassword(string? password)
    {
        if (password == null)
            return null;

        return _ipe.DOrNull(password);
    }
}

/// <summary>
/// Collects password arguments from every position. A repeated prefix overwrites the earlier value,
/// and the first argument matching neither these prefixes nor a common prefix sets Error and stops
/// parsing. Passing no arguments at all is valid and leaves every property null.
/// </summary>
public class SetPasswordCommandArguments
{
    public string Error { get; }
    public string OldPassword { get; }
    public string NewPassword { get; }
    public string OldPasswordEncrypted { get; }
    public string NewPasswordEncrypted { get; }

    public SetPasswordCommandArguments(string[] args)
    {
        foreach (var arg in args)
        {
            // '/pe:' does not start with '/p:' because its third character is 'e', so these checks
            // cannot capture each other's arguments whatever their order.
            if (arg.StartsWith("/p:"))
            {
                NewPassword = StartupArguments.GetArgumentValue(arg);
                continue;
            }

            if (arg.StartsWith("/o:"))
            {
                OldPassword = StartupArguments.GetArgumentValue(arg);
                continue;
            }

            if (arg.StartsWith("/pe:"))
            {
                NewPasswordEncrypted = StartupArguments.GetArgumentValue(arg);
                continue;
            }

            if (arg.StartsWith("/oe:"))
            {
                OldPasswordEncrypted = StartupArguments.GetArgumentValue(arg);
                continue;
            }

            if (CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                continue;

            Error = $"Invalid command argument: {arg}";
            return;
        }
    }
}
