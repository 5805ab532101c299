/*
 * Asks the running ManicTime Tracker to stop its stopwatch by sending one request over the message
 * client. Execute blocks on ExecuteAsync and unwraps cancellation from the AggregateException so
 * callers see OperationCanceledException directly. ExecuteAsync connects with a one-second
 * timeout, sends the request, reports errors together with the logs directory, and disconnects in
 * all cases where a connection is open.
 */
using Finkit.ManicTime.Common.ActiveTags.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mtc.Commands.StartStopwatch;

[Command(
        Info,
        Help,
        loadingMessage: "Stopping stopwatch...",
        cancellable: true)]
public class StopStopwatchCommand : ICommand
{
    public const string Info = "Stops started stopwatch";
    public const string Help = "Usage: mtc stopstopwatch\n";

    private readonly MessageClient _messageClient;
    private readonly CommandExecutionContext _executionContext;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Always true.
    /// </summary>
    public bool CanCancel => true;

    public StopStopwatchCommand(MessageClient messageClient, CommandExecutionContext executionContext, GlobalAppSettings globalAppSettings)
    {
        _messageClient = messageClient;
        _executionContext = executionContext;
        _globalAppSettings = globalAppSettings;
    }

    public CommandResult Execute(string[] args)
    {
        try
        {
            return ExecuteAsync(args, _executionContext.CancellationToken).Result;
        }
        catch (AggregateException e)
        {
            // Flatten merges nested AggregateExceptions; only a first inner
            // OperationCanceledException is rethrown unwrapped, and anything else rethrows the
            // AggregateException itself.
            var exception = e.Flatten().InnerException;
            if (exception is OperationCanceledException)
                throw exception;

            throw;
        }
    }

    public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
    {
        // Snapshot taken up front so every error message can print the logs directory.
        var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

        var isSuccess = false;

        try
        {
            try
            {
                // If no connection is made within one second, a TimeoutException is raised and the
                // command returns an error result directly; the finally block still runs.
                await _messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Output.WriteLine("Unable to establish connection with ManicTime Tracker. Add tag command requires ManicTime Tracker to be running.");
                return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
            }

            await StopTagAsync(cancellationToken).ConfigureAwait(false);
            isSuccess = true;
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            // Only cancellation from this command's own token is rethrown; an
            // OperationCanceledException carrying another token falls to the general catch and is
            // reported as an error.
            throw;
        }
        catch (MessageHandlerException e)
        {
            ApplicationLog.WriteError(e);
            // The message comes from e.ExceptionInfo rather than from e.Message.
            Output.WriteLine($"Error stopping stopwatch: {e.ExceptionInfo.Message}\n" +
                             $"See log for more details:\n{globalAppSettingsSnapshot.LogsDir()}");
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            Output.WriteLine($"Error stopping stopwatch: {e.Message}\n" +
                             $"See log for more details:\n{globalAppSettingsSnapshot.LogsDir()}");
        }
        finally
        {
            // Execute cleanup code even when operation has been canceled
            if (_messageClient.IsConnected)
                await _messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Both outcomes wait for a button press; only the status code differs.
        return isSuccess
            ? CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Success)
            : CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
    }

    private async Task StopTagAsync(CancellationToken cancellationToken)
    {
        await _messageClient.SendAsync(new MtcStopStopwatchRequest(), true, cancellationToken).ConfigureAwait(false);
    }
}
