/*
 * Reads development features as AppContext switches named "DevelopmentFeatures.<property name>".
 * A switch that was never set gives the default value of the property's attribute. A feature is
 * available to a product type when its attribute lists that type.
 */
namespace CA.Core.FeatureToggling.Private
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    internal static class DevelopmentFeaturesHelper
    {
        public static bool Get([CallerMemberName] string name = null)
        {
            if (AppContext.TryGetSwitch(GetSwitchName(name), out bool value))
            {
                return value;
            }

            return typeof(DevelopmentFeatures).GetProperty(name)?.GetCustomAttribute<DevelopmentFeatureAttribute>()?.DefaultValue ?? false;
        }

        public static string GetSwitchName(string name) => "DevelopmentFeatures." + name;

        public static IEnumerable<PropertyInfo> GetAvailableProperties(AxisProductType axisProductType) =>
            typeof(DevelopmentFeatures)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.GetCustomAttribute<DevelopmentFeatureAttribute>()?.AxisProductTypes.Contains(axisProductType) == true);

        public static List<string> GetAvailable(AxisProductType axisProductType) =>
            GetAvailableProperties(axisProductType).Select(p => p.Name).ToList();
    }
}
