/*
 * Product identity strings for display, legal text and version, plus the product and product-type
 * enums. All string members are annotated non-null.
 */
namespace CA.Core.ApplicationSettings
{
    using JetBrains.Annotations;

    public interface IProductInformation
    {
        [NotNull]
        string CompanyName { get; }

        [NotNull]
        string ProductName { get; }

        [NotNull]
        string ProductUIName { get; }

        [NotNull]
        string ProductUIFullName { get; }

        [NotNull]
        string ProductLegacyFullName { get; }

        [NotNull]
        string ProductVersion { get; }

        [NotNull]
        string Copyright { get; }

        AxisProduct AxisProduct { get; }

        AxisProductType AxisProductType { get; }
    }
}
