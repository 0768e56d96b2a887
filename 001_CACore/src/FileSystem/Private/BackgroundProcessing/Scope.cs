/*
 * An IDisposable that runs a given action when it is disposed. The action runs at most once, and
 * the shared Empty instance does nothing.
 */
namespace CA.Core.FileSystem.Private.BackgroundProcessing
{
    using System;

    internal sealed class Scope : IDisposable
    {
        public static readonly Scope Empty = new Scope(null);
        private Action disposedAction;

        private Scope(Action disposedAction)
        {
            this.disposedAction = disposedAction;
        }

        public static Scope Create(Action disposedAction)
        {
            return new Scope(disposedAction);
        }

        /// <summary>
        /// The action is cleared after its first run, so further Dispose calls are no-ops.
        /// </summary>
        public void Dispose()
        {
            if (this.disposedAction != null)
            {
                this.disposedAction.Invoke();
                this.disposedAction = null;
            }
        }
    }
}
