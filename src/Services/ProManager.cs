namespace Zipport.Services;

/// <summary>
/// The single source of truth for Pro entitlement. All feature gating reads <see cref="IsPro"/>.
/// The state is persisted in Preferences and refreshed at launch; <see cref="Changed"/>
/// fires whenever that state flips.
/// </summary>
public static class ProManager
{
    private const string Key = "is_pro";

    /// <summary>In screenshot mode the rig decides, else the cached flag.</summary>
    public static bool IsPro => ShotRig.Active ? ShotRig.Pro : Preferences.Default.Get(Key, false);
    public static event Action? Changed;

    private static void Set(bool value)
    {
        // Persist and notify only on a real flip. Changed is posted to the main thread because Set
        // also runs after ConfigureAwait(false) continuations.
        if (Preferences.Default.Get(Key, false) == value) return;
        Preferences.Default.Set(Key, value);
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }

    public static async Task RefreshAtLaunchAsync()
    {
        // Screenshot mode leaves the persisted flag untouched.
        if (ShotRig.Active) return;
        var s = await LicenseProbe.HasActiveAddOnAsync().ConfigureAwait(false);   // null = no answer, leave the cached state alone
        // A false answer clears Pro, so a key that no longer validates, or a removed unlock, drops
        // the cached flag at launch.
        if (s.HasValue) Set(s.Value);

        var (monthly, yearly) = await LicenseProbe.GetPricesAsync().ConfigureAwait(false);
        // Prices are published only when at least one is non-empty. Otherwise they keep "".
        if (!string.IsNullOrEmpty(monthly) || !string.IsNullOrEmpty(yearly))
        {
            MonthlyPrice = monthly; YearlyPrice = yearly;
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }
    }

    public static async Task<(bool Ok, string Message)> PurchaseAsync(bool yearly)
    {
        try
        {
            var r = await Store.Service.PurchaseAsync(yearly ? "YEARLY_PRODUCT_ID" : "MONTHLY_PRODUCT_ID");
            // Only an Ok result grants Pro. WebStoreService always returns false, so with it Pro
            // comes only from a key or the review unlock.
            if (r.Ok) Set(true);
            return r;
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<bool> RestoreAsync()
    {
        bool v;
        // A store failure counts as not owned and falls through to the local probe, which may also
        // clear Pro.
        try { v = await Store.Service.IsProOwnedAsync(); } catch { v = false; }
        if (v) { Set(true); return true; }
        var s = await LicenseProbe.HasActiveAddOnAsync();
        if (s.HasValue) Set(s.Value);
        // Returns IsPro, which in screenshot mode is the rig's answer rather than what was just
        // set.
        return IsPro;
    }

    public static string MonthlyPrice { get; private set; } = "";
    public static string YearlyPrice  { get; private set; } = "";

    public static bool ActivateKey(string key)
    {
        if (!WebLicense.Activate(key)) return false;
        Set(true);
        return true;
    }

    public static void UnlockForReview()
    {
        // Written before Set, so the launch refresh, which reads this key, keeps Pro on instead of
        // clearing it.
        Preferences.Default.Set(ReviewUnlock.Key, "1");
        Set(true);
    }
}

/// <summary>
/// A pasted review code that unlocks Pro for store review. NOT a purchase: it only sets a flag
/// in the user's own settings.
/// </summary>
public static class ReviewUnlock
	{
	public const string Key = "bp_cert_unlock";
	public const string Code = "REVIEW_UNLOCK_CODE";

	public static bool TryUnlock(string input)
	{
		// Trimmed and case-insensitive. Null input fails.
		if (!string.Equals(input?.Trim(), Code, StringComparison.OrdinalIgnoreCase)) return false;
		ProManager.UnlockForReview();
		return true;
	}
}

public sealed class HotkeyEventArgs : EventArgs
{
    public HotkeyEventArgs(string key, bool ctrl, bool shift, bool alt, bool inTextBox, bool isRepeat = false)
    { Key = key; Ctrl = ctrl; Shift = shift; Alt = alt; InTextBox = inTextBox; IsRepeat = isRepeat; }

    public string Key { get; }
    public bool Ctrl { get; }
    public bool Shift { get; }
    public bool Alt { get; }
    public bool InTextBox { get; }
    public bool IsRepeat { get; }

    /// <summary>Set when a feature consumed the key.</summary>
    public bool Handled { get; set; }
}

	public static class PlatformBridge
	{
		/// <summary>
		/// Files Windows handed the app. When nothing listens yet (a cold launch's command line, or a
		/// second "open with" instance before the window exists), they are stashed in
		/// <see cref="PendingFiles"/> until the shell takes them.
		/// </summary>
			public static event Action<IReadOnlyList<string>>? FilesActivated;
			public static readonly System.Collections.Generic.List<string> PendingFiles = new();

		/// <summary>Route an activation: straight to listeners when there are any, else stash until they subscribe.</summary>
		public static void RaiseFilesActivated(IReadOnlyList<string> files)
		{
			if (files.Count == 0) return;
			// Files are stashed only while nothing is subscribed. The lock pairs with
			// TakePendingFiles.
			if (FilesActivated is null) lock (PendingFiles) PendingFiles.AddRange(files);
			else FilesActivated(files);
		}

		/// <summary>Hand over the stash once the shell is subscribed.</summary>
		public static List<string> TakePendingFiles()
		{
			// Copy and clear happen under one lock, so each stashed path is handed over once.
			lock (PendingFiles) { var files = PendingFiles.ToList(); PendingFiles.Clear(); return files; }
		}

    /// <summary>
    /// Starts as the fallback bridge, so it is non-null unless something assigns null.
    /// </summary>
    public static IPlatformBridge? Current { get; set; } = new NullPlatformBridge();
	}

	/// <summary>
	/// Fallback bridge. Only the file pickers and launchers do anything. Its events are never
	/// raised and everything else is a no-op.
	/// </summary>
	internal sealed class NullPlatformBridge : IPlatformBridge
	{
		public event System.EventHandler<HotkeyEventArgs>? Hotkey;
		public event System.Action<IReadOnlyList<string>>? Dropped;
		public event System.Action<bool>? DragHover;
		public event System.Action<double>? CtrlWheel;
		public bool IsFullScreen => false;
		public bool CtrlDown => false;
		public bool ShiftDown => false;
		public void Attach(Microsoft.Maui.Controls.Window window) { }
		public void SetFullScreen(bool on) { }
		public void BringToFront() { }
		public Task<string?> PickFolderAsync() => Task.FromResult<string?>(null);
		public Task<IReadOnlyList<string>> PickArchivesAsync(bool multiple) => PickFilesAsync(multiple);
		public async Task<IReadOnlyList<string>> PickFilesAsync(bool multiple)
		{
			// Cancellation or a picker failure yields an empty list. Null results and null entries
			// are dropped.
			try
			{
				if (multiple)
				{
					var files = await Microsoft.Maui.Storage.FilePicker.Default.PickMultipleAsync(new Microsoft.Maui.Storage.PickOptions());
					return (files ?? Array.Empty<Microsoft.Maui.Storage.FileResult>()).Where(f => f is not null).Select(f => f.FullPath).ToList();
				}

				var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions());
				return file is null ? Array.Empty<string>() : new[] { file.FullPath };
			}
			catch { return Array.Empty<string>(); }
		}

		public Task<string?> PickSavePathAsync(string suggestedFileName, string extension, string typeName) => Task.FromResult<string?>(null);
		public void ShowInExplorer(string path) { }
		public void OpenFile(string path)
		{
			// Fire-and-forget. The catch covers only synchronous failures, not the discarded task.
			try { _ = Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest(Path.GetFileName(path), new Microsoft.Maui.Storage.ReadOnlyFile(path))); }
			catch { }
		}
		public void OpenUri(string uri)
		{
			try { _ = Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(uri)); } catch { }
		}
	public Task RequestReviewAsync() => Task.CompletedTask;
}
