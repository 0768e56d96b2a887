/*
 * Marks a feature property with its help text, its default value and the product types that offer
 * it. The two-argument form defaults to false.
 */
namespace CA.Core.FeatureToggling.Private
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Used to mark a developer features property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class DevelopmentFeatureAttribute : Attribute
    {
        public DevelopmentFeatureAttribute(string description, params AxisProductType[] axisProductTypes) : this(description, false, axisProductTypes)
        {
        }

        public DevelopmentFeatureAttribute(string description, bool defaultValue, params AxisProductType[] axisProductTypes)
        {
            this.Description = description;
            // The params array is copied to a list; calling with no product types leaves the
            // collection empty.
            this.AxisProductTypes = axisProductTypes.ToList();
            this.DefaultValue = defaultValue;
        }

        public string Description { get; }

        public IReadOnlyCollection<AxisProductType> AxisProductTypes { get; }

        public bool DefaultValue { get; }
    }
}
