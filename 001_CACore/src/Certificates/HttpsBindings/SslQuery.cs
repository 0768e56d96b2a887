/*
 * Builds an exact-match SSL binding query for one endpoint in a CoTaskMem buffer and exposes its
 * address and size for HttpQueryServiceConfiguration. The buffer embeds a pointer to the pinned
 * endpoint bytes, so the two live together and Dispose frees them together.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using CA.Core.Certificates.HttpsBindings;

namespace CA.Core.Certificates.HttpsBindings
{
    /// <summary>
    /// Wrapper around unmanaged memory containing HttpServiceConfigSslQuery.
    /// </summary>
    internal sealed class SslQuery : IDisposable
    {
        private readonly UnmanagedIpEndpoint unmanagedIpEndpoint;
        private bool isDisposed;

        public SslQuery(IPEndPoint ipEndPoint)
        {
            NativeMethods.HttpServiceConfigSslQuery query = new NativeMethods.HttpServiceConfigSslQuery {
                QueryDesc = NativeMethods.HttpServiceConfigQueryType.HttpServiceConfigQueryExact,
                KeyDesc = new NativeMethods.HttpServiceConfigSslKey()
            };

            unmanagedIpEndpoint = new UnmanagedIpEndpoint(ipEndPoint);

            // Must be set before StructureToPtr copies the struct, since the native side reads the
            // pointer from the buffer, not from this local.
            query.KeyDesc.pIpPort = unmanagedIpEndpoint.IpPointer;
            Size = Marshal.SizeOf(typeof(NativeMethods.HttpServiceConfigSslQuery));

            Pointer = Marshal.AllocCoTaskMem(Size);
            Marshal.StructureToPtr(query, Pointer, true);
        }

        public IntPtr Pointer { get; }

        public int Size { get; }

        public void Dispose()
        {
            // A second Dispose returns early, so neither the handle nor the buffer is freed twice.
            if (isDisposed)
            {
                return;
            }

            unmanagedIpEndpoint.Dispose();
            Marshal.FreeCoTaskMem(Pointer);
            isDisposed = true;
        }
    }
}
