/*
 * Declares P/Invoke entry points into httpapi.dll and the managed mirrors of the structures that
 * HttpsBinder passes to them. Each function returns its status directly as a uint, which is what
 * the callers test. The structs rely on sequential default layout, so that Marshal.SizeOf and
 * StructureToPtr produce the memory layout the native side reads; fields must not be reordered,
 * added or removed.
 */
using System;
using System.Runtime.InteropServices;

namespace CA.Core.Certificates.HttpsBindings
{
    /// <summary>
    ///     Declares native methods.
    ///     All code contained herein shall be safe for the garbage collector
    /// </summary>
    internal class NativeMethods
    {
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpInitialize(HttpApiVersion version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(uint flags, IntPtr reserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpDeleteServiceConfiguration(
            IntPtr serviceHandle,
            HttpServiceConfigId configId,
            IntPtr configInformation,
            int configInformationLength,
            IntPtr overlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpQueryServiceConfiguration(
            IntPtr serviceHandle,
            HttpServiceConfigId configId,
            IntPtr input,
            int inputLength,
            IntPtr output,
            int outputLength,
            out int returnLength,
            IntPtr overLapped);

        #region Constant and Struct Definitions

        /// <summary>
        /// Values are implicit and sequential, 0 to 3. HttpsBinder passes
        /// HttpServiceConfigSSLCertInfo, which is 1, so inserting a member before it would change
        /// the value sent to the native call.
        /// </summary>
        public enum HttpServiceConfigId
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// SslQuery uses only HttpServiceConfigQueryExact (0), which looks up one specific address
        /// and port.
        /// </summary>
        public enum HttpServiceConfigQueryType
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Two 16-bit fields with 2-byte packing make a 4-byte struct, passed by value to
        /// HttpInitialize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct HttpApiVersion
        {
            public ushort HttpApiMajorVersion;

            public ushort HttpApiMinorVersion;

            public HttpApiVersion(ushort majorVersion, ushort minorVersion)
            {
                HttpApiMajorVersion = majorVersion;
                HttpApiMinorVersion = minorVersion;
            }
        }

        public struct HttpServiceConfigSslKey
        {
            /// <summary>
            /// Points at serialized socket address bytes owned by an UnmanagedIpEndpoint, which
            /// must stay pinned while this struct is in native use.
            /// </summary>
            public IntPtr pIpPort;
        }

        /// <summary>
        /// Corresponds to the HTTP_SERVICE_CONFIG_SSL_PARAM native structure.
        /// </summary>
        /// <remarks>
        /// Consumers must keep in memory.
        /// </remarks>
        public struct HttpServiceConfigSslParam
        {
            /// <summary>
            /// SendQuery reads these two fields; the length tells how many bytes to copy from
            /// pSslHash.
            /// </summary>
            public int SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] pSslCertStoreName;

            public int DefaultCertCheckMode;
            public int DefaultRevocationFreshnessTime;
            public int DefaultRevocationUrlRetrievalTimeout;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] pDefaultSslCtlIdentifier;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] pDefaultSslCtlStoreName;

            public int DefaultFlags;
        }

        public struct HttpServiceConfigSslQuery
        {
            public HttpServiceConfigQueryType QueryDesc;
            public HttpServiceConfigSslKey KeyDesc;
            /// <summary>
            /// SslQuery leaves this at zero and only ever issues the exact query type.
            /// </summary>
            public uint dwToken;
        }

        public struct HttpServiceConfigSslSet
        {
            public HttpServiceConfigSslKey KeyDesc;
            public HttpServiceConfigSslParam ParamDesc;
        }

        #endregion
    }
}
