using Zipport.WinUI;

namespace Zipport.Services;

/// <summary>
/// One-tap demo data on the welcome screen, so a first-time visitor can try the product without
/// bringing their own archives. Sample archives are bundled under <c>demo/</c> and copied once into
/// a user temp folder (its own clearly-named folder, so a reset can't touch anything else).
/// </summary>
public static class DemoData
{
    /// <summary>The password for the one encrypted sample.</summary>
    public const string SamplePassword = "sample";

    /// <summary>
    /// Per key: the bundled archive and the friendly name it's materialized under.
    /// </summary>
    private static readonly Dictionary<string, (string File, string Name)> Files = new()
    {
        ["photos"]    = ("trip-photos.zip", "Trip photos.zip"),
        ["project"]   = ("project-documents.7z", "Project documents.7z"),
        ["website"]   = ("website-backup.tar.gz", "Website backup.tar.gz"),
        ["protected"] = ("protected-files.zip", "Protected files.zip"),
    };

    /// <summary>
    /// A sample archive, copied into the sample folder on first use. The copy goes through a
    /// *.part temp file that is then moved into place, so an interruption leaves no half-written
    /// archive. When the file isn't bundled next to the app, it is streamed from the app package.
    /// </summary>
    public static string? Sample(string name)
    {
        // Unknown keys return null, the same as a failed copy, so callers have one "no sample"
        // case.
        if (!Files.TryGetValue(name, out var sample)) return null;
        var (file, stored) = sample;
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, stored);
            // An existing copy is reused untouched. Only Reset brings back fresh copies.
            if (!File.Exists(path))
            {
                // The named file appears only through the final Move, so the File.Exists check
                // above never sees a partial copy.
                var tmp = path + ".part";
                // Primary copy: the real file under the app folder.
                var bundled = Path.Combine(AppContext.BaseDirectory, "demo", file);
                // The package fallback blocks on Task.Run. Running it on the pool keeps the
                // ConfigureAwait(false) continuations off the caller's context.
                if (File.Exists(bundled)) File.Copy(bundled, tmp, overwrite: true);
                else Task.Run(async () =>
                {
                    using var src = await FileSystem.OpenAppPackageFileAsync("demo/" + file).ConfigureAwait(false);
                    using var dst = File.Create(tmp);
                    await src.CopyToAsync(dst).ConfigureAwait(false);
                }).GetAwaiter().GetResult();
                // overwrite: true also covers a copy that appeared under the final name after the
                // Exists check.
                File.Move(tmp, path, overwrite: true);
            }
            return path;
        }
        catch (Exception e)
        {
            // A failed sample is logged and skipped.
            CrashLog.Step($"sample {name} failed: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The sample folder. Its own dedicated, clearly-named folder — never a shared temp root.</summary>
    public static string Folder => Path.Combine(Path.GetTempPath(), "zipport-samples");

    /// <summary>Whether a path lies inside the sample folder.</summary>
    public static bool IsSample(string path)
    {
        // Both sides are made full paths first, so relative paths and ".." segments resolve before
        // the case-insensitive prefix test. A malformed path counts as not a sample.
        try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Remove all demo data. Only ever touches the dedicated sample folder.</summary>
    public static void Reset()
    {
        // A failure, such as a locked file, leaves whatever wasn't deleted yet.
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true); }
        catch { /* best-effort */ }
    }
}
