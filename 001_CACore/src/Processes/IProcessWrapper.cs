/*
 * The members of a child process that callers use, so a process can be started through
 * IProcessService.
 */
using System.Diagnostics;

namespace CA.Core.Processes;

public interface IProcessWrapper : IDisposable
{
    ProcessStartInfo StartInfo { get; set; }

    bool EnableRaisingEvents { get; set; }

    int Id { get; }

    bool HasExited { get; }

    int ExitCode { get; }

    event DataReceivedEventHandler ErrorDataReceived;

    event DataReceivedEventHandler OutputDataReceived;

    bool Start();

    void BeginErrorReadLine();

    void BeginOutputReadLine();

    bool WaitForExit(int milliseconds);
}

public class ProcessWrapper : Process, IProcessWrapper
{
}
