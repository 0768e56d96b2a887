/*
 * Copies an IPEndPoint's serialized socket address into a byte array and pins it, giving a stable
 * raw pointer that native structures can embed until Dispose unpins it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CA.Core.Certificates.HttpsBindings
{
    /// <summary>
    ///     Wrapper around unmanaged memory containing IP-address and port.
    /// </summary>
    internal sealed class UnmanagedIpEndpoint : IDisposable
    {
        private GCHandle socketAddressHandle;
        private bool isDisposed;

        public UnmanagedIpEndpoint(IPEndPoint ipEndPoint)
        {
            SocketAddress socketAddress = ipEndPoint.Serialize();
            byte[] backingByteArray = new byte[socketAddress.Size];
            // Copied byte by byte through the SocketAddress indexer; the length is the serialized
            // size, which differs between IPv4 and IPv6.
            for (int i = 0; i < socketAddress.Size; i++)
            {
                backingByteArray[i] = socketAddress[i];
            }

            // The pinned handle stops the garbage collector from moving the array, so IpPointer
            // stays valid until Free.
            socketAddressHandle =
                GCHandle.Alloc(backingByteArray, GCHandleType.Pinned);

            IpPointer = socketAddressHandle.AddrOfPinnedObject();
        }

        public IntPtr IpPointer { get; }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            socketAddressHandle.Free();
            isDisposed = true;
        }
    }
}
