/*
 * Runs one component command as a hidden `cmd /C` child process and reports how it ended. Calls on
 * one executor instance run one at a time behind a semaphore, because each run keeps its output
 * builders and end-of-stream wait handles in instance fields that the asynchronous output handlers
 * also use. A run builds the start info with settings variables first and component variables
 * after them, starts the process, and polls until it exits, is cancelled or times out; in the last
 * two cases it kills the whole process tree. Exit code 0 without termination returns normally,
 * anything else throws ComponentCommandException, and every run that enters the try block ends
 * with a telemetry report.
 */
using Axis.Core.Logging;
using CA.Core.Processes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Components.Private
{
    internal class ComponentCommandExecutor : IComponentCommandExecutor
    {
        /// <summary>
        /// Single-slot semaphore that serializes runs on this instance, since the per-run fields
        /// below are replaced and read during each run.
        /// </summary>
        private readonly SemaphoreSlim executeCommandSemaphore = new SemaphoreSlim(1);
        private readonly IProcessService processService;
        private readonly IComponentCommandExecutorSettings defaultSettings;
        private readonly IComponentEnvironmentVariableService componentEnvironmentVariableService;
        private readonly IComponentCommandExecutorTelemetryService commandExecutorTelemetryService;

        /// <summary>
        /// Per-run end-of-stream signals, set by HandleReceivedData when a stream delivers its
        /// final null line and awaited after the process exits.
        /// </summary>
        private AutoResetEvent? standardErrorWaitHandle;
        private AutoResetEvent? standardOutputWaitHandle;

        /// <summary>
        /// Per-run collectors that the event handlers fill; both are replaced at the start of every
        /// run.
        /// </summary>
        private StringBuilder? standardErrorBuilder;
        private StringBuilder? standardOutputBuilder;

        public ComponentCommandExecutor(
            IProcessService processService,
            IComponentCommandExecutorDefaultSettings componentCommandExecutorDefaultSettings,
            IComponentEnvironmentVariableService componentEnvironmentVariableService,
            IComponentCommandExecutorTelemetryService commandExecutorTelemetryService)
        {
            this.processService = processService;
            this.componentEnvironmentVariableService = componentEnvironmentVariableService;
            this.commandExecutorTelemetryService = commandExecutorTelemetryService;
            defaultSettings = componentCommandExecutorDefaultSettings;
        }

        public Task ExecuteCommandAsync(ComponentCommand command, ComponentContext componentContext, CancellationToken ct)
        {
            // Uses the settings injected at construction; the other overload lets a caller pass
            // per-call settings.
            return ExecuteCommandAsync(command, componentContext, defaultSettings, ct);
        }

        public async Task ExecuteCommandAsync(ComponentCommand command, ComponentContext componentContext, IComponentCommandExecutorSettings settings, CancellationToken ct)
        {
            // The wait happens before the try, so a token cancelled while another run holds the
            // slot throws OperationCanceledException here and no Release runs for a slot that was
            // never taken.
            await executeCommandSemaphore.WaitAsync(ct);

            try
            {
                await ExecuteCommandInternalAsync(command, componentContext, settings, ct);
            }
            finally
            {
                executeCommandSemaphore.Release();
            }
        }

        private async Task ExecuteCommandInternalAsync(ComponentCommand command, ComponentContext componentContext, IComponentCommandExecutorSettings settings, CancellationToken ct)
        {
            // Built before the try because the finally block reads processStartInfo.Environment
            // for telemetry; an exception here therefore propagates with no telemetry report.
            var processStartInfo = CreateProcessStartInfo(command, componentContext, settings);
            // Build strings in separate threads to avoid concurrency problem.
            standardErrorBuilder = new StringBuilder();
            standardOutputBuilder = new StringBuilder();

            IProcessWrapper? process = null;

            bool cancelled = false;
            bool timedOut = false;
            var timer = new Stopwatch();
            Exception? caughtException = null;
            int? exitCode = null;
            string? standardError = null;

            try
            {
                // Created unsignaled for each run; each is set once its stream reports end of
                // data.
                standardErrorWaitHandle = new AutoResetEvent(false);
                standardOutputWaitHandle = new AutoResetEvent(false);

                process = new ProcessWrapper { StartInfo = processStartInfo, EnableRaisingEvents = true };
                // Handlers are attached before the process starts and before reading begins, so no
                // line arrives without a subscriber.
                process.ErrorDataReceived += ErrorDataReceivedEventHandler;
                process.OutputDataReceived += OutputDataReceivedEventHandler;

                // Operating-system start errors and bad start parameters surface as
                // FaultedComponentInstallationException; a failure to register the child with the
                // tracker is only logged, and the run continues.
                StartProcess(command, process, settings.ShouldTerminateWhenAcsTerminates);
                int processId = process.Id;
                Log.Info($"Started executing process with id {processId} for " +
                         $"component: {componentContext.ComponentName} and command {command.CommandType}");

                // Asynchronous reading can begin only after the process has started; from here on,
                // lines arrive through the handlers on other threads.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                bool terminated = false;
                timer.Start();

                // Each pass checks cancellation and the timeout, then waits up to one check
                // interval or until exit. With ExecutionTimeout 60 s and CancellationCheckInterval
                // 5 s, the timeout is seen at the first check at or past 60 s, so termination can
                // start up to about one interval late, around 60 to 65 s.
                while (!process.HasExited)
                {
                    // Overwritten on every pass, so cancelled and timedOut hold the results of the
                    // last check and feed both the exception and telemetry.
                    cancelled = ct.IsCancellationRequested;
                    timedOut = timer.Elapsed >= settings.ExecutionTimeout;

                    if (cancelled || timedOut)
                    {
                        Log.Info($"Terminating component command with process id {processId} execution for {command}. " +
                                 $"Cancellation requested: {ct.IsCancellationRequested}. " +
                                 $"Timed out: {timedOut}. Elapsed time: {timer.Elapsed}");
                        // Kills the tree and waits at most ExecutionTerminationTimeout; the loop
                        // is left afterwards whether or not the process exited in that time.
                        await TerminateProcessAsync(settings.ExecutionTerminationTimeout, process, processId);
                        terminated = true;
                        break;
                    }

                    Log.Debug($"Wait for cancellation of process id {processId} with {settings.CancellationCheckInterval.TotalMilliseconds} ms cancellation check interval " +
                              $"or reaching max execution timeout of {settings.ExecutionTimeout.TotalMilliseconds} ms. " +
                              $"Current execution time is {timer.Elapsed.TotalMilliseconds} ms.");
                    await WaitForCancellationOrProcessExitAsync(settings.CancellationCheckInterval, process, processId);
                }

                // The stopped time includes any termination wait and is the duration telemetry
                // reports.
                timer.Stop();
                // Waits for both end-of-stream signals so the builders hold every line; the result
                // is only logged, so on timeout the run continues with whatever output was
                // collected.
                bool waitHandlesSignaled = WaitHandle.WaitAll(
                    new WaitHandle[] { standardErrorWaitHandle, standardOutputWaitHandle },
                    settings.StandardErrorAndOutputWaitTimeout);

                // Until this assignment exitCode stays null, which telemetry reports as unknown
                // when an earlier step throws.
                exitCode = process.ExitCode;

                Log.Debug(() => $"Process with id {processId} has exited. " +
                                $"Component: {componentContext.ComponentId}; " +
                                $"Command type: {command.CommandType}; " +
                                $"Exit code: '{exitCode}'; " +
                                $"Terminated: '{terminated}'; " +
                                $"Wait handles signaled: {waitHandlesSignaled}; " +
                                $"Standard output: {standardOutputBuilder!.ToString().Trim()}; " +
                                $"Standard error: {standardErrorBuilder.ToString().Trim()}");

                // Some components are expected to fail with a non-zero exit code, e.g. the sqlserver-cleanup-action. Therefore, a non-zero exit code is allowed as long as the process was not terminated by ACS.
                if (exitCode is 0 && !terminated)
                {
                    // On success the finally block still disposes the process and sends telemetry,
                    // with no exception and no standard error.
                    return;
                }

                // Standard error is captured only on the failure path, so telemetry carries it
                // only for failed or terminated runs.
                standardError = standardErrorBuilder.ToString().Trim();
                string exceptionMessage = CreateExceptionMessage(command, processId, exitCode.Value, terminated, standardError);
                // Thrown for a non-zero exit code and for any terminated run, even one that
                // reports exit code 0 after being killed; the cancelled and timedOut flags tell
                // the cases apart.
                throw new ComponentCommandException(exitCode.Value, exceptionMessage, standardError, cancelled, timedOut);
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                // Every exception that passes the IsNotFatal filter, including the
                // ComponentCommandException above, is recorded for telemetry; `throw;` rethrows it
                // with its original stack trace.
                caughtException = ex;
                throw;
            }
            finally
            {
                // Null when the failure happened before the process wrapper was assigned.
                if (process != null)
                {
                    // Handlers are detached before disposal so the process stops feeding this
                    // run's builders and handles.
                    process.ErrorDataReceived -= ErrorDataReceivedEventHandler;
                    process.OutputDataReceived -= OutputDataReceivedEventHandler;
                    process.Dispose();
                }

                // commandExecutorTelemetryService must not throw because it is called within a finally-block!
                var executionResult = new ComponentCommandExecutionResult(
                    command.CommandType,
                    componentContext,
                    exitCode,
                    timer.ElapsedMilliseconds,
                    cancelled,
                    timedOut,
                    standardError,
                    caughtException,
                    processStartInfo.Environment);
                commandExecutorTelemetryService.SendToTelemetry(executionResult);

                // Disposed last; a handler that is still running can meet a disposed handle, which
                // HandleReceivedData tolerates.
                standardOutputWaitHandle?.Dispose();
                standardErrorWaitHandle?.Dispose();
            }
        }

        /// <summary>
        /// Blocks on a pool thread for at most one interval and returns early if the process exits;
        /// the outcome is only logged, and the caller's loop condition decides what happens next.
        /// </summary>
        private static async Task WaitForCancellationOrProcessExitAsync(TimeSpan cancellationCheckInterval, IProcessWrapper process, int processId)
        {
            bool exited = await WaitForExitAsync(process, cancellationCheckInterval);
            string message = exited ? $"Process with id {processId} terminated during wait for cancellation timeout ({cancellationCheckInterval})."
                : $"Process with id {processId} did not terminate during wait for cancellation timeout ({cancellationCheckInterval}).";

            Log.Debug(message);
        }

        /// <summary>
        /// Does not throw when the process outlives the termination timeout; it only logs, and the
        /// caller goes on to the exit handling.
        /// </summary>
        private static async Task TerminateProcessAsync(TimeSpan executionTerminationTimeout, IProcessWrapper process, int processId)
        {
            KillProcessTree(processId);

            Log.Debug($"Wait for termination {executionTerminationTimeout.TotalMilliseconds} ms");
            if (await WaitForExitAsync(process, executionTerminationTimeout))
            {
                Log.Debug($"Process with id {processId} did terminate during execution termination timeout.");
            }
            else
            {
                Log.Info($"Process with id {processId} did not terminate during execution termination timeout.");
            }
        }

        /// <summary>
        /// Runs the executable through `cmd /C` and quotes it only when it contains a space.
        /// Example: executable `C:\My Tools\run.bat` with arguments `-v` gives `/C "C:\My
        /// Tools\run.bat" -v`, while `run.bat` gives `/C run.bat -v`. Arguments are appended
        /// exactly as given.
        /// </summary>
        private ProcessStartInfo CreateProcessStartInfo(ComponentCommand command, ComponentContext componentContext, IComponentCommandExecutorSettings settings)
        {
            string executable = command.Executable;
            string workingDirectory = command.WorkingDirectory;
            string arguments = command.Arguments;
            // Missing settings variables are treated as an empty set.
            IDictionary<string, string> environmentVariables = settings.EnvironmentVariables ?? new Dictionary<string, string>();
            IDictionary<string, string> componentEnvironmentVariables = componentEnvironmentVariableService.CreateComponentEnvironment(componentContext);

            var processStartInfo = new ProcessStartInfo
            {
                FileName = "cmd",
                WorkingDirectory = workingDirectory,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                Arguments = executable.Contains(' ', StringComparison.Ordinal)
                    ? "/C \"" + executable + "\" " + arguments
                    : "/C " + executable + " " + arguments
            };

            // Order is important, as the component environment is allowed to overwrite the settings environment.
            if (environmentVariables.Any())
            {
                // The start info's Environment starts as a copy of this process's variables, so
                // settings variables replace inherited ones here, and component variables may then
                // replace both.
                AddEnvironmentVariables(environmentVariables, processStartInfo);
            }

            AddEnvironmentVariables(componentEnvironmentVariables, processStartInfo);

            // Both sets are logged as given, so a key present in both appears twice even though
            // only the component value reaches the process.
            IEnumerable<string> logMessage = environmentVariables.Concat(componentEnvironmentVariables)
                .Select(kvp => $"[{kvp.Key}:{kvp.Value}]");

            Log.Info($"Preparing execution of {componentContext.ComponentName} {command} with environment variables" +
                     $"{Environment.NewLine}\t{string.Join(Environment.NewLine + "\t", logMessage)}");
            return processStartInfo;
        }

        /// <summary>
        /// An existing key is removed before Add, because Add on a key that is already present
        /// throws ArgumentException.
        /// </summary>
        private static void AddEnvironmentVariables(IDictionary<string, string> environmentVariables, ProcessStartInfo processStartInfo)
        {
            foreach (KeyValuePair<string, string> environmentVariable in environmentVariables)
            {
                if (processStartInfo.Environment.ContainsKey(environmentVariable.Key))
                {
                    Log.Warn($"Environment already contains environment variable which will be overwritten. Old value: {environmentVariable}.");
                    processStartInfo.Environment.Remove(environmentVariable.Key);
                }

                processStartInfo.Environment.Add(environmentVariable.Key, environmentVariable.Value);
            }
        }

        /// <summary>
        /// Called for each line of standard error, and once more with null at its end; it forwards
        /// to the shared handler with this stream's handle and builder.
        /// </summary>
        private void ErrorDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
            HandleReceivedData(e.Data, standardErrorWaitHandle, standardErrorBuilder, "error");
        }

        private void OutputDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
            HandleReceivedData(e.Data, standardOutputWaitHandle, standardOutputBuilder, "output");
        }

        /// <summary>
        /// A null line marks the end of the stream and sets the handle the run waits on; any other
        /// line is appended. AppendLine throws ArgumentOutOfRangeException when the builder would
        /// exceed its maximum capacity; in that case the line is dropped and a warning logged.
        /// </summary>
        private static void HandleReceivedData(string? data, EventWaitHandle? waitHandle, StringBuilder? stringBuilder, string dataOrigin)
        {
            if (data == null)
            {
                try
                {
                    Log.Debug($"Received end of data for standard {dataOrigin}.");
                    waitHandle!.Set();
                }
                catch (ObjectDisposedException)
                {
                    // This exception will be thrown in very rare cases. Since we have a timeout interval for waiting for the wait handles
                    // we will not drop procedure because of this exception. The exception can not be suppressed and we do not want to
                    // log a warning for the very rare case. Therefore, we only log a debug message and move forward.
                    Log.Debug($"Standard {dataOrigin} handle was already disposed.");
                }
            }
            else
            {
                try
                {
                    stringBuilder!.AppendLine(data);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    Log.Warn($"Could not append line from standard {dataOrigin}. {ex}");
                }
            }
        }

        private void StartProcess(ComponentCommand command, IProcessWrapper process, bool shouldTerminateWhenAcsTerminates)
        {
            try
            {
                processService.StartProcess(process, shouldTerminateWhenAcsTerminates);
            }
            catch (Win32Exception e)
            {
                // Win32Exception is thrown when an operating-system error occurred while starting the process, e.g. the file executable was not found.
                Log.Warn($"Command {command.Executable} could not be executed. There was an error in opening the associated file. {e}");
                throw new FaultedComponentInstallationException($"Failed to execute command {command}.", e);
            }
            catch (InvalidOperationException e)
            {
                // InvalidOperationException is thrown when process parameters are incorrect, for example if the FileName property is not set.
                Log.Warn($"Command {command.Executable} could not be executed. {e}");
                throw new FaultedComponentInstallationException($"Failed to execute command {command}.", e);
            }
            catch (ProcessChildTrackerException exception)
            {
                // The started process keeps running and the run proceeds; only the tracking is
                // missing.
                Log.Error($"Failed to add the component command to tracker. {exception}");
            }
        }

        /// <summary>
        /// Runs the blocking wait on the thread pool so callers can await it; the cast truncates
        /// fractional milliseconds, so 250.9 ms waits 250 ms.
        /// </summary>
        private static Task<bool> WaitForExitAsync(IProcessWrapper process, TimeSpan waitDuration)
        {
            return Task.Run(() => process.WaitForExit((int)waitDuration.TotalMilliseconds));
        }

        /// <summary>
        /// Works depth-first: children found through WMI by ParentProcessID are killed before their
        /// parent. Example: cmd 100 started 200, which started 300, so 300 is killed first, then
        /// 200, then 100. Kill failures are only logged, but WMI query exceptions are not caught
        /// and reach the caller.
        /// </summary>
        private static void KillProcessTree(int pid)
        {
            using (var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={pid}"))
            {
                foreach (var managementObject in searcher.Get())
                {
                    KillProcessTree(Convert.ToInt32(managementObject["ProcessID"], CultureInfo.InvariantCulture));
                }
            }

            try
            {
                Process.GetProcessById(pid).Kill();
                Log.Info($"Killing process with id {pid} succeeded.");
            }
            catch (ArgumentException ex)
            {
                // GetProcessById throws ArgumentException when no process has that id, for example
                // when it exited between the query and the kill.
                Log.Warn($"Killing the process with id {pid} failed. The process is not running. {ex}");
            }
            catch (Win32Exception ex)
            {
                Log.Warn($"Killing the process with id {pid} failed. The process could not be terminated. {ex}");
            }
            catch (InvalidOperationException ex)
            {
                Log.Warn($"Killing the process with id {pid} failed. The process has exited. {ex}");
            }
        }

        /// <summary>
        /// Joins four lines with newlines: process id with exit code, command, termination flag and
        /// trimmed standard error.
        /// </summary>
        private static string CreateExceptionMessage(ComponentCommand command, int processId, int exitCode, bool terminated, string standardError)
        {
            return string.Join(
                Environment.NewLine,
                $"Command execution for process id {processId} failed with exit code: {exitCode}",
                $"Command: {command}",
                $"Terminated: {terminated}",
                "Standard Error: " + standardError);
        }
    }
}
