/*
 * Drives the app's headless host with typed gesture strings such as "click", "type", "pick",
 * "copy", "key", "menu", "row N …" and "wait", and asserts on the text it prints. Each test gets
 * its own host, local video server and temporary destination folder, and Dispose closes the host
 * before the server. Run notes how long the output is before its gestures and returns only the
 * text added after, so each assertion sees just its own step. WaitFor repeats "wait" gestures
 * until a download reaches the expected text.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

/// <summary>Each job of the app, run through the headless host with the gestures a user types.</summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// A fixed "\n" is used so expected strings match the host's output on every platform.
    /// </summary>
    private const string Nl = "\n";
    /// <summary>
    /// The writer's NewLine is set to Nl, so each line the host writes ends the way the expected
    /// strings are built.
    /// </summary>
    private readonly StringWriter output = new() { NewLine = Nl };
    private readonly TestVideoServer server = new();
    /// <summary>
    /// Each test instance gets a new empty folder, so files from other tests can't satisfy
    /// File.Exists checks.
    /// </summary>
    private readonly string folder = TestSetup.NewFolder();
    private readonly HeadlessHost host;

    public HostTests()
    {
        // A fresh settings folder, so no saved destination carries over from another test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestSetup.NewFolder());
        // The host writes all of its output to the shared writer that Run and Printed slice.
        host = new HeadlessHost(output);
        host.Start();
    }

    public void Dispose()
    {
        host.Dispose();
        server.Dispose();
    }

    [Fact]
    public void StartShowsTheFixedWindowAndItsMenus()
    {
        // Offset 0 returns everything printed since Start, which here is just the window and
        // menus.
        var printed = Printed(0);

        Assert.Contains("window: \"\" 600x680, minimum 600x680, maximum 600x680", printed);
        Assert.Contains("menu File: Exit" + Nl + "menu Edit: Copy, Paste" + Nl + "menu View: Open destination folder" + Nl
            + "menu Help: Check for updates, About" + Nl + "summary: No downloads yet", printed);
    }

    [Fact]
    public void BrowseSavesTheNormalizedFolder()
    {
        // The folder is picked with a trailing slash, and the entry shows it without one, which
        // shows the path was normalized.
        Assert.Contains($"DestinationFolderEntry: {folder}{Nl}", Run($"pick {folder}/", "click BrowseFolderButton"));
        // A new settings instance reads what was stored, which proves the folder was saved and not
        // only displayed.
        Assert.Equal(folder, new DestinationFolderSettings().Load());
    }

    [Fact]
    public void DownloadStartsEveryUrlAndSkipsDuplicates()
    {
        ChooseFolder();
        // Two space-separated URLs in one entry are enough to enable the button.
        Assert.Contains("DownloadButton: enabled", Run($"type UrlEntry {server.Url("one.mp4")} {server.Url("two.mp4")}"));
        Run("click DownloadButton");
        // Both files are served at once, so both jobs finish. The entry is then cleared.
        var printed = WaitFor("summary: 0 active  •  2 complete  •  0 failed");
        Assert.Contains($"UrlEntry: {Nl}", printed);
        Assert.True(File.Exists(Path.Combine(folder, "one.mp4")) && File.Exists(Path.Combine(folder, "two.mp4")));

        // Text with no URL leaves the entry as typed and only sets the summary.
        printed = Run("type UrlEntry no link here", "enter UrlEntry");
        Assert.Contains($"summary: Enter a valid HTTP or HTTPS video URL.{Nl}", printed);
        Assert.Contains($"UrlEntry: no link here{Nl}", printed);

        // The slow path sends its bytes over about a minute, so this job is still active when the
        // same URL is sent again.
        Run($"type UrlEntry {server.Url("slow/three.mp4")}", "click DownloadButton");
        Assert.Contains("•  1 duplicate skipped", Run($"type UrlEntry {server.Url("slow/three.mp4")}", "click DownloadButton"));
    }

    [Fact]
    public void CtrlVDownloadsTheClipboardAndLeavesTheEntryAlone()
    {
        ChooseFolder();
        // "copy" puts the URL on the clipboard while the entry holds separate text.
        Run("type UrlEntry draft", $"copy {server.Url("pasted.mp4")}");
        var printed = Run("key Ctrl+V");
        // Ctrl+V starts a row from the clipboard, while the entry keeps "draft".
        Assert.Contains($"row 1: {server.Url("pasted.mp4")} |", printed);
        Assert.Contains($"UrlEntry: draft{Nl}", printed);

        Assert.Contains("summary: Clipboard does not contain a valid video URL.", Run("copy no link", "key Ctrl+V"));
    }

    [Fact]
    public void CancelStopsTheDownload()
    {
        ChooseFolder();
        // A slow URL keeps the download running, so the cancel on row 1 arrives mid-transfer.
        Run($"type UrlEntry {server.Url("slow/long.mp4")}", "click DownloadButton", "row 1 Cancel");
        WaitFor($"row 1: {server.Url("slow/long.mp4")} | Cancelled [Cancel (disabled)]");
    }

    [Fact]
    public void ViewVideoLogOpensTheEngineLog()
    {
        // The stubs/bin folder is resolved five levels up from the test output and put first on
        // PATH, using a Unix ':' separator, so programs the host launches are found there.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        ChooseFolder();
        // The /missing path answers 404, so the job fails and offers its log.
        Run($"type UrlEntry {server.Url("missing.mp4")}", "enter UrlEntry");
        WaitFor("Failed [Cancel (disabled)] [View video log]");

        Assert.DoesNotContain("alert:", Run("row 1 View video log"));
        // Single requires exactly one log file under the destination's logs folder, and that file
        // must record the 404.
        Assert.Contains("404", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs")).Single()));
    }

    [Fact]
    public async Task EditCopyAndPasteUseTheClipboard()
    {
        // The URL is typed with spaces around it, and the clipboard gets it trimmed.
        Assert.Contains("summary: Video URL copied.", Run("type UrlEntry  http://a.example/1 ", "menu Edit/Copy"));
        Assert.Equal("http://a.example/1", await Clipboard.Default.GetTextAsync());
        Assert.Contains("summary: Enter a video URL to copy.", Run("type UrlEntry ", "menu Edit/Copy"));

        // Pasting two URLs puts both into the entry and reports their count.
        var printed = Run("copy http://a.example/1 http://a.example/2", "menu Edit/Paste");
        Assert.Contains($"summary: 2 video URLs pasted.{Nl}", printed);
        Assert.Contains($"UrlEntry: http://a.example/1 http://a.example/2{Nl}", printed);
    }

    [Fact]
    public void OpenDestinationFolderNeedsAFolder()
        => Assert.Contains("summary: Select a destination folder.", Run("menu View/Open destination folder"));

    [Fact]
    public void HelpShowsAboutAndReportsAnUnreachableUpdateFeed()
    {
        // The About text carries the app assembly's version.
        Assert.Contains($"alert: About Video Downloader: Video Downloader {typeof(App).Assembly.GetName().Version}", Run("menu Help/About"));

        // The update feed can't be reached here, so both an alert and a summary message are
        // printed.
        var printed = Run("menu Help/Check for updates");
        Assert.Contains("alert: Check for updates: ", printed);
        Assert.Contains("summary: The update check could not be opened.", printed);
    }

    [Fact]
    public void ExitClosesTheWindowAndEndsTheHost()
    {
        // Run returns false once Exit has closed the window, and it keeps returning false for any
        // later gesture.
        Assert.False(host.Run("menu File/Exit"));
        Assert.EndsWith($"window closed{Nl}", output.ToString());
        Assert.False(host.Run("click DownloadButton"));
    }

    private void ChooseFolder() => Run($"pick {folder}", "click BrowseFolderButton");

    /// <summary>Runs the gestures and returns what the host printed for them.</summary>
    private string Run(params string[] gestures)
    {
        // The writer's current length marks where this step's output begins.
        var start = output.GetStringBuilder().Length;
        foreach (var gesture in gestures)
        {
            // Every gesture must be accepted, and a false result means the host has ended.
            Assert.True(host.Run(gesture));
        }

        return Printed(start);
    }

    private string Printed(int start)
    {
        // The writer is read under its own lock and sliced from start.
        lock (output) return output.ToString()[start..];
    }

    /// <summary>Lets time pass while downloads go on, until the page shows the text.</summary>
    private string WaitFor(string text)
    {
        // Up to 150 rounds of "wait 0.2" are tried before giving up.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            var printed = Run("wait 0.2");
            if (printed.Contains(text)) return printed;
        }

        // The failure message includes the whole output, so it shows what the page did show.
        throw new Xunit.Sdk.XunitException($"The page never showed \"{text}\":{Nl}{output}");
    }
}
