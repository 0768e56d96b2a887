/*
 * Upgrades registry settings separately for client per-user, client per-machine and server.
 */
namespace CA.Core.RegistryUpgrade
{
    public interface IRegistryUpgradeService
    {
        void UpgradeClientCurrentUser();
        void UpgradeClientLocalMachine();
        void UpgradeServer();
    }
}
