/*
 * Decides from a firmware version string and a product type whether a device can use the
 * certificate API and HTTPS. Products that FirmwareValidator reports as using new firmware
 * numbering skip the camera thresholds. Older-numbered products need at least version 5.50 for
 * certificates and 5.70 for HTTPS. SupportsHttps builds on SupportsNewApi, so a device refused the
 * certificate API is also refused HTTPS.
 */
using CA.Core.Firmware;
using WindowsClientApi.DeviceHandling.Devices;

namespace CA.Core.Certificates;

public static class CertificateFirmwareValidator
{
    private static readonly SoftwareVersion CertificateMinimumCameraFirmware =
        new("5", "50", productInfo: null);

    private static readonly SoftwareVersion CertificateMinimumDoorControllerFirmware =
        new("1", "25", productInfo: null);

    private static readonly SoftwareVersion HttpsMinimumCameraFirmware =
        new("5", "70", productInfo: null);

    public static bool SupportsNewApi(string firmwareVersion, ProductType productType)
    {
        // A null or empty version counts as supported, for every product type.
        if (string.IsNullOrEmpty(firmwareVersion))
        {
            return true;
        }

        if (!FirmwareValidator.IsNewFirmwareNumbering(productType))
        {
            return IsCertificateCompatibleCameraFirmware(firmwareVersion);
        }

        // With new numbering, only door controllers have a threshold (1.25), and every other
        // product type passes.
        return productType != ProductType.ACSDoorController ||
               IsCertificateCompatibleDoorControllerFirmware(firmwareVersion);
    }

    public static bool SupportsHttps(string firmwareVersion, ProductType productType)
    {
        // This product type is refused HTTPS whatever its firmware.
        if (productType == ProductType.AXIS2N)
        {
            return false;
        }

        if (!SupportsNewApi(firmwareVersion, productType))
        {
            return false;
        }

        // New-numbering products need nothing beyond SupportsNewApi, while the others must also
        // reach the 5.70 camera threshold.
        return FirmwareValidator.IsNewFirmwareNumbering(productType) || IsHttpsCompatibleCameraFirmware(firmwareVersion);
    }

    private static bool IsCertificateCompatibleCameraFirmware(string firmwareVersion)
    {
        SoftwareVersion cameraFirmware = new(firmwareVersion);
        // A string that SoftwareVersion cannot parse counts as compatible and does not block the
        // device.
        return !cameraFirmware.IsVersionValid || cameraFirmware >= CertificateMinimumCameraFirmware;
    }

    private static bool IsCertificateCompatibleDoorControllerFirmware(string firmwareVersion)
    {
        SoftwareVersion cameraFirmware = new(firmwareVersion);
        return !cameraFirmware.IsVersionValid || cameraFirmware >= CertificateMinimumDoorControllerFirmware;
    }

    private static bool IsHttpsCompatibleCameraFirmware(string firmwareVersion)
    {
        SoftwareVersion cameraFirmware = new(firmwareVersion);
        return !cameraFirmware.IsVersionValid || cameraFirmware >= HttpsMinimumCameraFirmware;
    }
}
