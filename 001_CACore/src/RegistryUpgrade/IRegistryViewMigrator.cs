/*
 * A single parameterless operation that migrates registry views.
 */
namespace CA.Core.RegistryUpgrade
{
    public interface IRegistryViewMigrator
    {
        void Migrate();
    }
}
