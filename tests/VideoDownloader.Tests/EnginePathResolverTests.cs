using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

public class EnginePathResolverTests
{
    private const string ReleaseUri = "https://downloads.fabrikam.example/desktop/VideoDownloader/engine-2.1.0.zip";
    private static readonly byte[] EngineBytes = "engine"u8.ToArray();

    /// <summary>Answers every request with the package and remembers what was asked for.</summary>
    private sealed class PackageHandler(byte[] package) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) });
        }
    }

    private readonly string folder = TestSetup.NewFolder();

    private string InstallRoot => Path.Combine(folder, "Engine");

    [Fact]
    public async Task DevelopmentOverrideWins()
    {
        var resolver = new EnginePathResolver(manifestPath: Path.Combine(folder, "none.json"));

        Assert.Equal(TestSetup.EnginePath, await resolver.ResolveAsync());
    }

    [Fact]
    public async Task InstallsTheVerifiedPackage()
    {
        var package = MakePackage(EnginePathResolver.EngineFileName);
        var sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

        var (path, handler) = await ResolveAsync(package, sha256, ReleaseUri);

        Assert.Equal(Path.Combine(InstallRoot, "2.1.0", sha256[..12], EnginePathResolver.EngineFileName), path);
        Assert.Equal(EngineBytes, File.ReadAllBytes(path));
        Assert.Equal([new Uri(ReleaseUri)], handler.Requests);
    }

    [Fact]
    public async Task RefusesWrongHashUnsafeEntryAndForeignHost()
    {
        var package = MakePackage(EnginePathResolver.EngineFileName);
        var sha256 = Convert.ToHexString(SHA256.HashData(package));
        var escaping = MakePackage(EnginePathResolver.EngineFileName, "../escaped.txt");

        await Assert.ThrowsAsync<InvalidDataException>(() => ResolveAsync(package, new string('0', 64), ReleaseUri));
        var unsafeEntry = await Assert.ThrowsAsync<InvalidDataException>(
            () => ResolveAsync(escaping, Convert.ToHexString(SHA256.HashData(escaping)), ReleaseUri));
        Assert.Contains("unsafe path", unsafeEntry.Message);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => ResolveAsync(package, sha256, "https://mirror.example/desktop/VideoDownloader/engine-2.1.0.zip"));

        Assert.False(Directory.Exists(InstallRoot));
    }

    private async Task<(string Path, PackageHandler Handler)> ResolveAsync(byte[] package, string sha256, string packageUri)
    {
        var manifestPath = Path.Combine(folder, EnginePathResolver.ManifestFileName);
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new EnginePackageManifest
        {
            Version = "2.1.0",
            PackageUri = packageUri,
            Sha256 = sha256,
            Executable = EnginePathResolver.EngineFileName
        }));
        var handler = new PackageHandler(package);
        var resolver = new EnginePathResolver(new HttpClient(handler), manifestPath, allowDevelopmentOverrides: false, InstallRoot);
        return (await resolver.ResolveAsync(), handler);
    }

    private static byte[] MakePackage(params string[] entryNames)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var name in entryNames)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(EngineBytes);
            }
        }

        return stream.ToArray();
    }
}
