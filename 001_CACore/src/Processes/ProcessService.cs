/*
 * Starts child processes. Tracked children are killed, with their own children, when this
 * process exits.
 */
using System.Diagnostics;

namespace CA.Core.Processes;

public class ProcessService : IProcessService
{
    public void StartProcess(IProcessWrapper process, bool shouldTerminateWithParent)
    {
        process.Start();
        if (!shouldTerminateWithParent)
        {
            return;
        }

        try
        {
            int processId = process.Id;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => KillIfRunning(processId);
        }
        catch (InvalidOperationException e)
        {
            throw new ProcessChildTrackerException("Failed to track the started process.", e);
        }
    }

    private static void KillIfRunning(int processId)
    {
        try
        {
            Process.GetProcessById(processId).Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // The child has already exited.
        }
    }
}
