/*
 * Holds the Vendor, IdentifyingNumber and Name columns of the WMI Win32_ComputerSystemProduct row;
 * DeviceAccess sets every field to an empty string when reading fails.
 */
using System.Diagnostics.CodeAnalysis;

namespace CA.Core.Nvr.Private
{
    internal class ComputerSystemProductInfo
    {
        public ComputerSystemProductInfo(string vendor, string identifyingNumber, string name)
        {
            Vendor = vendor;
            IdentifyingNumber = identifyingNumber;
            Name = name;
        }

        public string Vendor { get; private set; }

        public string IdentifyingNumber { get; private set; }

        public string Name { get; private set; }
    }
}
