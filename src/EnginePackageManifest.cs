namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>The engine release described by VideoDownloader.Engine.json.</summary>
public sealed class EnginePackageManifest
{
    public string Version { get; set; } = string.Empty;

    // A string rather than a Uri, so a malformed value reaches ValidateManifest instead of failing
    // while the file is read.
    public string PackageUri { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
}
