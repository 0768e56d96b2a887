namespace CA.Core.Lifecycle
{
    /// <summary>A service that the host stops when it shuts down.</summary>
    public interface IStoppableService
    {
        void Stop();
    }
}
