/*
 * Reads the machine's vendor, identifying number and name from the WMI class
 * Win32_ComputerSystemProduct. QueryWmi runs the query, and ParseResult accepts exactly one
 * returned row and copies its three properties. ReadDeviceInformation wraps both, so WMI failures
 * and unexpected row counts give an object with three empty strings instead of an exception.
 */
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Axis.Core.Logging;

namespace CA.Core.Nvr.Private
{
    internal class DeviceAccess : IDeviceAccess
    {
        /// <summary>
        /// Get information about the NVR box, its manufacture, name, etc.
        ///
        /// Requirements: The user needs to be an administrator.
        /// </summary>
        /// <returns>An instance of ComputerSystemProductInfo class.</returns>
        public ComputerSystemProductInfo ReadDeviceInformation()
        {
            // ParseResult sits inside the same try because WMI errors can surface while the
            // collection is counted or enumerated, not only when the query is issued.
            try
            {
                using var managementObjectCollection = QueryWmi();
                return ParseResult(managementObjectCollection);
            }
            catch (FileNotFoundException fex)
            {
                Log.Error("Get - WMI could potentially be corrupt {0}", fex);
                return new ComputerSystemProductInfo(string.Empty,
                                                     string.Empty,
                                                     string.Empty);
            }
            catch (ManagementException me)
            {
                Log.Error("Get - Error when getting management object values. {0}", me);
                return new ComputerSystemProductInfo(string.Empty,
                                                     string.Empty,
                                                     string.Empty);
            }
            catch (COMException ce)
            {
                Log.Error("Get - Error when getting management object values. {0}", ce);
                return new ComputerSystemProductInfo(string.Empty,
                                                     string.Empty,
                                                     string.Empty);
            }
        }

        private static ManagementObjectCollection QueryWmi()
        {
            Log.Debug("Querying WMI for NVR specific device information.");
            using (var mos = new ManagementObjectSearcher(new ObjectQuery("SELECT Vendor, IdentifyingNumber, Name FROM Win32_ComputerSystemProduct")))
            {
                return mos.Get();
            }
        }

        private static ComputerSystemProductInfo ParseResult(ManagementObjectCollection managementObjectCollection)
        {
            // Zero rows and several rows both count as no usable answer; returning empty strings
            // gives the caller the same result as a WMI failure.
            if (managementObjectCollection.Count != 1)
            {
                Log.Info("Unexpected number of items in returned management collection, {0}", managementObjectCollection.Count);
                return new ComputerSystemProductInfo(string.Empty,
                                                     string.Empty,
                                                     string.Empty);
            }

            // First cannot fail here because the count was just checked to be one.
            using var mo = managementObjectCollection.OfType<ManagementObject>().First();

            // A property with no value comes back as null and stays null in the result, so
            // consumers may see null as well as empty strings.
            var vendor = (string)mo["Vendor"];
            var identifyingNumber = (string)mo["IdentifyingNumber"];
            var name = (string)mo["Name"];

            return new ComputerSystemProductInfo(vendor, identifyingNumber, name);
        }
    }
}
