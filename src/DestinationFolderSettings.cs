namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>
/// Remembers the folder downloads are saved into. A plain text file beside the engine's install
/// root is used because MAUI's Preferences is not available on every target.
/// </summary>
public sealed class DestinationFolderSettings
{
    private readonly string settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fabrikam Software",
        "VideoDownloader",
        "DestinationFolder.txt");

    /// <summary>The saved folder, or an empty string when none has been saved.</summary>
    public string Load() => File.Exists(settingsPath) ? File.ReadAllText(settingsPath).Trim() : string.Empty;

    public void Save(string folder)
    {
        if (!TryNormalize(folder, out var normalized))
        {
            throw new ArgumentException($"\"{folder}\" is not a valid destination folder.", nameof(folder));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, normalized);
    }

    /// <summary>
    /// Gives the full path without a trailing separator, so one folder is stored in one form. A
    /// relative path is refused because it would depend on the current directory.
    /// </summary>
    public static bool TryNormalize(string? folder, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
        {
            return false;
        }

        try
        {
            normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
