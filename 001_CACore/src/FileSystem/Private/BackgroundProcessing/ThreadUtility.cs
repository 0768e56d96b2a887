/*
 * Lowers the calling thread into background processing mode and returns a Scope whose disposal
 * restores the thread and releases its affinity. The same thread must dispose the scope, since the
 * restore applies to the current thread handle.
 */
namespace CA.Core.FileSystem.Private.BackgroundProcessing
{
    using System.Threading;

    internal class ThreadUtility
    {
        public const int ThreadModeBackgroundBegin = 0x00010000;

        public const int ThreadModeBackgroundEnd = 0x00020000;

        internal static Scope EnterBackgroundProcessingMode()
        {
            // Keeps the managed thread bound to one OS thread, so the later restore reaches the
            // same OS thread whose mode was changed.
            Thread.BeginThreadAffinity();

            var threadHandle = NativeMethods.GetCurrentThread();

            if (!NativeMethods.SetThreadPriority(threadHandle, ThreadModeBackgroundBegin))
            {
                // On failure the affinity is released at once, and Empty is returned so callers
                // can still dispose the result the same way.
                Thread.EndThreadAffinity();
                return Scope.Empty;
            }

            return Scope.Create(() =>
            {
                NativeMethods.SetThreadPriority(threadHandle, ThreadModeBackgroundEnd);
                Thread.EndThreadAffinity();
            });
        }
    }
}
