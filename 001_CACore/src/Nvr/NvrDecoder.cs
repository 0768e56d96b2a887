/*
 * Converts product names to and from Base64 over UTF-8, and falls back to the input text when it
 * is not valid Base64.
 */
using System;
using System.Text;
using Axis.Core.Logging;

namespace CA.Core.Nvr
{
    public class NvrDecoder : INvrDecoder
    {
        public string EncodeNvrString(string productName)
        {
            // Example: "ABC" becomes the bytes 41 42 43 and then the string "QUJD".
            byte[] toEncodeAsBytes = Encoding.UTF8.GetBytes(productName);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        public string DecodeNvrString(string encodedProductName)
        {
            try
            {
                // "Camera" has six characters, not a multiple of four, so FromBase64String throws
                // and the text is returned as is. A plain name that happens to be valid Base64 is
                // decoded instead.
                byte[] decodedAsBytes = Convert.FromBase64String(encodedProductName);
                return Encoding.UTF8.GetString(decodedAsBytes);
            }
            catch (FormatException)
            {
                Log.Info("Failed to decode NVR product name, {0}", encodedProductName);

                // Using the encoded name when failing to decode probably means that the plug-in has not been updated
                // to take advantage of the encoded product name format and the name will therefore not need decoding.
                return encodedProductName;
            }
        }
    }
}
