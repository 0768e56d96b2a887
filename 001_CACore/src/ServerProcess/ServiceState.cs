namespace CA.Core.ServerProcess
{
    /// <summary>
    /// Service states
    /// http://msdn.microsoft.com/en-us/library/system.serviceprocess.servicecontrollerstatus.aspx
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// The service state is unkown.
        /// </summary>
        Unknown,
        /// <summary>
        /// The service is running
        /// </summary>
        Running,
        /// <summary>
        /// The service has stopped
        /// </summary>
        Stopped,
        /// <summary>
        /// The service is running but in a paused state.
        /// </summary>
        Paused,
        /// <summary>
        /// The service's state is going to change from an running to a paused state.
        /// </summary>
        PausePending,
        /// <summary>
        /// The service's state is going to change from a stopped state to a running state
        /// </summary>
        StartPending,
        /// <summary>
        /// The service is going to change from a pause state to a running state
        /// </summary>
        ContinuePending,
        /// <summary>
        /// The service is changing from a running state to a stopped state
        /// </summary>
        StopPending
    }
}
