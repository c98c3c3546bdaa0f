/*
 * Runs downloads through one shared engine, allowing at most one active job per absolute URL.
 * TryStart reserves the URL, creates a log file, starts RunAsync and hands its task to
 * ObserveCompletionAsync, which releases the URL, task and cancellation source and raises
 * CountsChanged. RunAsync turns the engine's outcome into the job's completed, cancelled or failed
 * state. Every job's source is linked to the lifetime source, which Dispose cancels.
 */
using System.Collections.Concurrent;

namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Runs independent downloads concurrently in this UI process with one shared download engine.</summary>
public sealed class VideoDownloadManager : IDisposable
{
    private readonly IVideoDownloadEngine engine;
    private readonly ConcurrentDictionary<Guid, Task> activeTasks = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> cancellations = new();
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> activeUrls = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource lifetimeCancellation = new();
    private int completedCount;
    private int failedCount;

    public VideoDownloadManager(IVideoDownloadEngine engine) => this.engine = engine;

    public int ActiveCount => activeTasks.Count;
    public int CompletedCount => Volatile.Read(ref completedCount);
    public int FailedCount => Volatile.Read(ref failedCount);
    public event EventHandler CountsChanged;

    public bool TryStart(Uri url, DirectoryInfo outputDirectory, out VideoDownloadJob job)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(outputDirectory);
        // Once Dispose has cancelled the lifetime source, new starts throw.
        ObjectDisposedException.ThrowIf(lifetimeCancellation.IsCancellationRequested, this);

        job = null;
        var urlKey = url.AbsoluteUri;
        // TryAdd is atomic, so of two concurrent calls for the same URL only one proceeds; the
        // other returns false with job null.
        if (!activeUrls.TryAdd(urlKey, 0)) return false;

        try
        {
            var logDirectory = Directory.CreateDirectory(Path.Combine(outputDirectory.FullName, "logs"));
            // The UTC timestamp to milliseconds plus a GUID keeps names distinct even for jobs
            // started in the same millisecond.
            var logFile = new FileInfo(Path.Combine(logDirectory.FullName, $"video-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.log"));
            using (File.Create(logFile.FullName)) { }

            job = new VideoDownloadJob(url, logFile);
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCancellation.Token);
            cancellations[job.Id] = cancellation;
            // Progress captures the calling thread's synchronization context, so when TryStart
            // runs on the UI thread, Apply is posted back to it.
            var progress = new Progress<VideoDownloadProgress>(job.Apply);
            // RunAsync may finish before the next line stores it; the observer is attached
            // afterwards, so removal always follows the add.
            var task = RunAsync(job, outputDirectory, logFile, progress, cancellation.Token);
            activeTasks[job.Id] = task;
            CountsChanged?.Invoke(this, EventArgs.Empty);
            _ = ObserveCompletionAsync(job.Id, urlKey, task);
            return true;
        }
        catch
        {
            // Releases the reservation if setup fails, so the same URL can be retried.
            activeUrls.TryRemove(urlKey, out _);
            throw;
        }
    }

    public void CancelAll()
    {
        // Cancel passes over a job whose completion disposed its source meanwhile, so the rest are
        // still cancelled.
        foreach (var jobId in cancellations.Keys) Cancel(jobId);
    }

    public bool Cancel(Guid jobId)
    {
        // An unknown or already-finished job returns false.
        if (!cancellations.TryGetValue(jobId, out var cancellation)) return false;
        try { cancellation.Cancel(); return true; }
        catch (ObjectDisposedException) { return false; }
    }

    public async Task WhenIdleAsync()
    {
        while (true)
        {
            // Snapshots are repeated, so tasks started while awaiting are awaited on the next
            // pass.
            var tasks = activeTasks.Values.ToArray();
            if (tasks.Length == 0) return;
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here.
        if (lifetimeCancellation.IsCancellationRequested) return;
        lifetimeCancellation.Cancel();
        CancelAll();
        lifetimeCancellation.Dispose();
    }

    private async Task RunAsync(
        VideoDownloadJob job,
        DirectoryInfo outputDirectory,
        FileInfo logFile,
        IProgress<VideoDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            await engine.DownloadAsync(job.Url, outputDirectory, logFile, progress, cancellationToken);
            job.Complete();
            Interlocked.Increment(ref completedCount);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            job.State = VideoDownloadState.Cancelled;
            job.Status = "Cancelled";
        }
        catch (Exception exception)
        {
            job.State = VideoDownloadState.Failed;
            job.Status = exception.Message;
            Interlocked.Increment(ref failedCount);
        }
    }

    private async Task ObserveCompletionAsync(Guid jobId, string urlKey, Task task)
    {
        // RunAsync catches exceptions, so this await returns normally and the cleanup below runs.
        await task.ConfigureAwait(false);
        activeUrls.TryRemove(urlKey, out _);
        activeTasks.TryRemove(jobId, out _);
        if (cancellations.TryRemove(jobId, out var cancellation)) cancellation.Dispose();
        CountsChanged?.Invoke(this, EventArgs.Empty);
    }
}
