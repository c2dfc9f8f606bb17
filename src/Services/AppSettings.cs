using Zipport.Engine;

namespace Zipport.Services;

/// <summary>The user's choices that outlive a session, kept in Preferences.</summary>
public static class AppSettings
{
    /// <summary>Level chips Store, Fast, Normal, Max as compression levels.</summary>
    private static readonly int[] Levels = [0, 1, 5, 9];

    public static ArchiveKind CreateKind
    {
        get => (ArchiveKind)Preferences.Default.Get("create_kind", (int)ArchiveKind.Zip);
        set => Preferences.Default.Set("create_kind", (int)value);
    }

    /// <summary>The index of the level chip; Normal by default.</summary>
    public static int CreateLevel
    {
        get => Preferences.Default.Get("create_level", 2);
        set => Preferences.Default.Set("create_level", value);
    }

    public static int LevelValue(int chip) => Levels[Math.Clamp(chip, 0, Levels.Length - 1)];

    public static bool SkipJunk
    {
        get => Preferences.Default.Get("skip_junk", true);
        set => Preferences.Default.Set("skip_junk", value);
    }

    /// <summary>Runs that ended well, counted for the review prompt.</summary>
    public static int GoodRuns
    {
        get => Preferences.Default.Get("good_runs", 0);
        set => Preferences.Default.Set("good_runs", value);
    }
}
