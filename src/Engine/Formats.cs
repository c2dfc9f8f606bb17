namespace Zipport.Engine;

/// <summary>The archive formats the Create page can write.</summary>
public enum ArchiveKind { Zip, SevenZip, Tar, GZip }

/// <summary>
/// Per-format facts in one place, so the chips, the name box and the engine agree on labels and
/// extensions.
/// </summary>
public static class Formats
{
    /// <summary>In the order the format chips show them.</summary>
    public static readonly IReadOnlyList<ArchiveKind> Creatable = [ArchiveKind.Zip, ArchiveKind.SevenZip, ArchiveKind.Tar, ArchiveKind.GZip];

    /// <summary>A stored setting may hold a value no chip offers; this tells which ones are real.</summary>
    public static bool CanCreate(ArchiveKind kind) => Creatable.Contains(kind);

    public static string NewExtension(ArchiveKind kind) => kind switch
    {
        ArchiveKind.SevenZip => ".7z",
        ArchiveKind.Tar => ".tar",
        ArchiveKind.GZip => ".gz",
        _ => ".zip",
    };

    public static string Label(ArchiveKind kind) => kind switch
    {
        ArchiveKind.SevenZip => "7Z",
        ArchiveKind.Tar => "TAR",
        ArchiveKind.GZip => "GZ",
        _ => "ZIP",
    };
}

/// <summary>How far a run is: the share done (0..1) and the item being worked on.</summary>
public readonly record struct WorkProgress(double Fraction, string Item);

/// <summary>What to do with a file that already exists where an item is going.</summary>
public enum ConflictChoice { Replace, Skip, KeepBoth }

/// <summary>The file a worker found in its way, asked about on the UI thread.</summary>
public sealed record ConflictQuestion(string Path);

/// <summary>Names typed by the user become one file name that Windows accepts.</summary>
public static class SafePath
{
    private const string Reserved = "<>:\"/\\|?*";

    /// <summary>Reserved and control characters become '_', so the name can't leave its folder.</summary>
    public static string SafeSegment(string name) =>
        new(name.Select(c => c < ' ' || Reserved.Contains(c) ? '_' : c).ToArray());
}
