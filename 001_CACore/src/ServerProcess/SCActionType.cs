/*
 * Action kinds with fixed numeric values from 0 to 3, where None is the zero default.
 */
namespace CA.Core.ServerProcess
{
    public enum SCActionType
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
}
