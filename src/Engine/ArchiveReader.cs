using SharpCompress.Archives;

namespace Zipport.Engine;

/// <summary>One entry of an opened archive, as the archive list shows it.</summary>
public sealed record ArchiveItem(string Path, bool IsFolder, long Size, DateTime? Modified, bool Encrypted)
{
    public string Name => Path.TrimEnd('/').Split('/')[^1];
}

/// <summary>A folder of an opened archive and how many entries lie under it.</summary>
public sealed record FolderNode(string Path, int Items);

/// <summary>
/// Lists what an archive holds for the archive page. Reading goes through SharpCompress, which
/// knows zip, 7z, tar (also compressed), gz and rar.
/// </summary>
public static class ArchiveReader
{
    private static readonly string[] Extensions = [".zip", ".7z", ".tar", ".gz", ".tgz", ".rar"];

    /// <summary>Handed-in files that this says yes to are opened; the rest go to the Create list.</summary>
    public static bool CanRead(string path) =>
        File.Exists(path) && Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    public static List<ArchiveItem> List(string path, CancellationToken ct)
    {
        using var archive = ArchiveFactory.Open(path);
        var items = new List<ArchiveItem>();
        foreach (var e in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // A bare .gz stores no entry name, so its single entry is named after the archive.
            var key = string.IsNullOrEmpty(e.Key) ? System.IO.Path.GetFileNameWithoutExtension(path) : e.Key.Replace('\\', '/');
            items.Add(new ArchiveItem(key, e.IsDirectory, e.Size, e.LastModifiedTime, e.IsEncrypted));
        }
        return items;
    }
}
