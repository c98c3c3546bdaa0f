/*
 * Builds the app's window, which hosts a new MainPage and a custom title bar created from that
 * same page.
 */
namespace SoldaLix.Tools.VideoDownloader.Maui;

public partial class App : Application
{
    public const string WindowTitle = "";
    public const double CompactWindowWidth = 600;
    public const double CompactWindowHeight = 680;

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var mainPage = new MainPage();
        // Minimum and maximum both equal the starting size, so the window stays fixed at 600 by
        // 680 and cannot be resized.
        return new Window(mainPage)
        {
            Title = WindowTitle,
            TitleBar = AppTitleBar.Create(mainPage),
            Width = CompactWindowWidth,
            Height = CompactWindowHeight,
            MinimumWidth = CompactWindowWidth,
            MinimumHeight = CompactWindowHeight,
            MaximumWidth = CompactWindowWidth,
            MaximumHeight = CompactWindowHeight
        };
    }
}
