// Stand-in for the vendor's video engine (VideoDownloader.Engine.exe), which the app installs from
// its release server and which is not available here. Usage: <url> <output folder>. It downloads
// the URL as it is into the folder, printing NN% lines while the bytes arrive when the length is
// known, then "Saved <file name>"; on failure it writes the reason to standard error and exits 1.
if (args.Length != 2 || !Uri.TryCreate(args[0], UriKind.Absolute, out var url))
{
    Console.Error.WriteLine("Usage: VideoDownloader.Engine <url> <output folder>");
    return 1;
}

try
{
    var fileName = Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath));
    if (string.IsNullOrWhiteSpace(fileName))
    {
        fileName = "video";
    }

    using var httpClient = new HttpClient();
    using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
    response.EnsureSuccessStatusCode();

    Directory.CreateDirectory(args[1]);
    var length = response.Content.Headers.ContentLength;
    await using (var source = await response.Content.ReadAsStreamAsync())
    await using (var destination = File.Create(Path.Combine(args[1], fileName)))
    {
        var buffer = new byte[81920];
        long received = 0;
        var lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            // One line per whole percent, so a large file does not flood the log.
            if (length > 0 && (int)(received * 100 / length.Value) is var percent && percent != lastPercent)
            {
                Console.WriteLine($"{percent}%");
                lastPercent = percent;
            }
        }
    }

    Console.WriteLine($"Saved {fileName}");
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
