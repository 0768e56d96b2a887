/*
 * Wraps the OEM string list from WMI; ModelAccess passes a list in every path, possibly empty.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CA.Core.Nvr.Private
{
    internal class OemStringsContainer
    {
         public OemStringsContainer(IList<string> oemString)
         {
             OemString = oemString;
         }

        public IList<string> OemString { get; }
    }
}
