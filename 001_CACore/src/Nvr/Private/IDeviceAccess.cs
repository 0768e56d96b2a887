/*
 * Reads the computer system product information of this machine.
 */
namespace CA.Core.Nvr.Private
{
    internal interface IDeviceAccess
    {
        ComputerSystemProductInfo ReadDeviceInformation();
    }
}
