namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>Progress reported while a single video downloads.</summary>
public sealed record VideoDownloadProgress(double? Fraction, string Message);
