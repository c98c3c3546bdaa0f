// Stand-in for the Windows folder dialog, which is not available on this target. The host (or a
// test) sets the folder the user picks next; the dialog returns it once, and returns null, as a
// cancelled dialog does, when none was set.
namespace SoldaLix.Tools.VideoDownloader.Maui;

public static class WindowsFolderPicker
{
    /// <summary>The folder that the next opened dialog returns.</summary>
    public static string? NextFolder { get; set; }

    public static Task<string?> PickAsync(Window? window)
    {
        var folder = NextFolder;
        NextFolder = null;
        return Task.FromResult(folder);
    }
}
