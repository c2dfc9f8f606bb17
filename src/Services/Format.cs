/*
 * Formats sizes, percentages, dates and durations with Localizer's culture, and hosts small
 * app-wide helpers. LicenseProbe reports Pro when the saved web key verifies or the review-unlock
 * preference is "1". ReviewPrompt keeps a persisted count of good runs and asks PlatformBridge for
 * a review on the UI thread. ShotRig is a screenshot mode switched on by flag files in a fixed
 * Windows folder.
 */
namespace Zipport.Services;

/// <summary>
/// Locale-aware number formatting: sizes, change percentages and dates.
/// </summary>
public static class Formatter
{
    /// <summary>
    /// Each step divides by 1024. KB keeps one decimal below 10 and MB below 100, so 1536 bytes
    /// gives 1.5 KB and 150 MB gives 150 MB.
    /// </summary>
    public static string Bytes(long b)
    {
        var culture = Localizer.Culture;
        if (b < 1024L) return Localizer.F("SIZE_B", b.ToString("N0", culture));
        double kb = b / 1024d;
        if (kb < 1024d) return Localizer.F("SIZE_KB", kb.ToString(kb < 10d ? "N1" : "N0", culture));
        double mb = kb / 1024d;
        if (mb < 1024d) return Localizer.F("SIZE_MB", mb.ToString(mb < 100d ? "N1" : "N0", culture));
        return Localizer.F("SIZE_GB", (mb / 1024d).ToString("N1", culture));
    }

    public static string Change(long before, long after)
    {
        // A zero or negative baseline returns an empty string, which also avoids dividing by zero.
        if (before <= 0L) return "";
        // With before 200 and after 150 this is −25, shown as "−25%". Equal values give "+0%".
        double pct = (after - before) * 100d / before;
        var text = Math.Abs(pct).ToString("N0", Localizer.Culture) + "%";
        return pct < 0d ? "−" + text : "+" + text;
    }

    public static string Date(System.DateTime d) => d.ToString("D", Localizer.Culture);

    public static string DateTime(System.DateTime d) => d.ToString("g", Localizer.Culture);

    public static string Number(double v, string format = "N0") => v.ToString(format, Localizer.Culture);

    public static string Duration(TimeSpan t)
    {
        // Hours are not folded into days. 1 h 5 min 9 s gives "1:05:09", and 65 seconds gives
        // "1:05".
        if (t.TotalHours >= 1d) return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
        return $"{t.Minutes}:{t.Seconds:00}";
    }
}

/// <summary>The store backend in use.</summary>
public static class Store
{
    public static IStoreService Service { get; } = new WebStoreService();
}

/// <summary>
/// Cheap, read-only licence probes — no purchase, no UI, never throws.
/// </summary>
public static class LicenseProbe
{
    /// <summary>Whether a valid product key or the review unlock is present.</summary>
    public static async Task<bool?> HasActiveAddOnAsync()
    {
        await Task.CompletedTask;
        // This path always returns true or false and never null.
        return WebLicense.HasValidKey || Preferences.Default.Get(ReviewUnlock.Key, "0") == "1";
    }

    private static bool Is(string key, string storeId) => !string.IsNullOrEmpty(key)
        && key.StartsWith(storeId, StringComparison.OrdinalIgnoreCase);

    public static async Task<(string Monthly, string Yearly)> GetPricesAsync()
    {
        await Task.CompletedTask;
        return ("", "");
    }
}

/// <summary>Asks for a store review on the 3rd and 12th good run, at most once per session.</summary>
public static class ReviewPrompt
{
    private static bool _shownThisSession;
    public static void OnGoodRun()
    {
        // In screenshot mode, or once a prompt has been shown this session, runs are not counted
        // at all.
        if (ShotRig.Active || _shownThisSession) return;
        var n = AppSettings.GoodRuns + 1;
        AppSettings.GoodRuns = n;
        switch (n)
        {
            // GoodRuns persists across sessions, so the second prompt can come in a later session.
            case 3 or 12:
                _shownThisSession = true;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Any failure of the delayed review request is swallowed.
                    try { await Task.Delay(1500); await PlatformBridge.Current!.RequestReviewAsync(); }
                    catch { /* a dead dialog asked for nothing */ }
                });
                break;
        }
    }
}

/// <summary>Driven capture state. Active only when C:\caps\shotmode.flag exists.</summary>
public static class ShotRig
{
    private const string Dir = "C:" + "\\caps\\";
    /// <summary>
    /// Active is evaluated once, when the type is initialized. Pro, Lang and Page re-read their
    /// files on every access.
    /// </summary>
    public static readonly bool Active = Exists("shotmode.flag");
    public static bool Pro => Active && Exists("shotpro.txt");
    public static string Lang => Active ? Read("shotlang.txt") ?? "en-US" : "";
    public static string Page => Active ? Read("shotpage.txt") ?? "" : "";

    private static bool Exists(string name)
    {
        try { return OperatingSystem.IsWindows() && System.IO.File.Exists(Dir + name); }
        catch { return false; }
    }

    private static string? Read(string name)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !System.IO.File.Exists(Dir + name)) return null;
            var value = System.IO.File.ReadAllText(Dir + name).Trim();
            // A blank or whitespace-only file counts as missing, so the caller's fallback value
            // applies.
            return value.Length == 0 ? null : value;
        }
        catch { return null; }
    }
}
