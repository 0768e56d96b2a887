/*
 * Reads, writes and removes environment variables at a chosen scope. Each attempt is logged at
 * debug level, and a SecurityException becomes a warning instead of propagating. Other exceptions,
 * such as those for an invalid name, still reach the caller.
 */
using System;
using System.Security;
using Axis.Core.Logging;
using JetBrains.Annotations;

namespace CA.Core.OS.Private
{
    public class EnvironmentVariableService : IEnvironmentVariableService
    {
        public bool TryGetEnvironmentVariable([NotNull] string varName, EnvironmentVariableTarget target, out string value)
        {
            // value is null on every false return, so a missing variable and a denied read look
            // the same to the caller.
            value = null;

            try
            {
                Log.Debug($"Trying to get the environment variable {varName} at {target}");
                value = Environment.GetEnvironmentVariable(varName, target);
            }
            catch (SecurityException se)
            {
                LogEnvironmentVariableException(se);
                return false;
            }

            // A variable that does not exist at this scope comes back as null, which makes the
            // result false.
            return value != null;
        }

        public void SetEnvironmentVariable([NotNull] string varName, string value, EnvironmentVariableTarget target)
        {
            try
            {
                Log.Debug($"Trying to set the environment variable {varName} to {value} at {target}");
                // A null or empty value deletes the variable, the same effect as
                // UnsetEnvironmentVariable. A denied write is only logged, so the caller gets no
                // sign that nothing changed.
                Environment.SetEnvironmentVariable(varName, string.IsNullOrEmpty(value) ? null : value, target);
            }
            catch (SecurityException se)
            {
                LogEnvironmentVariableException(se);
            }
        }

        public void UnsetEnvironmentVariable([NotNull] string varName, EnvironmentVariableTarget target)
        {
            try
            {
                Log.Debug($"Trying to unset the environment variable {varName} at {target}");
                // Passing null as the value is how Environment removes a variable at the given
                // scope.
                Environment.SetEnvironmentVariable(varName, null, target);
            }
            catch (SecurityException se)
            {
                LogEnvironmentVariableException(se);
            }
        }

        private void LogEnvironmentVariableException(SecurityException se)
        {
            Log.Warn($"Do not have the access rights for Environment Variables. Exception: {se}");
        }
    }
}
