/*
 * Finds the engine executable, first from optional development overrides and otherwise from a
 * per-release install folder, downloading and unpacking a release package when that folder lacks
 * the executable. ResolveAsync reads a JSON manifest and checks it, then derives the install
 * folder from the manifest's version and hash. Under a lock it streams the package to a temporary
 * staging folder, compares the package's SHA-256 with the manifest, extracts it with a path check,
 * and moves the payload into place. The staging folder is deleted whether installation succeeds or
 * fails.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace SoldaLix.Tools.VideoDownloader.Maui;

public sealed class EnginePathResolver
{
    public const string EnvironmentVariableName = "SOLDALIX_VIDEO_DOWNLOADER_ENGINE";
    public const string EngineFileName = "VideoDownloader.Engine.exe";
    public const string ManifestFileName = "VideoDownloader.Engine.json";

    /// <summary>
    /// Static with a count of one, so every instance in the process shares it and only one caller
    /// at a time downloads and moves files into the install root.
    /// </summary>
    private static readonly SemaphoreSlim InstallLock = new(1, 1);
    private readonly HttpClient httpClient;
    private readonly string manifestPath;
    private readonly string installRoot;
    private readonly bool allowDevelopmentOverrides;

    /// <summary>
    /// Every argument is optional: a null client makes the instance create its own HttpClient, the
    /// manifest defaults to a file beside the application binaries, and the install root defaults
    /// to a folder under local application data.
    /// </summary>
    public EnginePathResolver(
        HttpClient? httpClient = null,
        string? manifestPath = null,
        bool allowDevelopmentOverrides = true,
        string? installRoot = null)
    {
        this.allowDevelopmentOverrides = allowDevelopmentOverrides;
        this.httpClient = httpClient ?? new HttpClient();
        this.manifestPath = manifestPath ?? Path.Combine(AppContext.BaseDirectory, ManifestFileName);
        this.installRoot = installRoot
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Fabrikam Software",
                "VideoDownloader",
                "Engine");
    }

    public async Task<string> ResolveAsync(
        IProgress<VideoDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string? configuredPath = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        // With overrides allowed, the environment variable is tried first and then
        // artifacts/engine under the current working directory; the first existing file wins. Null
        // or whitespace values are skipped, and with overrides off the loop has nothing to check.
        foreach (string? path in allowDevelopmentOverrides
            ? new[] { configuredPath, Path.Combine(Environment.CurrentDirectory, "artifacts", "engine", EngineFileName) }
            : Array.Empty<string?>())
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return Path.GetFullPath(path);
            }
        }

        var manifest = await ReadManifestAsync(cancellationToken).ConfigureAwait(false);
        ValidateManifest(manifest);

        // For example, version "1.2.0" and a hash beginning "abcdef012345" give
        // installRoot/1.2.0/abcdef012345. ValidateManifest has already required 64 characters, so
        // the slice stays in range.
        string installDirectory = Path.Combine(installRoot, manifest.Version, manifest.Sha256[..12]);
        string installedEngine = Path.Combine(installDirectory, manifest.Executable);
        if (File.Exists(installedEngine))
        {
            return installedEngine;
        }

        await InstallLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, because another caller may have finished the
            // install while this one waited.
            if (File.Exists(installedEngine))
            {
                return installedEngine;
            }

            progress?.Report(new VideoDownloadProgress(0, "Downloading the Fabrikam video engine…"));

            // The "N" GUID format has no hyphens, and a fresh GUID keeps concurrent processes out
            // of each other's staging folders.
            string stagingRoot = Path.Combine(Path.GetTempPath(), $"VideoDownloader.Engine.{Guid.NewGuid():N}");
            string archivePath = Path.Combine(stagingRoot, "engine.zip");
            string extractPath = Path.Combine(stagingRoot, "payload");
            Directory.CreateDirectory(extractPath);

            try
            {
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory, and EnsureSuccessStatusCode throws on a non-success status
                // before any file is written.
                using (var response = await httpClient
                    .GetAsync(manifest.PackageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();

                    await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    await using (var destination = new FileStream(
                        archivePath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 1024 * 1024,
                        useAsync: true))
                    {
                        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Runs after the using blocks have closed the file, so the whole archive is
                // hashed. Convert returns uppercase hex, and the case-insensitive comparison still
                // matches a lowercase manifest hash.
                string actualHash = await GetSha256Async(archivePath, cancellationToken).ConfigureAwait(false);
                if (!actualHash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The downloaded video engine did not match its signed release checksum.");
                }

                progress?.Report(new VideoDownloadProgress(0, "Installing the Fabrikam video engine…"));
                ExtractSafely(archivePath, extractPath);

                if (!File.Exists(Path.Combine(extractPath, manifest.Executable)))
                {
                    throw new InvalidDataException($"The video engine package is missing {manifest.Executable}.");
                }

                // The version folder must exist for Directory.Move to succeed. If the hashed
                // folder already exists, the move is skipped and the check below decides whether
                // the executable is there.
                Directory.CreateDirectory(Path.GetDirectoryName(installDirectory)!);
                if (!Directory.Exists(installDirectory))
                {
                    Directory.Move(extractPath, installDirectory);
                }
            }
            finally
            {
                // Also runs after a successful move, when only the archive is left in staging.
                if (Directory.Exists(stagingRoot))
                {
                    Directory.Delete(stagingRoot, true);
                }
            }

            if (!File.Exists(installedEngine))
            {
                throw new FileNotFoundException("The downloaded video engine could not be installed.", installedEngine);
            }

            return installedEngine;
        }
        finally
        {
            // Sits in finally so a failed or cancelled install still frees the lock; a cancelled
            // WaitAsync throws before the try, so nothing is released for a lock that was never
            // taken.
            InstallLock.Release();
        }
    }

    private async Task<EnginePackageManifest> ReadManifestAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException(
                "The video engine release manifest VideoDownloader.Engine.json was not installed with the application.",
                manifestPath);
        }

        await using var stream = File.OpenRead(manifestPath);
        var manifest = await System.Text.Json.JsonSerializer
            .DeserializeAsync<EnginePackageManifest>(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A manifest whose JSON is the literal null deserializes to null and is rejected here.
        return manifest ?? throw new InvalidDataException("The video engine release manifest is empty.");
    }

    private static void ValidateManifest(EnginePackageManifest manifest)
    {
        // The package URI must be absolute HTTPS on one fixed host under a fixed path prefix. The
        // hash must be exactly 64 hex digits, the length of a 32-byte SHA-256 digest, and the
        // executable name must equal EngineFileName exactly.
        if (!Uri.TryCreate(manifest.PackageUri, UriKind.Absolute, out var packageUri)
            || packageUri.Scheme != Uri.UriSchemeHttps
            || !packageUri.Host.Equals("downloads.fabrikam.example", StringComparison.OrdinalIgnoreCase)
            || !packageUri.AbsolutePath.StartsWith("/desktop/VideoDownloader/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The video engine must be downloaded from the Fabrikam Video Downloader release folder.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Version)
            || string.IsNullOrWhiteSpace(manifest.Sha256)
            || manifest.Sha256.Length != 64
            || manifest.Sha256.Any(character => !Uri.IsHexDigit(character))
            || !string.Equals(manifest.Executable, EngineFileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The video engine release manifest is invalid.");
        }
    }

    /// <summary>
    /// Reads through a 1 MiB buffer with asynchronous I/O and returns 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> GetSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private static void ExtractSafely(string archivePath, string destination)
    {
        // The trailing separator stops a sibling such as payload2 from passing the prefix test.
        // For example, with root C:\t\payload\, an entry named ../x resolves to C:\t\x and is
        // rejected.
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);

        foreach (var entry in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The video engine package contains an unsafe path.");
            }

            // An empty Name means the entry is a directory, so the folder is created and no file
            // is extracted.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite off, a second entry with the same path throws instead of replacing
            // the first.
            entry.ExtractToFile(target, overwrite: false);
        }
    }
}
