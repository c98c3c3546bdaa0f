/*
 * Collects video URLs from the entry box or the clipboard, parses them into a list, and hands each
 * one to a download manager along with the chosen destination folder. New jobs go to the top of a
 * bound collection, and a summary label shows the active, complete and failed counts. The
 * destination folder is loaded from settings when the page is built and saved again whenever a
 * folder is picked or downloads start. Count changes from the manager are sent to the UI
 * dispatcher. When the page unloads, it unsubscribes from the manager and disposes it.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SoldaLix.Tools.VideoDownloader.Maui;

public partial class MainPage : ContentPage
{
    private readonly DestinationFolderSettings destinationFolderSettings = new();
    private readonly VideoDownloadManager downloadManager = new(new VideoDownloaderEngine());

    /// <summary>
    /// Bound through the page's own BindingContext; StartDownloads inserts at index 0, so the
    /// newest job is listed first.
    /// </summary>
    public ObservableCollection<VideoDownloadJob> Jobs { get; } = new();

    public MainPage()
    {
        InitializeComponent();
        BindingContext = this;
        DestinationFolderEntry.Text = destinationFolderSettings.Load();
        // Paired with the unsubscribe in OnUnloaded.
        downloadManager.CountsChanged += OnCountsChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Reads the clipboard and starts the downloads directly, without putting the text into
    /// UrlEntry. An empty result sets a message and starts nothing.
    /// </summary>
    public async Task PasteAndDownloadAsync()
    {
        try
        {
            var text = await Clipboard.Default.GetTextAsync();
            var urls = VideoUrlParser.ParseMany(text);
            if (urls.Count == 0)
            {
                SummaryLabel.Text = "Clipboard does not contain a valid video URL.";
                return;
            }

            StartDownloads(urls);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SummaryLabel.Text = "The clipboard could not be read.";
            await DisplayAlertAsync("Video Downloader", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    private void OnLoaded(object? sender, EventArgs e) => UrlEntry.Focus();

    private void OnUnloaded(object? sender, EventArgs e)
    {
        downloadManager.CountsChanged -= OnCountsChanged;
        // Unsubscribing before disposal stops any further count events from reaching this page.
        downloadManager.Dispose();
    }

    async void OnBrowseFolderClicked(object? sender, EventArgs e)
    {
        try
        {
            var folder = await WindowsFolderPicker.PickAsync(Window).ConfigureAwait(true);
            // An empty or whitespace result leaves the current folder and the saved setting
            // unchanged.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            destinationFolderSettings.Save(folder);
            // Reloads instead of showing the picked path, so the entry displays the value as Save
            // stored it.
            DestinationFolderEntry.Text = destinationFolderSettings.Load();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await DisplayAlertAsync("Video Downloader", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    internal void OnExitClicked(object? sender, EventArgs e)
    {
        // Closing needs both the running application and this page's window, so nothing happens if
        // either is null.
        if (Window is not null && Application.Current is not null)
        {
            Application.Current.CloseWindow(Window);
        }
    }

    internal async void OnCopyUrlClicked(object? sender, EventArgs e)
    {
        // Only the trimmed text is copied to the clipboard.
        var url = UrlEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            SummaryLabel.Text = "Enter a video URL to copy.";
            return;
        }

        try
        {
            await Clipboard.Default.SetTextAsync(url).ConfigureAwait(true);
            SummaryLabel.Text = "Video URL copied.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SummaryLabel.Text = "The video URL could not be copied.";
        }
    }

    internal async void OnPasteUrlClicked(object? sender, EventArgs e)
    {
        try
        {
            // The whole trimmed clipboard text goes into the entry even when it holds no valid
            // URL; the parsed count only chooses the message. For example, text with two URLs
            // gives "2 video URLs pasted."
            var text = (await Clipboard.Default.GetTextAsync().ConfigureAwait(true))?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                SummaryLabel.Text = "The clipboard does not contain a video URL.";
                return;
            }

            UrlEntry.Text = text;
            UrlEntry.Focus();
            var urlCount = VideoUrlParser.ParseMany(text).Count;
            SummaryLabel.Text = urlCount switch
            {
                0 => "The pasted text does not contain a valid video URL.",
                1 => "Video URL pasted.",
                _ => $"{urlCount} video URLs pasted."
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SummaryLabel.Text = "The clipboard could not be read.";
        }
    }

    internal async void OnOpenDestinationFolderClicked(object? sender, EventArgs e)
    {
        // TryNormalize both checks the entry and supplies the folder path used below.
        if (!DestinationFolderSettings.TryNormalize(DestinationFolderEntry.Text, out var folder))
        {
            SummaryLabel.Text = "Select a destination folder.";
            return;
        }

        try
        {
            // Creating the folder first gives the shell something to open, and UseShellExecute
            // opens it with the system's default handler.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SummaryLabel.Text = "The destination folder could not be opened.";
            await DisplayAlertAsync("Video Downloader", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    internal async void OnCheckForUpdatesClicked(object? sender, EventArgs e)
    {
        SummaryLabel.Text = "Checking for updates...";
        try
        {
            // This catch has no cancellation filter, so every exception, including cancellation,
            // ends in an alert.
            await ManualUpdateService.CheckAsync().ConfigureAwait(true);
            SummaryLabel.Text = "The Windows installer is checking for updates.";
        }
        catch (Exception exception)
        {
            SummaryLabel.Text = "The update check could not be opened.";
            await DisplayAlertAsync("Check for updates", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    internal async void OnAboutClicked(object? sender, EventArgs e)
    {
        await DisplayAlertAsync(
            "About Video Downloader",
            "Video Downloader " + AppInfo.Current.VersionString + "\n\nPublished by Fabrikam Software.",
            "OK").ConfigureAwait(true);
    }

    void OnDownloadRequested(object? sender, EventArgs e)
    {
        // Uses the same parser as OnUrlTextChanged, which enables the button only when this count
        // is above zero.
        var urls = VideoUrlParser.ParseMany(UrlEntry.Text);
        if (urls.Count == 0)
        {
            SummaryLabel.Text = "Enter a valid HTTP or HTTPS video URL.";
            UrlEntry.Focus();
            return;
        }

        StartDownloads(urls);
        // Clears the entry after the URLs have been handed to StartDownloads.
        UrlEntry.Text = string.Empty;
        UrlEntry.Focus();
    }

    void OnUrlTextChanged(object? sender, TextChangedEventArgs e)
        => DownloadButton.IsEnabled = VideoUrlParser.ParseMany(e.NewTextValue).Count > 0;

    void OnCancelDownloadClicked(object? sender, EventArgs e)
    {
        // Each job's button carries its job as CommandParameter; any other sender is ignored.
        if (sender is Button { CommandParameter: VideoDownloadJob job })
        {
            downloadManager.Cancel(job.Id);
        }
    }

    async void OnOpenLogClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: VideoDownloadJob job })
        {
            return;
        }

        // Refresh re-reads the file state so Exists reflects the disk now; a missing log is
        // ignored without a message.
        job.LogFile.Refresh();
        if (!job.LogFile.Exists)
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "notepad.exe",
                UseShellExecute = true,
                ArgumentList = { job.LogFile.FullName }
            });
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Video log", exception.Message, "OK").ConfigureAwait(true);
        }
    }

    void StartDownloads(IReadOnlyList<Uri> urls)
    {
        // The folder is checked before any job starts, so an invalid folder starts none of the
        // URLs.
        if (!DestinationFolderSettings.TryNormalize(DestinationFolderEntry.Text, out var folder))
        {
            SummaryLabel.Text = "Select a destination folder.";
            BrowseFolderButton.Focus();
            return;
        }

        // Saving here keeps the folder that was last used for downloads.
        destinationFolderSettings.Save(folder);
        var directory = new DirectoryInfo(folder);
        var duplicates = 0;
        foreach (var url in urls)
        {
            // A false result counts as a duplicate. For example, three URLs with one already
            // tracked give two new jobs and "1 duplicate skipped".
            if (downloadManager.TryStart(url, directory, out var job))
            {
                Jobs.Insert(0, job);
            }
            else
            {
                duplicates++;
            }
        }

        // UpdateSummary replaces the label text, so the duplicate note must be appended after it.
        UpdateSummary();
        if (duplicates > 0)
        {
            SummaryLabel.Text += $"  •  {duplicates} duplicate{(duplicates == 1 ? string.Empty : "s")} skipped";
        }
    }

    /// <summary>
    /// Dispatch runs UpdateSummary on the page's dispatcher, where label changes belong.
    /// </summary>
    void OnCountsChanged(object? sender, EventArgs e) => Dispatcher.Dispatch(UpdateSummary);

    /// <summary>
    /// Reads the three counters one after another and formats them into a single line.
    /// </summary>
    void UpdateSummary()
    {
        var active = downloadManager.ActiveCount;
        var completed = downloadManager.CompletedCount;
        var failed = downloadManager.FailedCount;
        SummaryLabel.Text = $"{active} active  •  {completed} complete  •  {failed} failed";
    }
}
