/*
 * Reads the OEMStringArray property of Win32_ComputerSystem through a ManagementObjectQuery and
 * returns it as an OemStringsContainer, using an empty list when no row or no strings come back.
 */
using System.Collections.Generic;
using System.Linq;
using CA.Core.Nvr;
using CA.Core.OS;

namespace CA.Core.Nvr.Private
{
    internal class ModelAccess : IModelAccess
    {
        private const string Table = "Win32_ComputerSystem";
        private const string Column = "OEMStringArray";
        private readonly ManagementObjectQuery<string[]> managementObjectQuery;

        public ModelAccess()
        {
            managementObjectQuery = new ManagementObjectQuery<string[]>(Table, Column);
        }

        /// <summary>
        /// Get information about the NVR box
        /// </summary>
        /// <returns>An OemStringContainer object</returns>
        public OemStringsContainer ReadOemString()
        {
            IList<string[]> information = managementObjectQuery.TryGet();
            if (!information.Any())
            {
                return new OemStringsContainer(new List<string>());
            }

            // Only the first row is used. A null or empty array there is treated like no row, so
            // the shown paths never give the container a null list.
            string[] result = information[0];
            if (result == null || result.Length == 0)
            {
                return new OemStringsContainer(new List<string>());
            }

            return new OemStringsContainer(result.ToList());
        }
    }
}
