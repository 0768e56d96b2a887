/*
 * Checks that a started JobProcessor runs enqueued jobs one at a time, in the order they were
 * queued.
 */
using CA.Core.Threading.JobProcessing;
using Xunit;

namespace Tests.CACore;

public class JobProcessorTests
{
    [Fact]
    public void EnqueuedJobsRunInOrder()
    {
        var processor = new JobProcessor(1, ThreadPriority.Normal, "test", true);
        var done = new List<int>();
        using var allDone = new ManualResetEventSlim();
        processor.Start();
        for (int i = 0; i < 5; i++)
        {
            // The for variable is shared by all iterations, so copying it gives each job its own
            // number.
            int n = i;
            processor.Enqueue(() => { lock (done) { done.Add(n); if (done.Count == 5) allDone.Set(); } });
        }

        Assert.True(allDone.Wait(TimeSpan.FromSeconds(10)));
        processor.Stop();
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, done);
    }
}
