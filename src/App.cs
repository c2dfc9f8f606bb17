using Zipport.Pages;
using Zipport.Services;

namespace Zipport;

/// <summary>The MAUI application: theme and Pro state at launch, then one window on the shell.</summary>
public sealed class App : Application
{
    public App()
    {
        Theme.Apply();
        _ = ProManager.RefreshAtLaunchAsync();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new ShellPage()) { Title = "Zipport" };
        PlatformBridge.Current?.Attach(window);
        return window;
    }
}
