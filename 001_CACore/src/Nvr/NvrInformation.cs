/*
 * Immutable snapshot of the detected recorder's model, serial, name, vendor and vendor-match flag,
 * built once by NvrDetectionService and handed out unchanged.
 */
using System.Diagnostics.CodeAnalysis;

namespace CA.Core.Nvr
{
    /// <summary>
    /// NVR information with serial, name and vendor.
    /// </summary>
    public class NvrInformation
    {
        /// <summary>
        /// Values are stored as given and may be null or empty; NvrDetectionService passes an empty
        /// model whenever the vendor check fails.
        /// </summary>
        public NvrInformation(string model, string serial, string name, string vendor, bool isAxisNvr)
        {
            Model = model;
            Serial = serial;
            Name = name;
            Vendor = vendor;
            IsAxisNvr = isAxisNvr;
        }

        /// <summary>Gets the NVR's serial number.</summary>
        public string Serial { get; }

        /// <summary>Gets the NVR's name.</summary>
        public string Name { get; }

        /// <summary>Gets the NVR's vendor.</summary>
        public string Vendor { get; }

        /// <summary>Gets the NVR's model.</summary>
        public string Model { get; }

        /// <summary> Gets if the system is Axis NVR or not.</summary>
        public bool IsAxisNvr { get; }
    }
}
