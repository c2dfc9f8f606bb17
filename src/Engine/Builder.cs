using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace Zipport.Engine;

/// <summary>A file going into an archive: where it is read from and its name inside.</summary>
public sealed record BuildItem(string Source, string Name, long Size);

/// <summary>What the Create page chose. Level is 0 (store) to 9 (max); SplitBytes 0 means one file.</summary>
public sealed class BuildOptions
{
    public ArchiveKind Kind { get; init; }
    public int Level { get; init; }
    public string? Password { get; init; }
    public bool ZipCrypto { get; init; }
    public long SplitBytes { get; init; }
}

/// <summary>What a run wrote: Bytes counts every part, InputBytes the files that went in.</summary>
public sealed record BuildResult(string OutputPath, int Files, long Bytes, long InputBytes, IReadOnlyList<string> Parts);

/// <summary>
/// Writes archives. Zip goes through DotNetZip, 7z through 7-Zip's command line (7zz), tar and gz
/// through the framework.
/// </summary>
public static class Builder
{
    private static readonly string[] JunkFiles = ["Thumbs.db", "desktop.ini", ".DS_Store"];
    private static readonly Regex Percent = new(@"(\d+)%");

    /// <summary>One source gives its own name, several the name of the folder they share.</summary>
    public static string SuggestName(IReadOnlyList<string> sources, ArchiveKind kind)
    {
        string stem;
        if (sources.Count == 1)
        {
            var path = Trim(sources[0]);
            // A .gz keeps the whole file name, so unpacking it gives the file back as it was.
            stem = kind == ArchiveKind.GZip || Directory.Exists(path) ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        }
        else
        {
            var parents = sources.Select(s => Path.GetDirectoryName(Trim(s)) ?? "").ToList();
            var common = parents[0];
            while (common.Length > 0 && !parents.All(p => p.Equals(common, StringComparison.OrdinalIgnoreCase)
                       || p.StartsWith(common.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                common = Path.GetDirectoryName(common) ?? "";
            stem = Path.GetFileName(common);
        }
        return (stem.Length > 0 ? stem : "archive") + Formats.NewExtension(kind);
    }

    /// <summary>
    /// Every file under the sources, named relative to its source's parent, so a folder keeps its
    /// own name at the top of the archive.
    /// </summary>
    public static List<BuildItem> Collect(IEnumerable<string> sources, bool skipJunk, CancellationToken ct)
    {
        var items = new List<BuildItem>();
        foreach (var source in sources)
        {
            var path = Trim(source);
            var root = Path.GetDirectoryName(path) ?? path;
            var files = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories) : [path];
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (skipJunk && IsJunk(name)) continue;
                items.Add(new BuildItem(file, name, new FileInfo(file).Length));
            }
        }
        return items;
    }

    /// <summary>
    /// Writes the archive in a hidden work folder beside the target and moves it into place at the
    /// end, so a cancelled or failed run leaves no partial archive and an old one stays until then.
    /// </summary>
    public static BuildResult Create(IReadOnlyList<BuildItem> items, string outPath, BuildOptions options, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        if (options.Kind == ArchiveKind.GZip && items.Count != 1)
            throw new InvalidOperationException("A .gz archive holds exactly one file. Choose ZIP, 7Z or TAR for several files.");
        outPath = Path.GetFullPath(outPath);
        var folder = Path.GetDirectoryName(outPath)!;
        var work = Directory.CreateDirectory(Path.Combine(folder, ".zipport-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var temp = Path.Combine(work, Path.GetFileName(outPath));
            switch (options.Kind)
            {
                case ArchiveKind.Zip: WriteZip(items, temp, options, progress, ct); break;
                case ArchiveKind.SevenZip: Write7z(items, temp, options.Level, progress, ct); break;
                case ArchiveKind.Tar: WriteTar(items, temp, progress, ct); break;
                default: WriteGz(items[0], temp, options.Level, progress, ct); break;
            }
            // 7-Zip's volumes are plain cuts of the whole archive: name.7z.001, .002 ...
            if (options.SplitBytes > 0 && options.Kind is ArchiveKind.SevenZip or ArchiveKind.Tar) Cut(temp, options.SplitBytes, ct);
            ct.ThrowIfCancellationRequested();

            var parts = new List<string>();
            foreach (var file in Directory.GetFiles(work).Order(StringComparer.Ordinal))
            {
                var dest = Path.Combine(folder, Path.GetFileName(file));
                File.Move(file, dest, overwrite: true);
                parts.Add(dest);
            }
            return new BuildResult(parts.Contains(outPath) ? outPath : parts[0], items.Count,
                parts.Sum(p => new FileInfo(p).Length), items.Sum(i => i.Size), parts);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { /* left for the next run's user to see */ }
        }
    }

    private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool IsJunk(string name)
    {
        var parts = name.Split('/');
        return parts.Contains("__MACOSX", StringComparer.OrdinalIgnoreCase) || parts[^1].StartsWith("._", StringComparison.Ordinal)
            || JunkFiles.Contains(parts[^1], StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteZip(IReadOnlyList<BuildItem> items, string path, BuildOptions options, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        using var zip = new Ionic.Zip.ZipFile
        {
            CompressionLevel = (Ionic.Zlib.CompressionLevel)options.Level,
            UseZip64WhenSaving = Zip64Option.AsNecessary,
            AlternateEncoding = Encoding.UTF8,
            AlternateEncodingUsage = ZipOption.AsNecessary,
        };
        if (options.Password is not null)
        {
            zip.Password = options.Password;
            zip.Encryption = options.ZipCrypto ? EncryptionAlgorithm.PkzipWeak : EncryptionAlgorithm.WinZipAes256;
        }
        // Segments come out as name.z01, name.z02 ... and name.zip last.
        if (options.SplitBytes > 0) zip.MaxOutputSegmentSize64 = options.SplitBytes;
        foreach (var item in items) zip.AddFile(item.Source, "").FileName = item.Name;
        zip.SaveProgress += (_, e) =>
        {
            if (ct.IsCancellationRequested) e.Cancel = true;
            else if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
                progress?.Report(new WorkProgress((double)e.EntriesSaved / e.EntriesTotal, e.CurrentEntry.FileName));
        };
        zip.Save(path);
        ct.ThrowIfCancellationRequested();
    }

    private static void Write7z(IReadOnlyList<BuildItem> items, string path, int level, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        // 7-Zip names entries after the paths it is given, so each file is linked under its entry
        // name in a staging folder and 7-Zip (which follows links) runs there.
        var stage = Path.Combine(Path.GetDirectoryName(path)!, "stage");
        var files = Path.Combine(stage, "files");
        foreach (var item in items)
        {
            var link = Path.Combine(files, item.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            File.CreateSymbolicLink(link, Path.GetFullPath(item.Source));
        }
        var list = Path.Combine(stage, "list.txt");
        File.WriteAllLines(list, items.Select(i => i.Name));

        var start = new ProcessStartInfo("7zz") { WorkingDirectory = files, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "a", "-t7z", $"-mx={level}", "-bsp1", "-bso0", "-spd", "-scsUTF-8", "-y", path, "@" + list })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        using var kill = ct.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
        var errors = process.StandardError.ReadToEndAsync();
        var buffer = new char[256];
        int read;
        // 7-Zip redraws its percentage in place; every number seen is the latest progress.
        while ((read = process.StandardOutput.Read(buffer)) > 0)
            foreach (Match m in Percent.Matches(new string(buffer, 0, read)))
                progress?.Report(new WorkProgress(int.Parse(m.Groups[1].Value) / 100d, Path.GetFileName(path)));
        process.WaitForExit();
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new IOException("7-Zip: " + errors.Result.Trim());
    }

    private static void WriteTar(IReadOnlyList<BuildItem> items, string path, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        using var tar = new TarWriter(File.Create(path), TarEntryFormat.Gnu);
        for (var i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new WorkProgress((double)i / items.Count, items[i].Name));
            tar.WriteEntry(items[i].Source, items[i].Name);
        }
    }

    private static void WriteGz(BuildItem item, string path, int level, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        using var input = File.OpenRead(item.Source);
        using var gz = new GZipStream(File.Create(path), level switch
        {
            0 => CompressionLevel.NoCompression,
            1 => CompressionLevel.Fastest,
            9 => CompressionLevel.SmallestSize,
            _ => CompressionLevel.Optimal,
        });
        var buffer = new byte[1 << 16];
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            gz.Write(buffer, 0, read);
            progress?.Report(new WorkProgress((double)input.Position / input.Length, item.Name));
        }
    }

    /// <summary>Cuts a finished archive into volumes path.001, path.002 ... and removes the whole.</summary>
    private static void Cut(string path, long size, CancellationToken ct)
    {
        using (var input = File.OpenRead(path))
        {
            var buffer = new byte[1 << 16];
            for (var part = 1; input.Position < input.Length; part++)
            {
                using var output = File.Create($"{path}.{part:000}");
                int read;
                for (var left = size; left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0; left -= read)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
            }
        }
        File.Delete(path);
    }
}
