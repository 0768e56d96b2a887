/*
 * Reads and removes the TLS certificate bindings that the Windows HTTP Server API keeps for an IP
 * address and port. Each public call wraps its native work between TryInitializeHttpApi and a
 * TerminateHttpApi in a finally block, so the API is initialized only for the length of one call.
 * The public-certificate lookup reuses the thumbprint lookup, then fetches the certificate from
 * the personal store through the injected ICertificateStore. Native structures are built in
 * CoTaskMem buffers whose embedded pointers refer to pinned endpoint bytes, and all of them are
 * freed before the method returns.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;

namespace CA.Core.Certificates.HttpsBindings
{
    /// <summary>
    ///     Helper class for binding IP-addresses and ports to certificates (typically required to enable HTTPS).
    /// </summary>
    /// <remarks>
    ///     All unmanaged code should be safe for the garbage collector
    /// </remarks>
    internal sealed class HttpsBinder : IHttpsBinder
    {
        /// <summary>
        ///     Special marker value that should be given to HTTPAPI since the specification requires a specific version to be
        ///     used.
        /// </summary>
        private static readonly NativeMethods.HttpApiVersion HttpApiVersion10 =
            new NativeMethods.HttpApiVersion(1, 0);

        /// <summary>
        /// Used only to turn a thumbprint into a certificate; the binder itself only reads from the
        /// store.
        /// </summary>
        private readonly ICertificateStore certificateStore;

        public HttpsBinder(ICertificateStore certificateStore)
        {
            this.certificateStore = certificateStore;
        }

        /// <summary>
        ///     Removes the binding.
        /// </summary>
        /// <param name="ipEndPoint">IP-address and port to unbind.</param>
        /// <returns><c>true</c> if the unbind succeeds, otherwise <c>false</c>.</returns>
        public bool TryUnbindCertificate(IPEndPoint ipEndPoint)
        {
            // If initialization fails, nothing has been allocated yet, so returning early needs no
            // cleanup. TerminateHttpApi is skipped as well, because it would pair with a failed
            // initialize.
            if (!TryInitializeHttpApi())
            {
                return false;
            }

            // The pinned address's pointer goes into the key struct and must stay valid until the
            // delete call returns, which is why disposal waits for the finally block.
            UnmanagedIpEndpoint unmanagedIpEndpoint = new UnmanagedIpEndpoint(ipEndPoint);
            // Starts at zero so the finally block can free it even when an exception is thrown
            // before allocation; FreeCoTaskMem ignores IntPtr.Zero.
            IntPtr memorySetPointer = IntPtr.Zero;

            try
            {
                // Only the key (address and port) is filled in; the delete call needs no
                // certificate parameters, so ParamDesc stays default.
                NativeMethods.HttpServiceConfigSslSet httpAddSslConfigSet = new NativeMethods.HttpServiceConfigSslSet {
                    KeyDesc = new NativeMethods.HttpServiceConfigSslKey {
                        pIpPort = unmanagedIpEndpoint.IpPointer
                    }
                };

                // The length passed to the native call is the marshaled size of the whole set
                // structure, the same size that was allocated.
                int memorySetSize = Marshal.SizeOf(typeof(NativeMethods.HttpServiceConfigSslSet));
                memorySetPointer = Marshal.AllocCoTaskMem(memorySetSize);
                Marshal.StructureToPtr(httpAddSslConfigSet, memorySetPointer, true);

                uint result = DeleteServiceConfiguration(memorySetPointer, memorySetSize);

                // Any nonzero status, including the one for a port that had no binding, is
                // reported as false without logging.
                return result == 0;
            }
            finally
            {
                Marshal.FreeCoTaskMem(memorySetPointer);
                unmanagedIpEndpoint.Dispose();
                TerminateHttpApi();
            }
        }

        /// <summary>
        /// Returns the bound certificate hash as an uppercase hex string without separators, or
        /// null when the API cannot be initialized or the query fails.
        /// </summary>
        public string GetBoundCertificateThumbprintOrDefault(IPEndPoint ipEndPoint)
        {
            if (!TryInitializeHttpApi())
            {
                return null;
            }

            try
            {
                // The query wrapper owns both the pinned endpoint and the query buffer; disposing
                // it only after SendQuery keeps both pointers valid across both native calls.
                using (SslQuery query = new SslQuery(ipEndPoint))
                {
                    return SendQuery(query);
                }
            }
            finally
            {
                TerminateHttpApi();
            }
        }

        public X509Certificate2 GetBoundPublicCertificateOrDefault(IPEndPoint ipEndPoint)
        {
            // Null covers both failed initialization and no binding, and in either case no store
            // lookup happens.
            string boundThumbprint = GetBoundCertificateThumbprintOrDefault(ipEndPoint);
            if (boundThumbprint == null)
            {
                return null;
            }

            // Looks the thumbprint up in StoreName.My and passes on whatever ICertificateStore
            // returns, including null.
            return certificateStore
                .GetPublicCertificateByThumbprintOrDefault(StoreName.My, boundThumbprint);
        }

        private string SendQuery(SslQuery query)
        {
            const uint ERROR_INSUFFICIENT_BUFFER = 122;
            const uint NO_ERROR = 0;

            // The first call passes no buffer, only to learn the needed size through returnLength;
            // when a binding exists, the API answers ERROR_INSUFFICIENT_BUFFER.
            uint result = QueryServiceConfiguration(query, IntPtr.Zero, 0, out int returnLength);

            // Any other result, such as the error for a missing binding, skips straight to the
            // warning and a null return.
            if (result == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr pointer = Marshal.AllocCoTaskMem(returnLength);

                try
                {
                    // The second call fills the buffer. The returned struct's hash pointer points
                    // inside this same buffer, so the hash is copied out before the finally block
                    // frees it.
                    result = QueryServiceConfiguration(query, pointer, returnLength, out int _);

                    if (result == NO_ERROR)
                    {
                        NativeMethods.HttpServiceConfigSslSet httpServiceConfigSslSet = (NativeMethods.HttpServiceConfigSslSet)Marshal.PtrToStructure(pointer, typeof(NativeMethods.HttpServiceConfigSslSet));
                        byte[] hashByteArray = new byte[httpServiceConfigSslSet.ParamDesc.SslHashLength];
                        Marshal.Copy(httpServiceConfigSslSet.ParamDesc.pSslHash, hashByteArray, 0, httpServiceConfigSslSet.ParamDesc.SslHashLength);

                        // BitConverter joins byte pairs with dashes; for example, bytes 0x1A and
                        // 0x2B become "1A-2B" and then "1A2B", with uppercase letters.
                        return BitConverter.ToString(hashByteArray).Replace("-", "", StringComparison.Ordinal);
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pointer);
                }
            }

            // Reached both when the first call returns something other than
            // ERROR_INSUFFICIENT_BUFFER and when the second call fails.
            Log.Warn($"Failed to query service configuration, result was '{result}'.");
            return null;
        }

        private static void TerminateHttpApi()
        {
            const uint HTTP_INITIALIZE_CONFIG = 0x00000002;
            const uint NO_ERROR = 0;

            // Passes the same config flag as TryInitializeHttpApi so the two calls pair up.
            uint returnCode = NativeMethods.HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (returnCode != NO_ERROR)
            {
                Log.Warn($"Failed to terminate HTTP API. Result: '{returnCode}'");
            }
        }

        private static bool TryInitializeHttpApi()
        {
            const uint HTTP_INITIALIZE_CONFIG = 0x00000002;
            const uint NO_ERROR = 0;

            uint errorCode = NativeMethods.HttpInitialize(HttpApiVersion10, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (errorCode != NO_ERROR)
            {
                Log.Warn($"Couldn't initialize HTTPAPI. Return code: '{errorCode}'");
                return false;
            }

            return true;
        }

        private static uint QueryServiceConfiguration(
            SslQuery query,
            IntPtr outputPointer,
            int outputLength,
            out int returnLength)
        {
            // The service handle and overlapped arguments are zero, so the call is synchronous;
            // the config id selects the SSL certificate binding table.
            return NativeMethods.HttpQueryServiceConfiguration(
                IntPtr.Zero,
                NativeMethods.HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                query.Pointer,
                query.Size,
                outputPointer,
                outputLength,
                out returnLength,
                IntPtr.Zero);
        }

        private static uint DeleteServiceConfiguration(IntPtr configInfoPointer, int configInfoSize)
        {
            return NativeMethods.HttpDeleteServiceConfiguration(
                IntPtr.Zero,
                NativeMethods.HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                configInfoPointer,
                configInfoSize,
                IntPtr.Zero);
        }
    }
}
