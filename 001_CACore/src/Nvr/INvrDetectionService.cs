/*
 * Reports whether the machine is detected as an NVR, with its serial, name, vendor and model, plus
 * an NvrInformation object.
 */
namespace CA.Core.Nvr
{
    public interface INvrDetectionService
    {
        bool IsAxisNvr { get; }

        string Serial { get; }

        string Name { get; }

        string Vendor { get; }

        string Model { get; }

        NvrInformation NvrInformation { get; }
    }
}
