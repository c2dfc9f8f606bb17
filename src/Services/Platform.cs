using Microsoft.Maui.Controls;

namespace Zipport.Services;

/// <summary>Fixed entitlement add-ons for the Store purchase of Pro.</summary>
public static class ProAddOn
{
    /// <summary>
    /// The Store ID strings are passed to IStoreService.PurchaseAsync as they stand.
    /// </summary>
    public const string StoreId = "PRO_ADDON_STOREID";          // Pro (lifetime)
}
public static class ProYearlyAddOn
{
    public const string StoreId = "PRO_YEARLY_ADDON_STOREID";   // Pro, yearly
}
public static class LifetimeAddOn
{
    public const string StoreId = "LIFETIME_ADDON_STOREID"; // "one-time, forever" add-on
}

/// <summary>
/// ExtractWhere picks the extraction target: a folder chosen automatically, the archive's own
/// folder, or one the user picks.
/// </summary>
public enum ExtractWhere { SmartFolder, Here, Ask }

/// <summary>
/// every thing that's actually native, and so the one place anything native might live:
/// window state, pickers, shell actions, hotkeys, drag and drop and modifier keys.
/// </summary>
public interface IPlatformBridge
{
    /// <summary>
    /// Attach is called with the window before the window-state members, hotkeys or drop events are
    /// used.
    /// </summary>
    void Attach(Window window);
    void SetFullScreen(bool on);
    bool IsFullScreen { get; }
    void BringToFront();

    Task<string?> PickFolderAsync();
    /// <summary>
    /// Pickers return an empty list or null when nothing is chosen; multiple allows more than one
    /// pick.
    /// </summary>
    Task<IReadOnlyList<string>> PickArchivesAsync(bool multiple);
    Task<IReadOnlyList<string>> PickFilesAsync(bool multiple);
    Task<string?> PickSavePathAsync(string suggestedFileName, string extension, string typeName);
    void ShowInExplorer(string path);
    void OpenFile(string path);
    void OpenUri(string uri);

    event EventHandler<HotkeyEventArgs>? Hotkey;
    event Action<IReadOnlyList<string>>? Dropped;
    /// <summary>
    /// DragHover carries true while a drag is over the window and false when it leaves.
    /// </summary>
    event Action<bool>? DragHover;
    /// <summary>Ctrl + wheel.</summary>
    event Action<double>? CtrlWheel;
    /// <summary>
    /// CtrlDown and ShiftDown give the live modifier state, for example to read during a click.
    /// </summary>
    bool CtrlDown { get; }
    bool ShiftDown { get; }

    Task RequestReviewAsync();
}

public interface IStoreService
{
    Task<bool> IsProOwnedAsync();
    /// <summary>
    /// PurchaseAsync returns a message for the user next to the success flag, so failures need no
    /// exception.
    /// </summary>
    Task<(bool Ok, string Message)> PurchaseAsync(string storeId);
}
