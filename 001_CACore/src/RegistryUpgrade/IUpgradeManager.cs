/*
 * The top-level registry upgrade trigger; it takes no input, so it works out the pending work
 * itself.
 */
namespace CA.Core.RegistryUpgrade
{
    public interface IUpgradeManager
    {
        /// <summary>
        /// Perform <b>all</b> registry upgrades which has not already been performed for this installation
        /// </summary>
        void PerformUpgrade();
    }
}
