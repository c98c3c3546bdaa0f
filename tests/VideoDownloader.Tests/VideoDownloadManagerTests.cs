/*
 * Tests VideoDownloadManager with engines whose behavior follows the URL or a shared gate, so no
 * network is needed. The tests check that an active URL can't start twice, that cancelling or
 * failing ends a job in the right state with the right counts, and that CancelAll survives jobs
 * ending while it runs. WhenIdleAsync is awaited before counts are read, so each job has settled.
 */
namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

public class VideoDownloadManagerTests
{
    /// <summary>Waits until cancelled, except that a URL with "fail" throws and one with "done" completes.</summary>
    private sealed class ScriptedEngine : IVideoDownloadEngine
    {
        /// <summary>
        /// The result depends only on the URL path: "/fail" faults at once, "/done" completes at
        /// once, and any other path waits until its token is cancelled.
        /// </summary>
        public Task DownloadAsync(Uri url, DirectoryInfo outputDirectory, FileInfo logFile, IProgress<VideoDownloadProgress> progress, CancellationToken cancellationToken)
            => url.AbsolutePath switch
            {
                "/fail" => Task.FromException(new InvalidOperationException("No such video.")),
                "/done" => Task.CompletedTask,
                _ => Task.Delay(Timeout.Infinite, cancellationToken)
            };
    }

    /// <summary>
    /// Each test instance gets its own folder for output and logs.
    /// </summary>
    private readonly DirectoryInfo folder = new(TestSetup.NewFolder());

    [Fact]
    public async Task ActiveUrlIsRefusedAndCancelGivesCancelled()
    {
        using var manager = new VideoDownloadManager(new ScriptedEngine());
        var url = new Uri("http://a.example/wait");

        Assert.True(manager.TryStart(url, folder, out var job));
        // The same URL is refused while its first job is still active.
        Assert.False(manager.TryStart(url, folder, out _));
        Assert.Equal(1, manager.ActiveCount);
        // The job's log file already exists as soon as TryStart succeeds.
        Assert.True(job.LogFile.Exists);

        Assert.True(manager.Cancel(job.Id));
        await manager.WhenIdleAsync();
        Assert.Equal((VideoDownloadState.Cancelled, "Cancelled"), (job.State, job.Status));
        // A cancelled job is counted as neither completed nor failed, so all three counts are
        // zero.
        Assert.Equal((0, 0, 0), (manager.ActiveCount, manager.CompletedCount, manager.FailedCount));
        // Once the earlier job has ended, the same URL can start again.
        Assert.True(manager.TryStart(url, folder, out _));
    }

    [Fact]
    public async Task FailingEngineGivesFailedWithItsMessage()
    {
        using var manager = new VideoDownloadManager(new ScriptedEngine());
        Assert.True(manager.TryStart(new Uri("http://a.example/fail"), folder, out var failed));
        Assert.True(manager.TryStart(new Uri("http://a.example/done"), folder, out var done));
        // Both jobs end at once, so WhenIdleAsync returns after the failure and the completion are
        // both recorded.
        await manager.WhenIdleAsync();

        Assert.Equal((VideoDownloadState.Failed, "No such video."), (failed.State, failed.Status));
        Assert.Equal((VideoDownloadState.Completed, 1.0), (done.State, done.Progress));
        Assert.Equal((0, 1, 1), (manager.ActiveCount, manager.CompletedCount, manager.FailedCount));
    }

    /// <summary>Every job waits on one gate that the first cancellation opens.</summary>
    private sealed class SharedGateEngine : IVideoDownloadEngine
    {
        /// <summary>
        /// One completion source is shared by every job this engine runs.
        /// </summary>
        private readonly TaskCompletionSource gate = new();

        public async Task DownloadAsync(Uri url, DirectoryInfo outputDirectory, FileInfo logFile, IProgress<VideoDownloadProgress> progress, CancellationToken cancellationToken)
        {
            // The first cancelled token completes the shared gate, which releases every waiting
            // job at once.
            using (cancellationToken.Register(() => gate.TrySetResult())) await gate.Task;
        }
    }

    [Fact]
    public async Task CancelAllGoesOnPastAJobThatEndsWhileItRuns()
    {
        // No synchronization context, so a job that the first cancel ends completes inline.
        await Task.Run(async () =>
        {
            using var manager = new VideoDownloadManager(new SharedGateEngine());
            Assert.True(manager.TryStart(new Uri("http://a.example/one"), folder, out _));
            Assert.True(manager.TryStart(new Uri("http://a.example/two"), folder, out _));
            // Cancelling the first job opens the gate, so the second job can end inside this call.
            // The test passes only if CancelAll handles that and every job still ends.
            manager.CancelAll();
            await manager.WhenIdleAsync();
            Assert.Equal(0, manager.ActiveCount);
        });
    }
}
