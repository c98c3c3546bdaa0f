/*
 * Holds the observable state of one download and raises PropertyChanged so bound UI refreshes. The
 * manager drives it through the internal setters, Apply for each progress report and Complete on
 * success. ProgressText, CanCancel and CanOpenLog are computed on read and announced whenever
 * State actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Tracks a user-submitted video download independently from any other job.</summary>
public sealed class VideoDownloadJob : INotifyPropertyChanged
{
    private double progress;
    private string status = "Starting…";
    private VideoDownloadState state;

    public VideoDownloadJob(Uri url, FileInfo logFile)
    {
        Id = Guid.NewGuid();
        Url = url;
        LogFile = logFile;
    }

    public Guid Id { get; }
    public Uri Url { get; }
    public FileInfo LogFile { get; }
    public string UrlText => Url.AbsoluteUri;

    public double Progress
    {
        get => progress;
        // Out-of-range reports are pinned, so 1.3 is stored as 1 and -0.2 as 0.
        internal set => SetField(ref progress, Math.Clamp(value, 0, 1));
    }

    /// <summary>
    /// Only the non-terminal states show a percentage, e.g. 0.42 formats as 42% under en-US
    /// culture.
    /// </summary>
    public string ProgressText => State switch
    {
        VideoDownloadState.Completed => "100%",
        VideoDownloadState.Cancelled => "Cancelled",
        VideoDownloadState.Failed => "Failed",
        _ => $"{Progress:P0}"
    };

    public bool CanCancel => State is VideoDownloadState.Submitted or VideoDownloadState.Downloading;
    public bool CanOpenLog => State is not VideoDownloadState.Completed;

    public string Status
    {
        get => status;
        internal set => SetField(ref status, value);
    }

    public VideoDownloadState State
    {
        get => state;
        internal set
        {
            // Dependent properties are announced only on a real change, so repeated Downloading
            // assignments from Apply stay silent.
            if (SetField(ref state, value))
            {
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanOpenLog));
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    internal void Apply(VideoDownloadProgress update)
    {
        State = VideoDownloadState.Downloading;
        // Math.Max keeps the bar from moving backwards: with 0.6 stored, a 0.4 report keeps 0.6.
        // ProgressText is raised here because the Progress setter announces only itself.
        if (update.Fraction is { } fraction) { Progress = Math.Max(Progress, fraction); OnPropertyChanged(nameof(ProgressText)); }
        // Blank messages keep the previous status text.
        if (!String.IsNullOrWhiteSpace(update.Message)) Status = update.Message;
    }

    internal void Complete()
    {
        State = VideoDownloadState.Completed;
        Progress = 1;
        Status = "Complete";
        OnPropertyChanged(nameof(ProgressText));
    }

    /// <summary>
    /// Returns whether the value changed, and CallerMemberName supplies the calling property's name
    /// for the event.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
