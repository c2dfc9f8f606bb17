namespace Zipport.WinUI;

/// <summary>
/// WinUI startup visibility. Unhandled exceptions are written to crash.log in the app's
/// local cache folder (or the temp folder). The startup trace is opt-in via a flag file
/// (C:\caps\trace.flag). Extend here rather than scattering handlers across pages.
/// </summary>
internal static class CrashLog
{
    /// <summary>
    /// Checked once at type load, so creating the flag file after that has no effect until the next
    /// run.
    /// </summary>
    private static readonly bool TraceOn = File.Exists(@"C:\caps\trace.flag");
    private static string? _dir;
    [ThreadStatic]
    private static bool _inFirstChance;

    private static string Dir
    {
        get
        {
            // The folder is resolved once and cached. The temp folder is used when the app's local
            // cache folder can't be read.
            if (_dir != null) { return _dir; }
            try { _dir = Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path; }
            catch { _dir = Path.GetTempPath(); }
            return _dir;
        }
    }

    public static void Hook(Microsoft.UI.Xaml.Application app)
    {
        app.UnhandledException += (_, e) => Write("xaml", e.Exception, e.Message);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("domain", e.ExceptionObject as Exception, null);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("task", e.Exception, null);
        if (TraceOn)
        {
            // Overwrites any earlier startup.log, so each run's trace starts fresh.
            try { File.WriteAllText(Path.Combine(Dir, "startup.log"), $"{DateTime.Now:HH:mm:ss.fff} start\n"); } catch { }
            // First-chance exception tracing when trace.flag is set: each first-chance
            // exception becomes a trace step naming its type, message and top frame.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Writing a step can itself throw; the per-thread flag stops that exception from
                // re-entering this handler and recursing.
                if (_inFirstChance) { return; }
                _inFirstChance = true;
                try
                {
                    var topFrame = new System.Diagnostics.StackTrace(e.Exception, false).GetFrame(0)?.GetMethod();
                    Step($"first-chance {e.Exception.GetType().FullName}: {e.Exception.Message} at {topFrame?.DeclaringType?.Name}.{topFrame?.Name}");
                }
                catch { }
                finally { _inFirstChance = false; }
            };
        }
    }

    public static void Step(string what)
    {
        if (!TraceOn) { return; }
        // Logging failures are swallowed so the trace can never break startup.
        try { File.AppendAllText(Path.Combine(Dir, "startup.log"), $"{DateTime.Now:HH:mm:ss.fff} {what}\n"); } catch { }
    }

    private static void Write(string kind, Exception? ex, string? message)
    {
        // WriteAllText keeps only the latest crash; an earlier one is overwritten.
        try { File.WriteAllText(Path.Combine(Dir, "crash.log"), $"{DateTime.Now:s} {kind}: {message}\n{ex}\n"); } catch { }
    }
}
