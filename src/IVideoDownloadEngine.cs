namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Downloads one video into a folder, writing the engine's output to the job's log.</summary>
public interface IVideoDownloadEngine
{
    Task DownloadAsync(
        Uri url,
        DirectoryInfo outputDirectory,
        FileInfo logFile,
        IProgress<VideoDownloadProgress> progress,
        CancellationToken cancellationToken);
}
