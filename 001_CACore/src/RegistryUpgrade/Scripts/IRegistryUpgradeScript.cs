/*
 * The contract for one registry upgrade step, which states the version it starts from and the
 * version it leaves behind.
 */
namespace CA.Core.RegistryUpgrade.Scripts
{
    /// <summary>
    /// This is the base interface which all registry upgrade scripts must implement
    /// </summary>
    public interface IRegistryUpgradeScript
    {
        int FromVersion { get; }

        int ToVersion { get; }

        /// <summary>
        /// Perform the upgrade code.
        /// </summary>
        void Upgrade();
    }
}
