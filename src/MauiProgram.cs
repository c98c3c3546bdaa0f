namespace SoldaLix.Tools.VideoDownloader.Maui;

public static class MauiProgram
{
    /// <summary>The entry point that every MAUI host calls to build the app.</summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
