namespace CA.Core.Lifecycle
{
    /// <summary>A service that the host starts once its dependencies are in place.</summary>
    public interface IStartableService
    {
        void Start();
    }
}
