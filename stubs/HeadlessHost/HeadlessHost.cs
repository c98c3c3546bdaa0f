using System.Reflection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>
/// Runs the app as the Windows host would, with no screen: one UI thread, the app's window and
/// page, and the user's gestures given as text. Everything the app shows is written to the output.
/// </summary>
public sealed class HeadlessHost : IDisposable
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(30);
    private readonly TextWriter output;
    private readonly UiThread ui;
    private Window window = null!;
    private MainPage page = null!;
    private volatile bool closed;

    public HeadlessHost(TextWriter output)
    {
        this.output = output;
        ui = new UiThread(exception => Print($"error: {exception.Message}"));
    }

    /// <summary>Builds the app and opens its window, then prints the window and the page.</summary>
    public void Start()
    {
        DispatcherProvider.SetCurrent(ui);
        Install(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        Install(typeof(AppInfo), "SetCurrent", new AssemblyAppInfo(typeof(App).Assembly));
        Install(typeof(FileSystem), "SetCurrent", new TempFileSystem(Path.Combine(Path.GetTempPath(), "VideoDownloader.Host")));
        ui.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var context = new MauiContext(new HostServices(mauiApp.Services, DisplayAlertAsync));
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            Attach((Element)application, new HostApplicationHandler(CloseWindow), context);
            window = (Window)application.CreateWindow(new ActivationState(context));
            Attach(window, new HostWindowHandler(), context);
            page = (MainPage)window.Page!;
            Attach(page, new HostPageHandler(), context);
            PrintWindow();
        }).Wait();
        Settle(Task.CompletedTask);
        ui.Invoke(PrintPage).Wait();
    }

    /// <summary>Runs one gesture, waits for its work to settle, and prints the page.</summary>
    /// <returns>False once the window has closed.</returns>
    public bool Run(string gesture)
    {
        if (closed) return false;
        if (string.IsNullOrWhiteSpace(gesture)) return true;
        Print($"> {gesture}");
        var parts = gesture.Trim().Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1] : string.Empty;
        Task work = Task.CompletedTask;
        if (parts[0] == "wait" && double.TryParse(argument, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
        else if (parts[0] == "pick")
        {
            WindowsFolderPicker.NextFolder = argument;
        }
        else
        {
            work = ui.Invoke(() => Perform(parts[0], argument)).Unwrap();
        }

        Settle(work);
        if (work.Exception is { } exception) Print($"error: {exception.GetBaseException().Message}");
        if (closed)
        {
            Print("window closed");
            return false;
        }

        ui.Invoke(PrintPage).Wait();
        return true;
    }

    public void Dispose() => ui.Stop();

    private Task Perform(string verb, string argument)
    {
        var (target, rest) = argument.Split(' ', 2) is var words && words.Length > 1 ? (words[0], words[1]) : (argument, string.Empty);
        switch (verb)
        {
            case "type" when Find<Entry>(target) is { } entry:
                entry.Text = rest;
                break;
            case "enter" when Find<Entry>(target) is { } entry:
                ((IEntryController)entry).SendCompleted();
                break;
            case "click" when Find<Button>(target) is { } button:
                Click(button);
                break;
            case "menu":
                var names = argument.Split('/', 2);
                var item = MenuButtons().FirstOrDefault(button => button.Text == names[0]) is { } menu && names.Length == 2
                    ? MenuItems(menu).FirstOrDefault(candidate => candidate.Text == names[1])
                    : null;
                if (item is null) Print($"no menu item {argument}");
                else ((IMenuItemController)item).Activate();
                break;
            case "row" when int.TryParse(target, out var number):
                if (number < 1 || number > page.Jobs.Count) { Print($"no row {number}"); break; }
                var row = RealizeRow(page.Jobs[number - 1]);
                if (row.OfType<Button>().FirstOrDefault(button => button.Text == rest) is { } rowButton) Click(rowButton);
                else Print($"no button {rest} in row {number}");
                break;
            case "copy":
                return Clipboard.Default.SetTextAsync(argument);
            case "key" when argument == "Ctrl+V":
                return page.PasteAndDownloadAsync();
            case "type" or "enter" or "click":
                Print($"no {(verb == "click" ? "button" : "entry")} {target}");
                break;
            default:
                Print($"unknown gesture: {verb} {argument}".TrimEnd());
                break;
        }

        return Task.CompletedTask;
    }

    private void Click(Button button)
    {
        if (button.IsEnabled) ((IButtonController)button).SendClicked();
        else Print($"{button.Text} is disabled");
    }

    private T? Find<T>(string automationId) where T : VisualElement
        => page.GetVisualTreeDescendants().OfType<T>().FirstOrDefault(element => element.AutomationId == automationId);

    private IEnumerable<Button> MenuButtons()
        => ((Layout)((TitleBar)window.TitleBar!).LeadingContent!).OfType<Button>();

    private static IEnumerable<MenuFlyoutItem> MenuItems(Button menu)
        => ((MenuFlyout)FlyoutBase.GetContextFlyout(menu)).OfType<MenuFlyoutItem>();

    /// <summary>A job row as the list shows it: the row template bound to the job.</summary>
    private IEnumerable<VisualElement> RealizeRow(VideoDownloadJob job)
    {
        var row = (View)page.FindByName<CollectionView>("DownloadCollection").ItemTemplate.CreateContent();
        row.BindingContext = job;
        return row.GetVisualTreeDescendants().OfType<VisualElement>();
    }

    private void CloseWindow(IWindow closing)
    {
        closing.Destroying();
        // The closed window lets go of its page, so the page gets Unloaded as on the desktop.
        ((Window)closing).Page = null;
        closed = true;
    }

    private Task<bool> DisplayAlertAsync(Page sender, AlertArguments alert)
    {
        Print($"alert: {alert.Title}: {alert.Message} [{alert.Cancel}]");
        return Task.FromResult(false);
    }

    /// <summary>Waits until the UI thread has had nothing to do for a short while.</summary>
    private void Settle(Task work)
    {
        var deadline = DateTime.UtcNow + SettleLimit;
        var quietSince = DateTime.UtcNow;
        while (DateTime.UtcNow < deadline && DateTime.UtcNow - quietSince < QuietPeriod)
        {
            Thread.Sleep(10);
            if (!ui.IsIdle || !work.IsCompleted) quietSince = DateTime.UtcNow;
        }
    }

    private void PrintWindow()
    {
        Print($"window: \"{window.Title}\" {window.Width}x{window.Height}, minimum {window.MinimumWidth}x{window.MinimumHeight}, maximum {window.MaximumWidth}x{window.MaximumHeight}");
        foreach (var menu in MenuButtons())
        {
            Print($"menu {menu.Text}: {string.Join(", ", MenuItems(menu).Select(item => item.Text))}");
        }
    }

    private void PrintPage()
    {
        Print($"summary: {page.FindByName<Label>("SummaryLabel").Text}");
        foreach (var entry in page.GetVisualTreeDescendants().OfType<Entry>())
        {
            Print($"{entry.AutomationId}: {entry.Text}");
        }

        Print($"DownloadButton: {(page.FindByName<Button>("DownloadButton").IsEnabled ? "enabled" : "disabled")}");
        for (var number = 1; number <= page.Jobs.Count; number++)
        {
            var row = RealizeRow(page.Jobs[number - 1]).ToList();
            var labels = row.OfType<Label>().Select(label => label.Text);
            var buttons = row.OfType<Button>().Select(button => $"[{button.Text}{(button.IsEnabled ? string.Empty : " (disabled)")}]");
            Print($"row {number}: {string.Join(" | ", labels)} {string.Join(" ", buttons)}");
        }
    }

    private void Print(string line)
    {
        lock (output) output.WriteLine(line);
    }

    private static void Attach(Element element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>Essentials' own setters are internal; only the host calls them.</summary>
    private static void Install(Type essential, string setter, object implementation)
        => essential.GetMethod(setter, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .Invoke(null, [implementation]);
}
