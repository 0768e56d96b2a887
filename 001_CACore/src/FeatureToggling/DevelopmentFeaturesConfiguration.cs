/*
 * Applies developer feature switches as AppContext switches for one product type. Apply first
 * copies matching values from a registry key, then applies command-line arguments, so an argument
 * overrides a registry value for the same switch. GetAcceptableCommandLineArgs and Usage list the
 * same set of available features, as argument patterns and as console help.
 */
namespace CA.Core.FeatureToggling
{
    using System;
    using System.Linq;
    using System.Reflection;

    using Axis.Core.Logging;

    using CA.Core.FeatureToggling.Private;
    using CA.Core.RegistryAccess;

    public static class DevelopmentFeaturesConfiguration
    {
        /// <summary>
        /// Value names under this key are compared with switch names, and their string data decides
        /// each switch.
        /// </summary>
        private const string AppContextSwitchRegistryPath = @"SOFTWARE\MICROSOFT\.NETFramework\AppContext";

        /// <summary>
        /// Returns the acceptable command line arguments
        /// </summary>
        /// <returns>string array of command line arguments</returns>
        public static string[] GetAcceptableCommandLineArgs(AxisProductType axisProductType)
        {
            // Each available feature name gets "=?" appended, so a feature named X is listed as
            // "X=?".
            return DevelopmentFeaturesHelper.GetAvailable(axisProductType).Select(name => name + "=?").ToArray();
        }

        /// <summary>
        /// Adds the development features defined by the command line parameters.
        /// </summary>
        /// <param name="commandLineParameters">The parameters defined on the command line.</param>
        /// <param name="axisProductType">The product type for development features to include</param>
        public static void Apply(string[] commandLineParameters, AxisProductType axisProductType)
        {
            var devFeatures = DevelopmentFeaturesHelper.GetAvailable(axisProductType);
            // Registry value names are matched against these names with List.Contains, an exact
            // case-sensitive comparison.
            var allSwitches = devFeatures.Select(name => DevelopmentFeaturesHelper.GetSwitchName(name)).ToList();

            RegistryAccessorFactory registryAccessorFactory = new RegistryAccessorFactory();
            IRegistryAccessor registry = registryAccessorFactory.CreateLocal(AppContextSwitchRegistryPath);

            // Apply global AppContext switches that may have been set in the registry
            foreach (var entry in registry.GetAllSubValues())
            {
                if (allSwitches.Contains(entry.Key))
                {
                    // Only the text "true", in any letter case, turns a switch on. Any other text
                    // sets the switch to false.
                    var value = string.Equals(registry.GetString(entry.Key), "true", StringComparison.OrdinalIgnoreCase);
                    AppContext.SetSwitch(entry.Key, value);
                }
            }

            // Apply development features passed as command line parameters
            foreach (var arg in commandLineParameters)
            {
                // All leading dashes are removed, so "--X=false", "-X=false" and "X=false" are
                // read the same way.
                var parameter = arg.TrimStart('-').Split('=');
                string name = parameter.FirstOrDefault();

                // Arguments that name no available feature are ignored without any log entry.
                if (!string.IsNullOrWhiteSpace(name) && devFeatures.Contains(name))
                {
                    // A bare name such as "X" turns the feature on. Text after '=' is parsed only
                    // when there is exactly one '=', so "X=false" gives false and "X=yes" gives
                    // false because bool.TryParse fails.
                    bool value = true;

                    // Set the switch based on the optionally specified value. Default to 'true'.
                    if (parameter.Length == 2 && !bool.TryParse(parameter[1], out value))
                    {
                        value = false;
                    }

                    try
                    {
                        AppContext.SetSwitch(DevelopmentFeaturesHelper.GetSwitchName(name), value);
                    }
                    catch (Exception exception) when (exception.IsNotFatal())
                    {
                        Log.Warn("DevelopmentFeatures - Failed to set {0}: {1}", arg, exception.Message);
                    }
                }
            }
        }

        public static void Usage(AxisProductType axisProductType)
        {
            Console.WriteLine();
            Console.WriteLine("  Development Features");
            foreach (var property in DevelopmentFeaturesHelper.GetAvailableProperties(axisProductType))
            {
                // Pads the indented "--Name" to 41 characters so the descriptions line up. Longer
                // names push their description further right.
                var feature = $"    --{property.Name}".PadRight(41);
                var devAttribute = property.GetCustomAttribute<DevelopmentFeatureAttribute>();
                // Properties without the attribute are left out of the help.
                if (devAttribute != null)
                {
                    Console.Write(feature);
                    Console.Write(devAttribute.Description);
                    Console.WriteLine();
                }
            }
        }
    }
}
