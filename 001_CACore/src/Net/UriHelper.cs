/*
 * String helpers for web and streaming addresses: scheme checks built on Uri.TryCreate, prefix and
 * trailing-slash trimming, and host extraction. An address that does not parse as an absolute URI
 * gives false or the input unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace CA.Core.Net
{
    public static class UriHelper
    {
        public const int NoPort = -1;
        public const int DefaultRtspPort = 554;

        public const string HttpScheme = "http";
        public const string HttpsScheme = "https";
        public const string RtspScheme = "rtsp";
        public const string O3CScheme = "o3c";

        public static readonly string[] HttpAndHttpsSchemes = { HttpScheme, HttpsScheme };
        public static bool IsWebUri(string address)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == HttpScheme || uri.Scheme == HttpsScheme)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasScheme(string address, params string[] schemes)
        {
            // Null or empty input and a null or empty scheme list all give false without parsing.
            if (string.IsNullOrEmpty(address) || schemes is null || schemes.IsEmpty())
            {
                return false;
            }

            // Relative addresses fail TryCreate with UriKind.Absolute, so "cam1/video" gives false
            // even when "http" is in the list.
            return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
                   HasScheme(uri, schemes);
        }

        public static bool HasScheme(Uri uri, params string[] schemes)
        {
            if (uri == null || schemes is null || schemes.IsEmpty())
            {
                return false;
            }

            return schemes.Contains(x => x.Equals(uri.Scheme, StringComparison.InvariantCultureIgnoreCase));
        }

        public static string RemoveProtocol(string address)
        {
            // Removing protocol from the string (i.e. "rtsp://", or "http://", etc.)
            var protocolRegex = new Regex(@"^[0-9a-zA-Z]+:\/\/");
            var match = protocolRegex.Match(address);
            if (!match.Success)
            {
                return address;
            }

            return address.Substring(match.Length);
        }

        /// <summary>
        /// Clean up the address, e.g., remove last "/" of the string.
        /// </summary>
        public static string CleanUpAddress(string address)
        {
            if (address.EndsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                // Only one trailing slash is removed: "cam1//" becomes "cam1/".
                address = address.Substring(0, address.Length - 1);
            }

            return address;
        }

        /// <summary>
        /// Get the Dns safe portion of the supplied address string.
        /// </summary>
        /// <param name="address">The address to extract the host from.</param>
        /// <returns>Host name in punycode.</returns>
        public static string GetDnsSafeHost(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                return address;
            }

            return uri.DnsSafeHost;
        }
    }
}
