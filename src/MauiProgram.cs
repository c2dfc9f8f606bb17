namespace Zipport;

/// <summary>Builds the MAUI app that the platform start hands its window to.</summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp() => MauiApp.CreateBuilder().UseMauiApp<App>().Build();
}
