/*
 * Downloads a manifest over HTTP into the app's cache folder, then opens the saved file through
 * the shell so the system's handler for that file type takes over. CheckAsync gets the path from
 * GetManifestPath, creates the folder, streams the response body to disk and then launches the
 * file, returning nothing to the caller.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;

namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Downloads the hosted per-user manual-update manifest and hands it off to the Windows installer.</summary>
public static class ManualUpdateService
{
    public const string FeedUri = "https://downloads.example/desktop/VideoDownloader/VideoDownloader.appinstaller";

    public static string GetManifestPath(string cacheDirectory = null)
        => Path.Combine(cacheDirectory ?? FileSystem.CacheDirectory, "VideoDownloader.appinstaller");

    public static async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        var manifestPath = GetManifestPath();
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);

        using var httpClient = new HttpClient();
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory first.
        using var response = await httpClient
            .GetAsync(FeedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws here, before File.Create, so a previously cached manifest is
        // left untouched.
        response.EnsureSuccessStatusCode();

        // File.Create truncates any earlier copy, and the block closes the file before
        // Process.Start opens it.
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var destination = File.Create(manifestPath))
        {
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = manifestPath,
            UseShellExecute = true
        });
    }
}
