using System.Globalization;
using System.Text.Json;

namespace Zipport.Services;

/// <summary>
/// The app's strings by key, from the English table shipped inside the app (Strings/en.json), so
/// pages never hold display text of their own. A missing key shows as itself.
/// </summary>
public static class Localizer
{
    private static readonly Dictionary<string, string> Strings = Load();

    /// <summary>Numbers and dates follow the user's own settings.</summary>
    public static CultureInfo Culture => CultureInfo.CurrentCulture;

    public static string T(string key) => Strings.TryGetValue(key, out var s) ? s : key;

    public static string F(string key, params object?[] args) => string.Format(Culture, T(key), args);

    /// <summary>The entry holds "singular|plural"; {0} is the count.</summary>
    public static string P(string key, long count)
    {
        var forms = T(key).Split('|');
        return string.Format(Culture, count == 1 ? forms[0] : forms[^1], count.ToString("N0", Culture));
    }

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream("en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
