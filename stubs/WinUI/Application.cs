// Stand-in for WinUI 3's Microsoft.UI.Xaml.Application (Windows App SDK), which this machine lacks:
// Start runs the UI thread's loop, creates the app and launches it, and an exception that escapes
// the loop is raised as UnhandledException before the process ends, as WinUI does.
using System.Collections.Concurrent;

namespace Microsoft.UI.Xaml;

public sealed class UnhandledExceptionEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
    public string Message => Exception.Message;
}

public class Application
{
    private static Application? _current;

    public event EventHandler<UnhandledExceptionEventArgs>? UnhandledException;

    protected Application() => _current = this;

    protected virtual void OnLaunched() { }

    public static void Start(Action<object?> callback)
    {
        var loop = new UiLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        callback(null);
        loop.Post(_ => _current?.OnLaunched(), null);
        try { loop.Run(); }
        catch (Exception e)
        {
            _current?.UnhandledException?.Invoke(_current, new UnhandledExceptionEventArgs(e));
            throw;
        }
    }
}

/// <summary>The UI thread's message loop: callbacks posted from any thread run here, one at a time.</summary>
public sealed class UiLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];
    private readonly Thread _thread = Thread.CurrentThread;

    /// <summary>Made on the thread that will run it.</summary>
    public bool IsCurrent => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public override SynchronizationContext CreateCopy() => this;

    public void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
    }

    /// <summary>Ends Run once what is already posted has run.</summary>
    public void Stop() => _queue.CompleteAdding();
}
