using Microsoft.Maui.Graphics;

namespace Zipport.Services;

/// <summary>
/// The app's palette as named colors, for views that need a specific paint in code.
/// </summary>
public static class Theme
{
    public static readonly Color Background  = Color.FromArgb("#111316");
    public static readonly Color RailBg      = Color.FromArgb("#0C0E10");
    public static readonly Color Surface     = Color.FromArgb("#181A1E");
    public static readonly Color Surface2    = Color.FromArgb("#202227");
    public static readonly Color Surface3    = Color.FromArgb("#2A2D33");
    public static readonly Color Stroke      = Color.FromArgb("#2E3137");
    public static readonly Color Text        = Color.FromArgb("#F2F3F5");
    public static readonly Color TextDim     = Color.FromArgb("#A9AEB6");
    public static readonly Color TextFaint   = Color.FromArgb("#8E939B");
    public static readonly Color Accent      = Color.FromArgb("#F5B342");
    /// <summary>
    /// ARGB with alpha first. This is Accent at alpha 0x29, i.e. 41/255 ≈ 16%. Selection uses 0x33
    /// ≈ 20% and Scrim 0xB3 ≈ 70%.
    /// </summary>
    public static readonly Color AccentSoft  = Color.FromArgb("#29F5B342");
    public static readonly Color OnAccent    = Color.FromArgb("#1E1405");
    public static readonly Color Danger      = Color.FromArgb("#FF5C7A");
    public static readonly Color Warning     = Color.FromArgb("#F2B84B");
    public static readonly Color Success     = Color.FromArgb("#3DDC97");
    public static readonly Color Scrim       = Color.FromArgb("#B3050608");

    /// <summary>The preview canvas — a notch darker than <see cref="Background"/>, so the image pops.</summary>
    public static readonly Color Canvas      = Color.FromArgb("#0B0C0E");

    /// <summary>Selection rings and drag links — one warm highlight everywhere an item is "marked".</summary>
    public static readonly Color Selection   = Color.FromArgb("#33F5B342");

    /// <summary>The folder glyph in listings — toolbar icons stay <see cref="Warning"/>.</summary>
    public static readonly Color FolderColor = Color.FromArgb("#F5C76A");

    /// <summary>
    /// Writes the accent colors into the app's resource dictionary under the accent keys.
    /// </summary>
    public static void Apply()
    {
        // With no running application, e.g. before startup, nothing is written.
        if (Microsoft.Maui.Controls.Application.Current?.Resources is not { } r) return;
        r["AccentColor"]      = Accent;
        // 0.16 matches AccentSoft's 0x29 alpha, and 0.09 is about 0x17.
        r["AccentSoftColor"]  = Accent.WithAlpha(0.16f);
        r["AccentFaintColor"] = Accent.WithAlpha(0.09f);
    }
}
