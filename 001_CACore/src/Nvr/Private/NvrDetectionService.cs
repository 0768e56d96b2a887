/*
 * Decides from OEM data whether the machine comes from the configured vendor, and gathers its
 * model, serial, name and vendor. Every public property calls InitializeNvrInformation. On first
 * use it reads the OEM strings and the WMI product data, combines them in CreateNvrInformation and
 * caches the result, so both reads happen once per instance. Vendor, name and model come from OEM
 * entries written as a number followed by a bracketed value, and the model is also passed through
 * INvrDecoder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Axis.Core.Logging;

namespace CA.Core.Nvr.Private
{
    internal class NvrDetectionService : INvrDetectionService
    {
        private const string AxisCommunicationsVendor = "Axis Communications";
        private readonly IModelAccess modelAccess;
        private readonly IDeviceAccess deviceAccess;
        private readonly INvrDecoder nvrDecoder;
        /// <summary>
        /// Null until the first property access and never replaced afterwards, so later changes on
        /// the machine are not seen by this instance.
        /// </summary>
        private NvrInformation nvrInformation;
        private readonly object syncRoot = new object();

        public NvrDetectionService(IModelAccess modelAccess,
                                   IDeviceAccess deviceAccess,
                                   INvrDecoder nvrDecoder)
        {
            this.modelAccess = modelAccess;
            this.deviceAccess = deviceAccess;
            this.nvrDecoder = nvrDecoder;
        }

        public bool IsAxisNvr
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation.IsAxisNvr;
            }
        }

        public string Serial
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation.Serial;
            }
        }

        public string Name
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation.Name;
            }
        }

        public string Vendor
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation.Vendor;
            }
        }

        public string Model
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation.Model;
            }
        }

        public NvrInformation NvrInformation
        {
            get
            {
                InitializeNvrInformation();
                return nvrInformation;
            }
        }

        private void InitializeNvrInformation()
        {
            // The lock makes concurrent first callers run the reads only once; the other callers
            // wait and then see the cached value. If either read throws, the field stays null and
            // the next access tries again.
            lock (syncRoot)
            {
                if (nvrInformation != null)
                {
                    return;
                }

                var oemData = modelAccess.ReadOemString();
                var computerSystemProductInfo = deviceAccess.ReadDeviceInformation();
                nvrInformation = CreateNvrInformation(oemData, computerSystemProductInfo);
            }
        }

        private NvrInformation CreateNvrInformation(OemStringsContainer oemStringsContainer,
                                                    ComputerSystemProductInfo computerSystemProductInfo)
        {
            // All three stay null when there is no OEM data, which makes the vendor check below
            // false.
            string model = null, name = null, vendor = null;

            if (HasOemData(oemStringsContainer.OemString))
            {
                model = GetModelFromOemString(oemStringsContainer);
                name = GetNameFromOemString(oemStringsContainer);
                vendor = GetVendorFromOemString(oemStringsContainer);
                Log.Debug($"Oem data parsed. Model: {model}, Name: {name}, Vendor: {vendor}");
            }

            // The match ignores case. A null vendor (no OEM data) or an empty one (no matching
            // entry) gives false.
            bool isAxisNvr = vendor != null && vendor.Equals(AxisCommunicationsVendor, StringComparison.OrdinalIgnoreCase);

            // Serial always comes from the WMI identifying number. On a vendor match, model, name
            // and vendor come from the OEM strings; otherwise model is empty and name and vendor
            // come from WMI.
            return new NvrInformation(isAxisNvr ? model : string.Empty,
                                      computerSystemProductInfo.IdentifyingNumber,
                                      isAxisNvr ? name : computerSystemProductInfo.Name,
                                      isAxisNvr ? vendor : computerSystemProductInfo.Vendor,
                                      isAxisNvr);
        }

        private static string GetVendorFromOemString(OemStringsContainer oemStringsContainer)
        {
            // Example: the entries {"8[Vendor X]", "9[Box]", "12[QUJD]"} give vendor "Vendor X",
            // name "Box" and, after decoding, model "ABC".
            return GetValueFromOemString(oemStringsContainer, "8\\[(.*?)\\]");
        }

        private static string GetNameFromOemString(OemStringsContainer oemStringsContainer)
        {
            return GetValueFromOemString(oemStringsContainer, "9\\[(.*?)\\]");
        }

        private static string GetValueFromOemString(OemStringsContainer oemStringsContainer, string expression)
        {
            try
            {
                // A regex timeout is logged and treated like no match, which gives an empty
                // string.
                return RegExMatchExpression(oemStringsContainer.OemString, expression);
            }
            catch (RegexMatchTimeoutException rmte)
            {
                Log.Warn("Time-out occurred when parsing OEM data {0}", rmte);
            }

            return string.Empty;
        }

        private static string RegExMatchExpression(IEnumerable<string> oemStringList, string expression)
        {
            foreach (var oemString in oemStringList)
            {
                if (oemString != null)
                {
                    // The pattern is unanchored and the lazy group stops at the first closing
                    // bracket, so "18[a]" also matches the vendor pattern and "8[a]b]" yields "a".
                    // The first matching entry in list order wins, and null entries are skipped.
                    var match = Regex.Match(oemString, expression);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }

            return string.Empty;
        }

        private static bool HasOemData(IList<string> oemStrings)
        {
            return oemStrings != null && oemStrings.Count >= 1;
        }

        private string GetModelFromOemString(OemStringsContainer oemStringsContainer)
        {
            string value = GetValueFromOemString(oemStringsContainer, "12\\[(.*?)\\]");
            // An empty value skips decoding, so a missing model stays empty; a value that is not
            // Base64 comes back from the decoder unchanged.
            if (!string.IsNullOrEmpty(value))
            {
                return nvrDecoder.DecodeNvrString(value);
            }

            return string.Empty;
        }
    }
}
