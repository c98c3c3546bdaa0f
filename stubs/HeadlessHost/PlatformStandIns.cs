// Stand-ins for what the Windows platform gives a MAUI app: the UI thread and its dispatcher,
// handlers for the application, window and page, the alert dialog, and the Essentials that have no
// implementation on MAUI's plain net10.0 target.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace SoldaLix.Tools.VideoDownloader.Maui;

/// <summary>
/// The one UI thread: runs posted work in order, and counts async void handlers that have not
/// finished, so the host can tell when a gesture's work has settled.
/// </summary>
internal sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    [ThreadStatic]
    private static UiThread? current;
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private readonly Action<Exception> onError;
    private int pending;

    public UiThread(Action<Exception> onError)
    {
        this.onError = onError;
        thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    public bool IsIdle => Volatile.Read(ref pending) == 0;
    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public Task<T> Invoke<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        return completion.Task;
    }

    public Task Invoke(Action work) => Invoke(() => { work(); return true; });

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref pending);
        try { queue.Add(action); }
        catch (InvalidOperationException)
        {
            // Work that arrives once the host has stopped is dropped, as a closed app's would be.
            Interlocked.Decrement(ref pending);
            return false;
        }

        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref pending);
        Task.Delay(delay).ContinueWith(_ =>
        {
            Dispatch(action);
            Interlocked.Decrement(ref pending);
        });
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The headless host has no dispatcher timer.");

    public IDispatcher? GetForCurrentThread() => current;

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    public override void Send(SendOrPostCallback callback, object? state)
    {
        if (IsDispatchRequired) Invoke(() => callback(state)).Wait();
        else callback(state);
    }

    public override SynchronizationContext CreateCopy() => this;

    // Called when an async void method starts and ends on this context.
    public override void OperationStarted() => Interlocked.Increment(ref pending);
    public override void OperationCompleted() => Interlocked.Decrement(ref pending);

    public void Stop() => queue.CompleteAdding();

    private void Run()
    {
        current = this;
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception exception) { onError(exception); }
            finally { Interlocked.Decrement(ref pending); }
        }
    }
}

internal sealed class HostApplicationHandler(Action<IWindow> closeWindow)
    : ElementHandler<IApplication, object>(ElementMapper, new CommandMapper<IApplication, HostApplicationHandler>
    {
        [nameof(IApplication.CloseWindow)] = (handler, _, window) => handler.closeWindow((IWindow)window!)
    })
{
    private readonly Action<IWindow> closeWindow = closeWindow;

    protected override object CreatePlatformElement() => new();
}

internal sealed class HostWindowHandler() : ElementHandler<IWindow, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

internal sealed class HostPageHandler() : ViewHandler<IContentView, object>(ViewMapper)
{
    protected override object CreatePlatformView() => new();
}

/// <summary>The app's services, with the alert dialog that MAUI looks up under its key.</summary>
internal sealed class HostServices(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> displayAlert)
    : IServiceProvider, IKeyedServiceProvider
{
    private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
        => serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && DisplayAlertKey.Equals(serviceKey)
            ? displayAlert
            : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service {serviceType} under the key {serviceKey}.");
}

/// <summary>The clipboard, held in memory.</summary>
internal sealed class MemoryClipboard : IClipboard
{
    private string? text;

    public bool HasText => !string.IsNullOrEmpty(text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task<string?> GetTextAsync() => Task.FromResult(text);

    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

/// <summary>The app's name and version, read from its assembly as the package would give them.</summary>
internal sealed class AssemblyAppInfo(Assembly assembly) : IAppInfo
{
    public string PackageName => Name;
    public string Name => assembly.GetName().Name!;
    public string VersionString => Version.ToString();
    public Version Version => assembly.GetName().Version!;
    public string BuildString => Version.Revision.ToString();
    public AppTheme RequestedTheme => AppTheme.Unspecified;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI() => throw new NotSupportedException("The headless host has no settings page.");
}

/// <summary>The app's cache and data folders, under the temp folder.</summary>
internal sealed class TempFileSystem(string root) : IFileSystem
{
    public string CacheDirectory => Path.Combine(root, "cache");
    public string AppDataDirectory => Path.Combine(root, "data");

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}
