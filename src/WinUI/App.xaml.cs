using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Zipport.WinUI;

/// <summary>Sideload WinUI host entry point.</summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        // Hooked first so that errors in the redirect check and in initialization are also
        // recorded.
        CrashLog.Hook(this);
        // Single-instance (sideload path): a later launch hands its activation to
        // the running copy and exits, instead of a second window.
        if (RedirectedToRunningInstance())
        {
            // Kill ends the process at once, without running the normal shutdown, once the running
            // copy has the activation.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return;
        }
        // This is the sole instance: deliver the files this launch was opened with.
        try
        {
            // Delivered before InitializeComponent; an activation failure is swallowed so startup
            // still goes on.
            Services.PlatformBridge.RaiseFilesActivated(FilesOf(AppInstance.GetCurrent().GetActivatedEventArgs()));
        }
        catch { }
        CrashLog.Step("redirect checked");
        InitializeComponent();
        CrashLog.Step("WinUI app initialized");
    }

    /// <summary>
    /// Registers this process for its activation key. If a running instance owns
    /// the key, forwards this launch's activation to it and returns true once the
    /// redirect completes within the wait (caller exits). If this process owns the
    /// key, it wires up delivery of later activations — bringing the window forward
    /// and raising the opened files — and returns false.
    /// </summary>
    private static bool RedirectedToRunningInstance()
    {
        try
        {
            AppInstance main = AppInstance.FindOrRegisterForKey("main");
            if (!main.IsCurrent)
            {
                AppActivationArguments args = AppInstance.GetCurrent().GetActivatedEventArgs();
                ManualResetEventSlim done = new(false);
                var sent = false;
                // The redirect runs on a pool thread and the constructor blocks on the event, so
                // an awaited continuation never needs the thread being held here.
                _ = Task.Run(async () =>
                {
                    try { await main.RedirectActivationToAsync(args); sent = true; } catch { }
                    finally { done.Set(); }
                });
                // Waits at most five seconds for the redirect; a timeout or a failed redirect returns
                // false, so this launch carries on as a second instance rather than exiting.
                return done.Wait(TimeSpan.FromSeconds(5)) && sent;
            }
            else
            {
                // The sole instance owns "main" — wire its activation delivery.
                main.Activated += (_, e) =>
                {
                    // Paths are read on the event's thread; only the window work is moved to the
                    // main thread.
                    var files = FilesOf(e);
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        Services.PlatformBridge.Current.BringToFront();
                        Services.PlatformBridge.RaiseFilesActivated(files);
                    });
                };
                return false;
            }
        }
        catch { return false; }
    }

    /// <summary>Open-file paths from WinAppSDK activation arguments (file activation only).</summary>
    private static List<string> FilesOf(AppActivationArguments? args)
    {
        List<string> files = [];
        try
        {
            // Launches that are not file activations yield an empty list, never null.
            if (args != null && args.Kind == ExtendedActivationKind.File && args.Data is IFileActivatedEventArgs file)
            {
                foreach (Windows.Storage.IStorageItem item in file.Files)
                {
                    // Items without a path are skipped.
                    if (!string.IsNullOrEmpty(item?.Path)) { files.Add(item.Path); }
                }
            }
        }
        catch { }
        return files;
    }

    protected override MauiApp CreateMauiApp()
    {
        CrashLog.Step("CreateMauiApp");
        MauiApp app = MauiProgram.CreateMauiApp();
        CrashLog.Step("MauiApp built");
        return app;
    }
}
