/*
 * End-to-end tests that drive the whole app through a text screen. AppFixture starts a UI loop on
 * its own thread, installs the platform layer on it, opens the window and records the first
 * render. Tests then post typed commands (click, type, drop, wait) onto that loop and inspect the
 * rendered screen or the captured Output. One fixture and one window serve every test in the
 * class, so most tests begin with Fresh to close whatever an earlier test left open. Everything is
 * written under a temporary folder that Dispose deletes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using Zipport.Services;

namespace Zipport.Tests;

/// <summary>The program as the launch joins it: the UI loop, the stand-in's platform parts, the app and its window.</summary>
public sealed class AppFixture : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("zipport-shell").FullName;
    public readonly TextScreen Screen;
    /// <summary>
    /// Collects what the screen writes. The screen receives a synchronized wrapper, because the
    /// loop thread writes to it while the test thread reads it.
    /// </summary>
    public readonly StringWriter Output = new();
    public readonly string Handed;
    public readonly string FirstScreen = "";
    private readonly UiLoop _loop;

    public AppFixture()
    {
        // Set before the app is created, so anything that reads this variable resolves inside the
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        Handed = Path.Combine(Dir, "handed.txt");
        File.WriteAllText(Handed, "handed in");
        UiLoop? loop = null;
        using var ready = new ManualResetEventSlim();
        // The loop is created on the thread that will run it. The event only signals that
        // construction finished, so _loop is never read while still null. As a background thread
        // it cannot keep the test process alive.
        new Thread(() => { loop = new UiLoop(); ready.Set(); loop.Run(); }) { IsBackground = true }.Start();
        ready.Wait();
        _loop = loop!;
        Screen = new TextScreen(TextWriter.Synchronized(Output));
        // Files handed in before the window exists wait in the stash, as at a cold launch.
        PlatformBridge.RaiseFilesActivated([Handed]);
        // Installing the platform, setting the bridge and opening the window all run on the loop
        // thread. Wait blocks the constructor until they finish and rethrows any failure.
        On(() =>
        {
            WindowsPlatform.Install(_loop);
            PlatformBridge.Current = Screen;
            WindowsPlatform.OpenWindow(MauiProgram.CreateMauiApp());
            return Task.CompletedTask;
        }).Wait();
        // Captured here so a later test can check what the launch showed, whatever other tests did
        // since.
        FirstScreen = Screen.Render();
    }

    /// <summary>
    /// Runs body on the loop thread. The posted callback gives the caller nothing to await, so the
    /// TaskCompletionSource is how the caller learns when body finished, and how an assertion
    /// failure or exception inside body reaches the test.
    /// </summary>
    public Task On(Func<Task> body)
    {
        var done = new TaskCompletionSource();
        _loop.Post(async _ =>
        {
            try { await body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>Typed lines, one after the other, as the screen takes them from standard input.</summary>
    public Task Do(params string[] lines) => On(async () =>
    {
        // Each line is awaited before the next starts, all inside one posted callback.
        foreach (var line in lines) await Screen.Handle(line);
    });

    /// <summary>Back to an empty Create page, whatever an earlier test left open.</summary>
    public Task Fresh() => Do("click Dialog_Close", "click Result_Close", "click Archive_Back", "click Create_Clear");

    /// <summary>
    /// A fresh GUID-named folder, so output from different tests never mixes.
    /// </summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>
/// IClassFixture shares one AppFixture, and so one running app, across every test here.
/// </summary>
public sealed class ShellTests(AppFixture app) : IClassFixture<AppFixture>
{
    /// <summary>
    /// Writes into the fixture folder. Reusing a name overwrites the earlier file.
    /// </summary>
    private string File(string name, string text)
    {
        var path = Path.Combine(app.Dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task CreatingAZipShowsTheResultAndAsksBeforeReplacing()
    {
        await app.Fresh();
        var outDir = app.NewFolder();
        // Level 0 should store entries uncompressed, which the length check below confirms. The
        // archive is expected to be named after the folder that holds the sources.
        await app.Do("click Create_AddFiles", $"{File("a.txt", "alpha")} {File("b.txt", new string('b', 4000))}",
            "click Create_ChangeFolder", outDir, "click Create_Level_0", "click Create_Go", "wait Archive created");

        Assert.Contains("holds 2 files", app.Screen.Render());
        var zip = Assert.Single(Directory.GetFiles(outDir));
        Assert.Equal(Path.GetFileName(app.Dir) + ".zip", Path.GetFileName(zip));
        using (var read = System.IO.Compression.ZipFile.OpenRead(zip))
        {
            Assert.Equal(["a.txt", "b.txt"], read.Entries.Select(e => e.FullName).Order());
            Assert.All(read.Entries, e => Assert.Equal(e.Length, e.CompressedLength));
        }

        // A marker content that shows whether the next run cancelled or replaced the file.
        System.IO.File.WriteAllText(zip, "kept");
        await app.Do("click Result_Close", "click Create_Go", "wait Replace it?", "click Dialog_Cancel");
        Assert.Equal("kept", System.IO.File.ReadAllText(zip));
        await app.Do("click Create_Go", "wait Replace it?", "click Dialog_Yes", "wait Archive created");
        Assert.NotEqual("kept", System.IO.File.ReadAllText(zip));
        await app.Do("click Result_Action");
        // The result action is expected to write a line naming the archive as selected.
        Assert.Contains($"with {Path.GetFileName(zip)} selected", app.Output.ToString());
    }

    [Fact]
    public async Task GZipFallsBackToZipWhenTheListBecomesAFolder()
    {
        await app.Fresh();
        // After the only file is removed and a folder is added, the chosen format no longer fits,
        // and the screen is expected to switch to ZIP with an explanation.
        await app.Do("click Create_AddFiles", File("e.txt", "e"), "click Create_Format_3", "click Create_Remove",
            "click Create_AddFolder", app.NewFolder());
        Assert.Contains("ZIP opens everywhere", app.Screen.Render());
        Assert.Contains(".zip>", app.Screen.Render());
    }

    [Fact]
    public async Task AVanishedSourceShowsTheFailureScreen()
    {
        await app.Fresh();
        var gone = File("gone.txt", "soon gone");
        await app.Do("click Create_AddFiles", gone, "click Create_ChangeFolder", app.NewFolder());
        // Deleted after it was added but before Go, so the failure happens while the archive is
        // being created.
        System.IO.File.Delete(gone);
        await app.Do("click Create_Go", "wait The archive could not be created");
        // The failure screen offers no result action.
        Assert.DoesNotContain("#Result_Action", app.Screen.Render());
    }

    [Fact]
    public async Task PasswordAndSplitStopAtTheProPromptAndWriteNothing()
    {
        await app.Fresh();
        var outDir = app.NewFolder();
        // Without Pro the password box refuses the focus, shows the Pro prompt and keeps its
        // placeholder.
        await app.Do("click Create_AddFiles", File("c.txt", "c"), "click Create_ChangeFolder", outDir, "type Create_Password secret");

        Assert.Contains("'Create_Password' refused the focus", app.Output.ToString());
        Assert.Contains("Password protection is part of Zipport Pro.", app.Screen.Render());
        Assert.Contains("<Create_Password: (Password)>", app.Screen.Render());
        await app.Do("click Pro_Alternative", "click Create_Split_2");
        Assert.Contains("Splitting archives into parts is part of Zipport Pro.", app.Screen.Render());
        // The split option must stay unselected.
        Assert.DoesNotContain("Create_Split_2 — 700 MB, selected", app.Screen.Render());
        // Nothing is written to the output folder.
        Assert.Empty(Directory.GetFileSystemEntries(outDir));
    }

    [Fact]
    public async Task TheProPromptNeverTurnsProOn()
    {
        await app.Fresh();
        // A key the licence check rejects, as the awaited message confirms.
        await app.Do("click Create_AddFiles", File("d.txt", "d"), "click Create_Split_1", "click Pro_Key",
            "type Dialog_Entry BPL1-eyJwIjoiemlwcG9ydCJ9.AAAA", "click Dialog_Ok", "wait That product key is not valid.");
        Assert.False(ProManager.IsPro);

        // Neither opening the shop nor a failed restore may switch Pro on.
        await app.Do("click Create_Split_1", "click Pro_Buy", "wait The shop opened in your browser.");
        Assert.False(ProManager.IsPro);
        await app.Do("click Create_Split_1", "click Pro_Restore", "wait No Pro licence was found.");
        Assert.False(ProManager.IsPro);
    }

    [Fact]
    public async Task HandedInFilesReachCreateAndArchivesOpenAsRows()
    {
        // The file handed in before the window existed shows on the first screen, and the stash is
        // empty once taken.
        Assert.Contains("handed.txt", app.FirstScreen);
        Assert.Empty(PlatformBridge.TakePendingFiles());
        // The theme colour is expected in the app resources under AccentColor.
        Assert.Equal(Theme.Accent, Microsoft.Maui.Controls.Application.Current!.Resources["AccentColor"]);

        await app.Fresh();
        await app.Do($"drop {File("dropped.txt", "x")}");
        Assert.Contains("dropped.txt", app.Screen.Render());

        var sample = DemoData.Sample("protected")!;
        // Activation is raised on the loop thread, as the platform would raise it, and should open
        // the sample archive as rows.
        await app.On(() =>
        {
            PlatformBridge.RaiseFilesActivated([sample]);
            return Task.CompletedTask;
        });
        await app.Do("wait 3 entries");
        var screen = app.Screen.Render();
        Assert.Contains("[Folder]   Protected files   2 items", screen);
        Assert.Contains("[Document]   Protected files/contract.txt   22 B", screen);
        Assert.Contains("TXT file   [Lock]", screen);
    }

    [Fact]
    public async Task TheThirdGoodRunAsksForAReview()
    {
        await app.On(() =>
        {
            // Two earlier good runs make this call the third.
            AppSettings.GoodRuns = 2;
            ReviewPrompt.OnGoodRun();
            return Task.CompletedTask;
        });
        // Gives the review prompt 2.5 seconds to appear after OnGoodRun returns before the output
        // is checked.
        await Task.Delay(2500);
        Assert.Contains("(the store's review dialog would show)", app.Output.ToString());
    }
}
