/*
 * Tells which products number their firmware in the newer scheme, where versions restart from
 * 1.x, instead of the camera scheme (5.x and on).
 */
using WindowsClientApi.DeviceHandling.Devices;

namespace CA.Core.Firmware;

public static class FirmwareValidator
{
    public static bool IsNewFirmwareNumbering(ProductType productType)
    {
        return productType is ProductType.ACSDoorController or ProductType.AXIS2N;
    }
}
