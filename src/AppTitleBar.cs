using Microsoft.Maui.Graphics;

namespace SoldaLix.Tools.VideoDownloader.Maui;

public static class AppTitleBar
{
    public static readonly string[] MenuLabels = ["File", "Edit", "View", "Help"];

    public static readonly string[] MenuItemLabels =
    [
        "Exit",
        "Copy",
        "Paste",
        "Open destination folder",
        "Check for updates",
        "About"
    ];

    public static TitleBar Create(MainPage mainPage)
    {
        // Fails before any menu item captures a handler on a null page.
        ArgumentNullException.ThrowIfNull(mainPage);

        var menuBar = new HorizontalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center
        };
        menuBar.Children.Add(CreateMenuButton(
            "File",
            CreateMenuItem("Exit", mainPage.OnExitClicked)));
        menuBar.Children.Add(CreateMenuButton(
            "Edit",
            CreateMenuItem("Copy", mainPage.OnCopyUrlClicked),
            CreateMenuItem("Paste", mainPage.OnPasteUrlClicked)));
        menuBar.Children.Add(CreateMenuButton(
            "View",
            CreateMenuItem("Open destination folder", mainPage.OnOpenDestinationFolderClicked)));
        menuBar.Children.Add(CreateMenuButton(
            "Help",
            CreateMenuItem("Check for updates", mainPage.OnCheckForUpdatesClicked),
            CreateMenuItem("About", mainPage.OnAboutClicked)));

        // Height matches the 32-unit menu buttons so they fill the bar.
        return new TitleBar
        {
            HeightRequest = 32,
            LeadingContent = menuBar
        };
    }

    private static Button CreateMenuButton(string text, params MenuFlyoutItem[] items)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            CornerRadius = 0,
            FontAttributes = FontAttributes.None,
            FontSize = 12,
            HeightRequest = 32,
            MinimumHeightRequest = 32,
            Padding = new Thickness(12, 0),
            TextColor = Color.FromArgb("#2E3338")
        };

        var flyout = new MenuFlyout();
        foreach (var item in items)
        {
            flyout.Add(item);
        }

        // A context flyout opens on right-click only; the Clicked handler below also opens it on a
        // normal click.
        FlyoutBase.SetContextFlyout(button, flyout);
        button.Clicked += (_, _) =>
        {
            // Handler is null until the button has a native WinUI element, and a click then does
            // nothing.
#if WINDOWS
            if (button.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement element)
            {
                element.ContextFlyout?.ShowAt(element);
            }
#endif
        };

        return button;
    }

    private static MenuFlyoutItem CreateMenuItem(string text, EventHandler handler)
    {
        var item = new MenuFlyoutItem
        {
            Text = text
        };
        item.Clicked += handler;
        return item;
    }
}
