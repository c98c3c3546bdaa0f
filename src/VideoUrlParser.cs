namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Finds the video URLs in typed or pasted text.</summary>
public static class VideoUrlParser
{
    /// <summary>
    /// Every whitespace-separated absolute http or https URL, in order. Repeats are kept so the
    /// caller can report them as duplicates.
    /// </summary>
    public static IReadOnlyList<Uri> ParseMany(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var urls = new List<Uri>();
        foreach (var token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Uri.TryCreate(token, UriKind.Absolute, out var url)
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            {
                urls.Add(url);
            }
        }

        return urls;
    }
}
