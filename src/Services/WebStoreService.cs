namespace Zipport.Services;

/// <summary>
/// The non-store licence path: ownership is a valid product key or the review unlock;
/// purchasing opens the web shop.
/// </summary>
public sealed class WebStoreService : IStoreService
{
    /// <summary>
    /// No store entitlement is checked here; only a valid key or the review unlock counts.
    /// </summary>
    public Task<bool> IsProOwnedAsync() =>
        Task.FromResult(WebLicense.HasValidKey || Preferences.Default.Get(ReviewUnlock.Key, "0") == "1");

    /// <summary>
    /// Always reports not Ok, even when the page opens. The message is the localised notice, or the
    /// bare URL if launching fails.
    /// </summary>
    public async Task<(bool Ok, string Message)> PurchaseAsync(string storeId)
    {
        // No store here — the key comes from buying on the web page; this just opens it.
        try { await Launcher.OpenAsync(new Uri(WebLicense.BuyUrl)); return (false, Localizer.T("PRO_WEB_OPENED")); }
        catch { return (false, WebLicense.BuyUrl); }
    }
}
