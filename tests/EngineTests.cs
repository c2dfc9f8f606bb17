/*
 * Tests of archive building and reading, each run against a fresh temporary folder. A test writes
 * its inputs with the helpers, builds through Build (Builder.Collect with junk skipped, then
 * Builder.Create), and checks the result by reading it back through ArchiveReader, DotNetZip's
 * ZipFile or GZipStream. Other tests call Builder.Collect, Builder.SuggestName, SafePath and
 * DemoData directly. xUnit makes a new instance for each test case, so each case gets its own
 * folder, and Dispose deletes it with everything in it.
 */
using Ionic.Zip;
using Zipport.Engine;
using Zipport.Services;

namespace Zipport.Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Created when the instance is made, so every helper path below resolves inside a folder that
    /// no other test case shares.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zipport-engine").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string WriteRandom(string name, int bytes)
    {
        var data = new byte[bytes];
        // The fixed seed gives the same bytes on every run. Random bytes hardly compress, so split
        // counts depend on size alone.
        new Random(7).NextBytes(data);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Collect is called with true, so junk files are skipped
    /// (CollectNamesFromTheSourceParentAndSkipsJunk shows the false case keeping them), and with no
    /// cancellation.
    /// </summary>
    private static BuildResult Build(IEnumerable<string> sources, string outPath, BuildOptions options, CancellationToken ct = default) =>
        Builder.Create(Builder.Collect(sources, true, default), outPath, options, null, ct);

    [Theory]
    [InlineData(ArchiveKind.Zip)]
    [InlineData(ArchiveKind.SevenZip)]
    [InlineData(ArchiveKind.Tar)]
    public void EachFormatIsMadeAndReadBack(ArchiveKind kind)
    {
        // The source is the folder in/Docs, not the file, so entry names are expected to start
        // with "Docs/".
        var docs = Path.GetDirectoryName(Write("in/Docs/a.txt", "alpha"))!;
        Write("in/Docs/sub/b.txt", new string('b', 5000));
        var outPath = Path.Combine(NewFolder("out"), "Docs" + Formats.NewExtension(kind));

        var result = Build([docs], outPath, new BuildOptions { Kind = kind, Level = 5 });

        Assert.Equal(outPath, result.OutputPath);
        Assert.Equal(2, result.Files);
        // 5 bytes of "alpha" plus 5,000 of 'b' gives 5,005.
        Assert.Equal(5005, result.InputBytes);
        Assert.Equal(new FileInfo(outPath).Length, result.Bytes);
        var names = ArchiveReader.List(outPath, default).Where(i => !i.IsFolder).Select(i => i.Path).Order();
        Assert.Equal(["Docs/a.txt", "Docs/sub/b.txt"], names);
        // The out folder must hold only the archive, with no temporary or leftover file beside it.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(outPath)!));
    }

    [Fact]
    public void GzHoldsExactlyOneFile()
    {
        var a = Write("in/report.pdf", "report");
        var outPath = Path.Combine(NewFolder("out"), "report.pdf.gz");
        Build([a], outPath, new BuildOptions { Kind = ArchiveKind.GZip, Level = 9 });
        using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(outPath), System.IO.Compression.CompressionMode.Decompress))
            Assert.Equal("report", new StreamReader(gz).ReadToEnd());

        var b = Write("in/other.txt", "other");
        // Two sources are refused for GZip. The "2" suffix keeps the attempt from writing over the
        // first output.
        Assert.Throws<InvalidOperationException>(() => Build([a, b], outPath + "2", new BuildOptions { Kind = ArchiveKind.GZip }));
    }

    [Theory]
    [InlineData(false, EncryptionAlgorithm.WinZipAes256)]
    [InlineData(true, EncryptionAlgorithm.PkzipWeak)]
    public void PasswordZipOpensOnlyWithThePassword(bool zipCrypto, EncryptionAlgorithm expected)
    {
        var a = Write("in/secret.txt", "top secret");
        var outPath = Path.Combine(NewFolder("out"), "secret.zip");
        Build([a], outPath, new BuildOptions { Kind = ArchiveKind.Zip, Level = 5, Password = "pw", ZipCrypto = zipCrypto });

        // ArchiveReader must report the entry as encrypted. DotNetZip then checks the algorithm:
        // AES-256 by default, and PkzipWeak when ZipCrypto is set.
        Assert.True(ArchiveReader.List(outPath, default).Single().Encrypted);
        using var zip = ZipFile.Read(outPath);
        var entry = zip["secret.txt"];
        Assert.Equal(expected, entry.Encryption);
        Assert.ThrowsAny<Exception>(() => entry.ExtractWithPassword(new MemoryStream(), "wrong"));
        var plain = new MemoryStream();
        entry.ExtractWithPassword(plain, "pw");
        Assert.Equal("top secret", System.Text.Encoding.UTF8.GetString(plain.ToArray()));
    }

    [Fact]
    public void SplitZipGivesSegmentsThatReadBackWhole()
    {
        var big = WriteRandom("big.bin", 200_000);
        var outPath = Path.Combine(NewFolder("out"), "big.zip");
        // Level 0 stores the 200,000 bytes as they are. With 65,536-byte segments that is three
        // full segments plus a last one, named .z01 to .z03 and then .zip.
        var result = Build([big], outPath, new BuildOptions { Kind = ArchiveKind.Zip, Level = 0, SplitBytes = 65_536 });

        Assert.Equal(["big.z01", "big.z02", "big.z03", "big.zip"], result.Parts.Select(Path.GetFileName));
        // Bytes counts every segment, not only the .zip file.
        Assert.Equal(result.Parts.Sum(p => new FileInfo(p).Length), result.Bytes);
        using var zip = ZipFile.Read(outPath);
        var whole = new MemoryStream();
        zip["big.bin"].Extract(whole);
        Assert.Equal(File.ReadAllBytes(big), whole.ToArray());
    }

    [Theory]
    [InlineData(ArchiveKind.SevenZip)]
    [InlineData(ArchiveKind.Tar)]
    public void SplitVolumesJoinIntoTheWholeArchive(ArchiveKind kind)
    {
        var big = WriteRandom("big.bin", 150_000);
        var out1 = NewFolder("out");
        var name = "big" + Formats.NewExtension(kind);
        // 7z and tar volumes are expected as name.001, name.002 and so on, with the first one
        // reported as OutputPath.
        var result = Build([big], Path.Combine(out1, name), new BuildOptions { Kind = kind, Level = 0, SplitBytes = 50_000 });

        Assert.Equal(Enumerable.Range(1, result.Parts.Count).Select(i => $"{name}.{i:000}"), result.Parts.Select(Path.GetFileName));
        // 150,000 bytes in 50,000-byte volumes needs at least three.
        Assert.True(result.Parts.Count >= 3);
        Assert.Equal(result.Parts[0], result.OutputPath);
        var joined = Path.Combine(NewFolder("joined"), name);
        // Concatenating the volumes in order must give back one archive that reads normally.
        using (var whole = File.Create(joined))
            foreach (var part in result.Parts) using (var p = File.OpenRead(part)) p.CopyTo(whole);
        Assert.Equal(["big.bin"], ArchiveReader.List(joined, default).Select(i => i.Path));
    }

    [Fact]
    public void CollectNamesFromTheSourceParentAndSkipsJunk()
    {
        var docs = Path.GetDirectoryName(Write("in/Docs/a.txt", "a"))!;
        Write("in/Docs/sub/b.txt", "b");
        Write("in/Docs/Thumbs.db", "x");
        Write("in/Docs/._a.txt", "x");
        Write("in/Docs/__MACOSX/c.txt", "x");
        var loose = Write("in/loose.txt", "l");

        // The trailing separator on the folder must not change its name: entries still start with
        // "Docs/". Thumbs.db, ._a.txt and everything under __MACOSX are dropped. A loose file
        // keeps its own full path as Source.
        var kept = Builder.Collect([docs + Path.DirectorySeparatorChar, loose], true, default);
        Assert.Equal(["Docs/a.txt", "Docs/sub/b.txt", "loose.txt"], kept.Select(i => i.Name).Order());
        Assert.Equal(loose, kept.Single(i => i.Name == "loose.txt").Source);
        // Without skipping, all six files count: a, b, Thumbs.db, ._a.txt, c and loose.
        Assert.Equal(6, Builder.Collect([docs, loose], false, default).Count);
        // A token that is already cancelled must stop the walk with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => Builder.Collect([docs], true, new CancellationToken(true)));
    }

    [Fact]
    public void SuggestNameFollowsTheSources()
    {
        var report = Write("in/Docs/report.pdf", "r");
        var notes = Write("in/Docs/sub/notes.txt", "n");
        var docs = Path.GetDirectoryName(report)!;
        // For one file, zip replaces the extension while gz keeps it and adds .gz. A folder gives
        // its own name. The two files here, from Docs and Docs/sub, give "Docs".
        Assert.Equal("report.zip", Builder.SuggestName([report], ArchiveKind.Zip));
        Assert.Equal("report.pdf.gz", Builder.SuggestName([report], ArchiveKind.GZip));
        Assert.Equal("Docs.7z", Builder.SuggestName([docs], ArchiveKind.SevenZip));
        Assert.Equal("Docs.tar", Builder.SuggestName([report, notes], ArchiveKind.Tar));
    }

    [Fact]
    public void SafeSegmentReplacesReservedCharacters() =>
        Assert.Equal("a_b__c_d_e.zip", SafePath.SafeSegment("a<b>:c/d\te.zip"));

    [Theory]
    [InlineData(ArchiveKind.Zip)]
    [InlineData(ArchiveKind.SevenZip)]
    public void CancellationLeavesNoFile(ArchiveKind kind)
    {
        var a = Write("in/a.txt", "a");
        var outDir = NewFolder("out");
        // The token is cancelled before the build starts. The out folder must stay empty, with no
        // partial archive left behind.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Build([a], Path.Combine(outDir, "a" + Formats.NewExtension(kind)), new BuildOptions { Kind = kind }, new CancellationToken(true)));
        Assert.Empty(Directory.GetFileSystemEntries(outDir));
    }

    [Fact]
    public void DemoSamplesAreCopiedReadAndReset()
    {
        // Sample maps a key to a readable archive path. The "protected" one must hold an encrypted
        // entry, and an unknown key gives null.
        var path = DemoData.Sample("protected");
        Assert.NotNull(path);
        Assert.True(DemoData.IsSample(path));
        Assert.Contains(ArchiveReader.List(path, default), i => i.Encrypted);
        foreach (var key in new[] { "photos", "project", "website" })
            Assert.NotEmpty(ArchiveReader.List(DemoData.Sample(key)!, default));
        Assert.Null(DemoData.Sample("nope"));

        // After Reset, DemoData.Folder must no longer exist.
        DemoData.Reset();
        Assert.False(Directory.Exists(DemoData.Folder));
    }
}
