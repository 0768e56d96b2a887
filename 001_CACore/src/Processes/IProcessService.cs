namespace CA.Core.Processes;

public interface IProcessService
{
    /// <summary>
    /// Starts the process; when <paramref name="shouldTerminateWithParent"/> is set, the child is
    /// tracked and killed when this process exits.
    /// </summary>
    void StartProcess(IProcessWrapper process, bool shouldTerminateWithParent);
}

/// <summary>
/// A started child process could not be added to the tracker that ends it with its parent.
/// </summary>
public class ProcessChildTrackerException : Exception
{
    public ProcessChildTrackerException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
