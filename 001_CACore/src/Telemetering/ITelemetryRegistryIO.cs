/*
 * Keeps telemetry state in the registry: boolean flags, per-product value sets, user and trial ids
 * with their generation and change counters, hardware hashes and the enabled switch.
 */
using System.Collections.Generic;

namespace CA.Core.Telemetering
{
	public interface ITelemetryRegistryIO
    {
        bool GetBooleanValue(string valueName, bool defaultValue = false);
        IDictionary<string, object> GetPersistentValues(TelvonexProductType productType);
        string GetUserId();
        /// <summary>
        /// The int? getters can return null, so callers need a fallback before they increment or
        /// compare the result.
        /// </summary>
        int? GetUserIdGeneration();
        string GetTrialUserId();
        int? GetChangeCountTrialUserId();
        int? GetChangeCountHardwareHashes();
        string[] GetHardwareHashes();
        bool GetTelemetryEnabled();
        void SetValue(string valueName, bool value);
        void SetPersistentValues(TelvonexProductType productType, IDictionary<string, object> values);
        void SetUserId(string value);
        void SetUserIdGeneration(int value);
        void SetTrialUserId(string value);
        void SetChangeCountTrialUserId(int value);
        void SetChangeCountHardwareHashes(int value);
        /// <summary>
        /// Hashes are accepted as any sequence but are read back as an array.
        /// </summary>
        void SetHardwareHashes(IEnumerable<string> values);
        void SetTelemetryEnabled(bool value);
    }
}
