/*
 * Turns each command execution result into at most one telemetry record. An exception record is
 * sent only for an exception other than ComponentCommandException; otherwise an event is sent for
 * every command except GetStatus, and for GetStatus as well in Development and Test. A failed
 * GetStatus in any other environment therefore sends nothing. Properties are built only when a
 * record is sent: standard error is cut to its last 8192 characters, and environment variables are
 * reduced to an allow list gathered once at construction from attributed fields of
 * ComponentEnvironmentVariables.
 */
using Axis.Core.DependencyInjection;
using CA.Core.Environments;
using CA.Core.Telemetering;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CA.Core.Components.Private
{
    [SingleInstance]
    internal class ComponentCommandExecutorTelemetryService : IComponentCommandExecutorTelemetryService
    {
        /// <summary>
        /// Maximum number of standard-error characters kept, counted from the end of the text.
        /// </summary>
        private static readonly int MaxStringSizeLimit = 8192;
        private readonly IDeploymentEnvironmentProvider deploymentEnvironmentProvider;
        /// <summary>
        /// Variable names allowed into telemetry, matched with the default case-sensitive string
        /// comparer.
        /// </summary>
        private readonly HashSet<string> environmentVariableTelemetryAllowList;

        public ComponentCommandExecutorTelemetryService(IDeploymentEnvironmentProvider deploymentEnvironmentProvider)
        {
            this.deploymentEnvironmentProvider = deploymentEnvironmentProvider;

            environmentVariableTelemetryAllowList = CreateEnvironmentVariableTelemetryAllowList();
        }

        public void SendToTelemetry(ComponentCommandExecutionResult executionResult)
        {
            // Deferred so the properties, including the JSON serialization, are built only when a
            // record is actually sent.
            Func<TelemetryProperties> createTelemetryProperties = () => CreateTelemetryProperties(
                                                                                                    executionResult.CommandType,
                                                                                                    executionResult.ComponentContext,
                                                                                                    executionResult.ExitCode,
                                                                                                    executionResult.ElapsedMilliseconds,
                                                                                                    executionResult.Cancelled,
                                                                                                    executionResult.TimedOut,
                                                                                                    executionResult.StandardError,
                                                                                                    executionResult.EnvironmentVariables);

            // Checked first, so a run with an unexpected exception yields an exception record and
            // never the execution event.
            if (ShouldSendExceptionToTelemetry(executionResult.CaughtException))
            {
                Telemetry.Exception(TelemetryCategory.AcsComponent, executionResult.CaughtException!, createTelemetryProperties(), sendNow: false);
            }
            else if (ShouldSendEventToTelemetry(executionResult.CommandType))
            {
                // Reached both on success and on ComponentCommandException, so expected failures
                // are reported as events with their exit code and flags.
                Telemetry.Event(TelemetryCategory.AcsComponent, "AcsComponentCommandExecution", createTelemetryProperties(), sendNow: false);
            }
        }

        /// <summary>
        /// The type pattern also matches subclasses of ComponentCommandException, so those are
        /// excluded as well.
        /// </summary>
        private static bool ShouldSendExceptionToTelemetry(Exception? caughtException)
        {
            // caughtException == null         => no fault happened => do NOT send to telemetry
            // caughtException is ComponentCommandException => expected non-zero exit code or cancelled => do NOT send to telemetry,
            // any other caughtException        => a different exception was thrown => send to telemetry
            return caughtException is not (null or ComponentCommandException);
        }

        private bool ShouldSendEventToTelemetry(CommandType commandType)
        {
            // Send non GetStatus Events to telemetry otherwise we will pollute the telemetry.
            // Except if we are in Dev or Test environment.
            return IsLowFrequentCommand(commandType) || IsDevOrTestEnvironment();
        }

        private TelemetryProperties CreateTelemetryProperties(
            CommandType commandType,
            ComponentContext componentContext,
            int? exitCode,
            long elapsedTimeInMs,
            bool cancelled,
            bool timedOut,
            string? standardError,
            IDictionary<string, string>? environmentVariables)
        {
            // Only allow-listed names survive; the executor passes the full process environment,
            // inherited variables included, and everything else is dropped here.
            var clientVariables = FilterEnvironmentVariables(environmentVariables);
            // A null exit code becomes "unknown". Standard error keeps its tail: for 10000
            // characters the slice starts at 10000 − 8192 = 1808 and keeps the last 8192; for 100
            // characters Math.Max gives 0 and the whole text is kept; null stays null.
            return new TelemetryProperties
            {
                [TelemetryProperty.ComponentId] = componentContext.ComponentId,
                [TelemetryProperty.ComponentName] = componentContext.ComponentName,
                [TelemetryProperty.ComponentVersion] = componentContext.ComponentVersion.ToString(),
                [TelemetryProperty.ComponentCommand] = commandType.ToString(),
                [TelemetryProperty.ExitCode] = exitCode != null ? exitCode.Value.ToString(CultureInfo.InvariantCulture) :  "unknown",
                [TelemetryProperty.ExecutionTimeInMs] = elapsedTimeInMs.ToString(CultureInfo.InvariantCulture),
                [TelemetryProperty.Cancelled] = cancelled.ToString(),
                [TelemetryProperty.TimedOut] = timedOut.ToString(),
                [TelemetryProperty.StandardError] = standardError?[Math.Max(0, standardError.Length - MaxStringSizeLimit)..],
                [TelemetryProperty.EnvironmentVariables] = JsonConvert.SerializeObject(clientVariables, Formatting.Indented)
            };
        }

        private bool IsDevOrTestEnvironment()
        {
            var currentEnvironment = deploymentEnvironmentProvider.GetDeploymentEnvironment();
            // Only these two environments also report GetStatus events.
            return currentEnvironment == DeploymentEnvironment.Development || currentEnvironment == DeploymentEnvironment.Test;
        }

        private static bool IsLowFrequentCommand(CommandType commandType)
        {
            // GetStatus is the only command treated as frequent.
            return commandType != CommandType.GetStatus;
        }

        private static HashSet<string> CreateEnvironmentVariableTelemetryAllowList()
        {
            var allowList = new HashSet<string>();

            // GetFields returns public fields; attributed fields must be static strings, because
            // each value is read with a null target and cast to string.
            var fields = typeof(ComponentEnvironmentVariables).GetFields();
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<IncludeInTelemetryAttribute>();
                if (attribute != null)
                {
                    allowList.Add((string)field.GetValue(null)!);
                }
            }

            return allowList;
        }

        private IDictionary<string, string> FilterEnvironmentVariables(IDictionary<string, string>? environmentVariables)
        {
            // Keeps the entries whose names exactly match the allow list and copies them into a
            // new dictionary.
            return environmentVariables!
                .Where(kv => environmentVariableTelemetryAllowList.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
