namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

public class EngineDownloadTests
{
    [Fact]
    public async Task DownloadsThroughTheEngineAndReportsItsFailure()
    {
        using var server = new TestVideoServer();
        var folder = new DirectoryInfo(TestSetup.NewFolder());
        using var manager = new VideoDownloadManager(new VideoDownloaderEngine());

        Assert.True(manager.TryStart(new Uri(server.Url("clip.mp4")), folder, out var done));
        Assert.True(manager.TryStart(new Uri(server.Url("missing.mp4")), folder, out var failed));
        await manager.WhenIdleAsync();

        Assert.Equal((1, 1), (manager.CompletedCount, manager.FailedCount));
        Assert.Equal(TestVideoServer.VideoLength, new FileInfo(Path.Combine(folder.FullName, "clip.mp4")).Length);
        var log = File.ReadAllText(done.LogFile.FullName);
        Assert.Contains("100%", log);
        Assert.Contains("Saved clip.mp4", log);
        Assert.Contains("404", failed.Status);
        Assert.Contains(failed.Status, File.ReadAllText(failed.LogFile.FullName));
    }
}
