// Stand-in for MAUI's Windows platform (Microsoft.Maui.MauiWinUIApplication and the Windows parts
// of MAUI Essentials). On plain net10.0 Essentials' platform members throw; they are set here through
// Essentials' own setters: Preferences in a file, MainThread and the dispatcher on the UI loop, and
// a Launcher that prints what it would open. The window is drawn by the TextScreen.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Dispatching;
using Microsoft.UI.Xaml;

namespace Microsoft.Maui;

public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
{
    protected MauiWinUIApplication() => WindowsPlatform.Install((UiLoop)SynchronizationContext.Current!);

    protected abstract MauiApp CreateMauiApp();

    protected override void OnLaunched()
    {
        var loop = (UiLoop)SynchronizationContext.Current!;
        var screen = new TextScreen(Console.Out);
        Zipport.Services.PlatformBridge.Current = screen;
        WindowsPlatform.OpenWindow(CreateMauiApp());
        // The screen's end ends the loop; a failure in it is rethrown on the loop first.
        screen.RunAsync(Console.In).ContinueWith(t =>
        {
            loop.Post(_ => t.GetAwaiter().GetResult(), null);
            loop.Stop();
        });
    }
}

public static class WindowsPlatform
{
    private const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static void Install(UiLoop loop)
    {
        var dispatcher = new LoopDispatcher(loop);
        DispatcherProvider.SetCurrent(dispatcher);
        typeof(MainThread).GetMethod("SetCustomImplementation", Internal)!.Invoke(null,
            [(Func<bool>)(() => loop.IsCurrent), (Action<Action>)(a => dispatcher.Dispatch(a))]);
        var file = Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path, "preferences.json");
        typeof(Preferences).GetMethod("SetDefault", Internal)!.Invoke(null, [new FilePreferences(file)]);
        typeof(Launcher).GetMethod("SetDefault", Internal)!.Invoke(null, [new PrintLauncher()]);
    }

    /// <summary>What the platform does at launch: asks the MAUI application for its window.</summary>
    public static Window OpenWindow(MauiApp app) =>
        (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(app.Services)));
}

internal sealed class LoopDispatcher(UiLoop loop) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !loop.IsCurrent;

    public bool Dispatch(Action action)
    {
        loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No timers on the text screen.");

    public IDispatcher? GetForCurrentThread() => this;
}

/// <summary>Preferences as a JSON file of strings, written on every change.</summary>
internal sealed class FilePreferences(string path) : IPreferences
{
    private readonly Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    public bool ContainsKey(string key, string? sharedName = null) { lock (_values) return _values.ContainsKey(key); }

    public void Remove(string key, string? sharedName = null) { lock (_values) { _values.Remove(key); Save(); } }

    public void Clear(string? sharedName = null) { lock (_values) { _values.Clear(); Save(); } }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values) { _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; Save(); }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
}

internal sealed class PrintLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());

    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? "");

    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

    private static Task<bool> Open(string what)
    {
        Console.WriteLine($"(launcher opens {what})");
        return Task.FromResult(true);
    }
}
