namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Where a download job is in its life; a new job is Submitted.</summary>
public enum VideoDownloadState
{
    Submitted,
    Downloading,
    Completed,
    Cancelled,
    Failed
}
