/*
 * Checks pure rules without the host: which tokens count as video URLs, how destination paths are
 * normalized, and how a job's progress, status and flags follow its state.
 */
namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

public class RulesTests
{
    [Fact]
    public void ParseManyKeepsHttpUrlsInOrderWithRepeats()
    {
        // Tab, newline and spaces all separate tokens. The ftp URL, the bare file name and /tmp/x
        // are dropped, and the repeated URL is kept.
        var urls = VideoUrlParser.ParseMany(" http://a.example/1\tftp://b.example/2 clip.mp4 /tmp/x\nhttps://c.example/3 http://a.example/1 ");

        Assert.Equal(
            ["http://a.example/1", "https://c.example/3", "http://a.example/1"],
            urls.Select(url => url.AbsoluteUri));
        Assert.Empty(VideoUrlParser.ParseMany(null));
        Assert.Empty(VideoUrlParser.ParseMany("  "));
    }

    [Fact]
    public void TryNormalizeRefusesBlankRelativeAndInvalidPaths()
    {
        // Null, blank, relative and NUL-containing paths are all refused.
        foreach (var folder in new[] { null, " ", "videos", "/tmp/bad\0name" })
        {
            Assert.False(DestinationFolderSettings.TryNormalize(folder, out _));
        }

        // The ".." is resolved and the trailing slash removed, so "/tmp/a/../videos/" becomes
        // "/tmp/videos".
        Assert.True(DestinationFolderSettings.TryNormalize("/tmp/a/../videos/", out var normalized));
        Assert.Equal("/tmp/videos", normalized);
    }

    [Fact]
    public void JobProgressIsClampedNeverGoesBackAndTextFollowsState()
    {
        var job = new VideoDownloadJob(new Uri("http://a.example/1"), new FileInfo("job.log"));
        Assert.Equal(VideoDownloadState.Submitted, job.State);
        Assert.True(job.CanCancel);

        job.Apply(new VideoDownloadProgress(0.5, "50%"));
        // The lower 0.25 leaves Progress at 0.5, but its status text "25%" still replaces the old
        // one.
        job.Apply(new VideoDownloadProgress(0.25, "25%"));
        Assert.Equal((0.5, VideoDownloadState.Downloading, "25%"), (job.Progress, job.State, job.Status));
        Assert.Equal($"{0.5:P0}", job.ProgressText);

        // 1.25 is clamped to 1.0, and a blank status keeps the previous "25%".
        job.Apply(new VideoDownloadProgress(1.25, " "));
        Assert.Equal((1.0, "25%"), (job.Progress, job.Status));

        job.State = VideoDownloadState.Cancelled;
        Assert.Equal("Cancelled", job.ProgressText);
        Assert.False(job.CanCancel);
        job.State = VideoDownloadState.Failed;
        Assert.Equal("Failed", job.ProgressText);
        // Complete overrides Failed and shows "100%" with no log to open.
        job.Complete();
        Assert.Equal(("100%", false), (job.ProgressText, job.CanOpenLog));
    }
}
