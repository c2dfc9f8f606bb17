/*
 * Builds a scrollable page where the user gathers files and folders and chooses a name, format,
 * compression level, ZIP password, split size and destination, then creates the archive. Every
 * change writes to the private fields and calls Build, which clears and recreates the whole
 * control tree from those fields. Typed text survives rebuilds only because each entry copies its
 * text into a field. Format and level are saved to AppSettings and restored in the constructor.
 * CreateAsync checks Pro gating and passwords, resolves the output path, runs Builder.Collect and
 * Builder.Create through the host's RunAsync, and reports through the result callback.
 */
using Zipport.Engine;
using Zipport.Services;
using static Zipport.Services.Theme;
using Fmt = Zipport.Services.Formatter;
using L = Zipport.Services.Localizer;

namespace Zipport.Pages;

public sealed class CreateView : ContentView
{
    private readonly IHost _host;
    /// <summary>
    /// The two calls below pass a title, a body text, a string list (always empty here), an
    /// optional action label and action, and a flag that is true on success and false on failure.
    /// </summary>
    private readonly Action<string, string, IReadOnlyList<string>, string?, Action?, bool> _showResult;
    private readonly VerticalStackLayout _stack = new() { Spacing = 16, MaximumWidthRequest = 900 };
    private readonly List<string> _sources = [];
    /// <summary>
    /// Empty means the user has not typed a name, so the box follows SuggestedName; otherwise it
    /// holds the typed name.
    /// </summary>
    private string _nameTouched = "";
    private string _pw = "", _pw2 = "";
    private ArchiveKind _kind;
    /// <summary>
    /// Index 0 to 3 into the compression chips; AppSettings.LevelValue turns it into the value sent
    /// to the builder.
    /// </summary>
    private int _level;
    private bool _zipCrypto;
    /// <summary>
    /// Index into both the split chip labels and SplitSizes, 0 meaning no split.
    /// </summary>
    private int _split;
    /// <summary>
    /// Empty means the archive goes next to the first source.
    /// </summary>
    private string _folder = "";

    public CreateView(IHost host, Action<string, string, IReadOnlyList<string>, string?, Action?, bool> showResult)
    {
        _host = host;
        _showResult = showResult;
        BackgroundColor = Theme.Background;
        // The saved format is used only if it can still be created, so a stale setting falls back
        // to Zip.
        _kind = Formats.CanCreate(AppSettings.CreateKind) ? AppSettings.CreateKind : ArchiveKind.Zip;
        _level = Math.Clamp(AppSettings.CreateLevel, 0, 3);
        Content = new ScrollView { Content = _stack, Padding = new(26, 22, 26, 30) };
        Build();
        // Removing before adding keeps Build attached once even if Loaded fires several times, and
        // Unloaded detaches it so a hidden view is not rebuilt when Pro status changes.
        Loaded += (_, _) => { ProManager.Changed -= Build; ProManager.Changed += Build; };
        Unloaded += (_, _) => ProManager.Changed -= Build;
    }

    /// <summary>Adds files / folders dropped on the window (or picked) to the build list.</summary>
    public void Add(IEnumerable<string> paths)
    {
        // Paths that no longer exist are dropped silently, and a path already listed under any
        // letter case is not added twice.
        foreach (var p in paths)
            if ((File.Exists(p) || Directory.Exists(p)) && !_sources.Contains(p, StringComparer.OrdinalIgnoreCase))
                _sources.Add(p);
        // .gz wraps exactly one file, so once the list is anything but a single file (zero or
        // several entries, or one folder) the format falls back to Zip.
        if (!(_sources.Count == 1 && File.Exists(_sources[0])) && _kind == ArchiveKind.GZip) _kind = ArchiveKind.Zip; // .gz holds exactly one file
        Build();
    }

    public void Reset()
    {
        _sources.Clear(); _nameTouched = ""; _pw = _pw2 = ""; _split = 0;
        Build();
    }

    /// <summary>
    /// With no sources, the name is the localized placeholder plus the current format's extension.
    /// </summary>
    private string SuggestedName => _sources.Count > 0 ? Builder.SuggestName(_sources, _kind)
                                                        : L.T("NEW_ARCHIVE_NAME") + Formats.NewExtension(_kind);

    /// <summary>The file name without its current archive extension.</summary>
    private string StemOf(string name)
    {
        // The first extension in Creatable order that matches is stripped; a name with none of
        // them, such as "notes.txt", comes back unchanged.
        foreach (var k in Formats.Creatable)
        {
            var ext = Formats.NewExtension(k);
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return name[..^ext.Length];
        }
        return name;
    }

    private Entry PasswordEntry(string id, string key, string text, Action<string> set)
    {
        var e = new Entry
        {
            IsPassword = true,
            FontSize = 15,
            TextColor = Theme.Text,
            BackgroundColor = Theme.Surface2,
            Placeholder = L.T(key),
            Text = text,
        }.Id(id);
        SemanticProperties.SetDescription(e, L.T(key));
        e.TextChanged += (_, a) => set(a.NewTextValue ?? "");
        // For non-Pro users, focusing a password box drops focus at once and opens the Pro prompt,
        // so nothing can be typed into it.
        e.Focused += (_, _) =>
        {
            if (ProManager.IsPro) return;
            e.Unfocus();
            // Non-Pro users can build the archive without the password.
            _host.ShowPro(new ProRequest("PRO_REASON_PASSWORD")
            {
                AlternativeKey = "CREATE_WITHOUT_PASSWORD",
                Alternative = () => { },
            });
        };
        return e;
    }

    /// <summary>
    /// Handlers are attached to fresh controls on each call, so none from an earlier build stay
    /// active on the page.
    /// </summary>
    private void Build()
    {
        _stack.Children.Clear();
        _stack.Add(Ui.PageTitle(L.T("CREATE_TITLE")));
        _stack.Add(Ui.Text(L.T("CREATE_SUB"), 15, TextDim));

        // ── What goes in ──
        var add = Ui.Secondary("Create_AddFiles", L.T("ADD_FILES"), Glyphs.Add, 38);
        add.Clicked += async (_, _) => Add(await PlatformBridge.Current.PickFilesAsync(true));
        var addDir = Ui.Secondary("Create_AddFolder", L.T("ADD_FOLDER"), Glyphs.Folder, 38);
        // A cancelled folder picker yields null or empty, which adds nothing.
        addDir.Clicked += async (_, _) => { var d = await PlatformBridge.Current.PickFolderAsync(); if (!string.IsNullOrEmpty(d)) Add(new[] { d }); };
        var addRow = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        add.Margin = new(0, 0, 8, 8);
        addDir.Margin = new(0, 0, 8, 8);
        addRow.Add(add);
        addRow.Add(addDir);
        if (_sources.Count > 0)
        {
            var clear = Ui.Subtle("Create_Clear", L.T("CLEAR_LIST"), null, 36);
            clear.Margin = new(0, 0, 8, 8);
            clear.Clicked += (_, _) => Reset();
            addRow.Add(clear);
        }

        var filesCard = new VerticalStackLayout { Spacing = 8 };
        filesCard.Add(Ui.SectionTitle(L.T("FILES_AND_FOLDERS")));
        filesCard.Add(addRow);
        if (_sources.Count == 0) filesCard.Add(Ui.Caption(L.T("CREATE_EMPTY_HINT")));
        foreach (var s in _sources)
        {
            var isDir = Directory.Exists(s);
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(30), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
                Padding = new(8, 4),
            };
            grid.Add(Ui.Glyph(isDir ? Glyphs.Folder : Glyphs.Document, 16, isDir ? Theme.FolderColor : Theme.TextDim), 0, 0);
            var txt = new VerticalStackLayout();
            var nameLbl = Ui.Text(Path.GetFileName(s.TrimEnd(Path.DirectorySeparatorChar)), 14);
            nameLbl.LineBreakMode = LineBreakMode.MiddleTruncation;
            nameLbl.MaxLines = 1;
            txt.Add(nameLbl);
            // Folders show only their parent path; files also show their size, which reads as 0 if
            // SafeLength cannot get the length.
            var sub = isDir ? Path.GetDirectoryName(s) ?? "" : $"{Fmt.Bytes(SafeLength(s))}  ·  {Path.GetDirectoryName(s)}";
            var subLbl = Ui.Caption(sub);
            subLbl.LineBreakMode = LineBreakMode.MiddleTruncation;
            subLbl.MaxLines = 1;
            txt.Add(subLbl);
            grid.Add(txt, 1, 0);
            var remove = Ui.Icon("Create_Remove", Glyphs.Close, L.T("REMOVE"), 28, 11, false);
            // The remove handler deletes exactly this path from the list and rebuilds.
            var src = s;
            remove.Clicked += (_, _) => { _sources.Remove(src); Build(); };
            grid.Add(remove, 2, 0);
            filesCard.Add(new Microsoft.Maui.Controls.Border { Content = grid, BackgroundColor = Theme.Surface2, StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 } });
        }
        _stack.Add(Ui.Card(filesCard, 18, null, 14));

        // ── Name, format, compression ──
        var main = new VerticalStackLayout { Spacing = 10 };
        main.Add(Ui.SectionTitle(L.T("ARCHIVE_NAME")));
        // Keeps the user's typed stem across rebuilds and reapplies the current format's
        // extension. With "photos.zip" typed and 7z chosen, the box shows "photos" plus the 7z
        // extension. Until a name is typed the box shows the name suggested from the sources.
        var stem = _nameTouched.Length > 0 ? StemOf(_nameTouched) : StemOf(SuggestedName);
        var shownName = stem + Formats.NewExtension(_kind);
        // Once a name has been typed, the field is synced to the shown text so it carries the
        // current extension.
        if (_nameTouched.Length > 0) _nameTouched = shownName;
        var nameEntry = new Entry
        {
            FontSize = 15,
            TextColor = Theme.Text,
            BackgroundColor = Theme.Surface2,
            Text = shownName,
        }.Id("Create_Name");
        SemanticProperties.SetDescription(nameEntry, L.T("ARCHIVE_NAME"));
        nameEntry.TextChanged += (_, e) => _nameTouched = e.NewTextValue ?? "";
        main.Add(nameEntry);

        main.Add(Ui.SectionTitle(L.T("FORMAT")));
        // GZip is offered only while the list holds one existing file, matching the fallback in
        // Add.
        var kinds = Formats.Creatable.Where(k => k != ArchiveKind.GZip || (_sources.Count == 1 && File.Exists(_sources[0]))).ToList();
        var (formatRow, _) = Ui.ChipGroup("Create_Format", kinds.Select(Formats.Label).ToList(),
            Math.Max(0, kinds.IndexOf(_kind)), i =>
            {
                // The stem is taken before the format changes, so StemOf still strips the old
                // extension.
                var oldStem = StemOf(_nameTouched);
                _kind = kinds[i];
                if (_nameTouched.Length > 0) _nameTouched = oldStem + Formats.NewExtension(_kind);
                AppSettings.CreateKind = _kind;
                Build();
            });
        main.Add(formatRow);
        main.Add(Ui.Caption(L.T(_kind switch
        {
            ArchiveKind.Zip => "FORMAT_ZIP_NOTE",
            ArchiveKind.SevenZip => "FORMAT_7Z_NOTE",
            ArchiveKind.GZip => "FORMAT_GZ_NOTE",
            _ => "FORMAT_TAR_NOTE",
        })));

        // TAR gets no compression chips, and CreateAsync also forces level 0 for TAR.
        if (_kind != ArchiveKind.Tar)
        {
            main.Add(Ui.SectionTitle(L.T("COMPRESSION")));
            string[] levels = [L.T("LEVEL_STORE"), L.T("LEVEL_FAST"), L.T("LEVEL_NORMAL"), L.T("LEVEL_MAX")];
            var (levelRow, _) = Ui.ChipGroup("Create_Level", levels, _level, i => { _level = i; AppSettings.CreateLevel = i; Build(); });
            main.Add(levelRow);
        }
        _stack.Add(Ui.Card(main, 18, null, 14));

        // ── Password & split ──
        var sec = new VerticalStackLayout { Spacing = 10 };
        var headRow = new HorizontalStackLayout { Spacing = 8 };
        headRow.Add(Ui.SectionTitle(L.T("PASSWORD_PROTECT")));
        if (!ProManager.IsPro) headRow.Add(Ui.ProChip(10));
        sec.Add(headRow);
        // Password boxes appear only for Zip; a password typed earlier stays in the fields after
        // switching format but CreateAsync ignores it.
        if (_kind == ArchiveKind.Zip)
        {
            sec.Add(PasswordEntry("Create_Password", "PASSWORD", _pw, v => _pw = v));
            sec.Add(PasswordEntry("Create_Password2", "PASSWORD_REPEAT", _pw2, v => _pw2 = v));
            var (encRow, _) = Ui.ChipGroup("Create_Encryption", [L.T("ENC_AES"), L.T("ENC_ZIPCRYPTO")],
                _zipCrypto ? 1 : 0, i => { _zipCrypto = i == 1; Build(); });
            sec.Add(encRow);
            sec.Add(Ui.Caption(L.T(_zipCrypto ? "ENC_ZIPCRYPTO_NOTE" : "ENC_AES_NOTE")));
        }
        else
        {
            sec.Add(Ui.Caption(L.T("PASSWORD_ZIP_ONLY")));
        }

        if (_kind != ArchiveKind.GZip)
        {
            var splitHead = new HorizontalStackLayout { Spacing = 8 };
            splitHead.Add(Ui.SectionTitle(L.T("SPLIT_PARTS")));
            if (!ProManager.IsPro) splitHead.Add(Ui.ProChip(10));
            sec.Add(splitHead);
            string[] sizes = [L.T("SPLIT_NONE"), "100 MB", "700 MB", "2 GB", "4 GB"];
            var (splitRow, _) = Ui.ChipGroup("Create_Split", sizes, _split, i =>
            {
                // For non-Pro users any size other than "none" opens the Pro prompt and the
                // selection is not stored.
                if (i > 0 && !ProManager.IsPro) { _host.ShowPro(new ProRequest("PRO_REASON_SPLIT")); return; }
                _split = i; Build();
            });
            sec.Add(splitRow);
            if (_split > 0) sec.Add(Ui.Caption(L.T("SPLIT_NOTE")));
        }
        _stack.Add(Ui.Card(sec, 18, null, 14));

        // ── Destination ──
        var dest = new VerticalStackLayout { Spacing = 10 };
        dest.Add(Ui.SectionTitle(L.T("SAVE_TO")));
        // Trimming a trailing separator makes a folder source report its parent rather than
        // itself.
        var firstFolder = _sources.Count > 0 ? Path.GetDirectoryName(_sources[0].TrimEnd(Path.DirectorySeparatorChar)) ?? "" : "";
        var effective = _folder.Length > 0 ? _folder : firstFolder;
        var folderLbl = Ui.Caption(effective.Length > 0 ? effective : L.T("SAVE_TO_HINT"));
        folderLbl.Id("Create_Folder");
        folderLbl.LineBreakMode = LineBreakMode.MiddleTruncation;
        dest.Add(folderLbl);
        var change = Ui.Subtle("Create_ChangeFolder", L.T("CHANGE_FOLDER"), Glyphs.Folder, 34);
        change.HorizontalOptions = LayoutOptions.Start;
        change.Clicked += async (_, _) => { var d = await PlatformBridge.Current.PickFolderAsync(); if (!string.IsNullOrEmpty(d)) { _folder = d; Build(); } };
        dest.Add(change);
        var (skipRow, skipSwitch) = Ui.SwitchRow("Create_SkipJunk", L.T("SKIP_JUNK"), L.T("SKIP_JUNK_SUB"), AppSettings.SkipJunk);
        skipSwitch.Toggled += (_, e) => AppSettings.SkipJunk = e.Value;
        dest.Add(skipRow);
        _stack.Add(Ui.Card(dest, 18, null, 14));

        var go = Ui.Primary("Create_Go", L.T("CREATE_GO"), Glyphs.Upload, 46);
        go.HorizontalOptions = LayoutOptions.Start;
        go.IsEnabled = _sources.Count > 0;
        // The folder is the one shown at this build; CreateAsync asks for another if it is empty
        // or no longer exists.
        go.Clicked += async (_, _) => await CreateAsync(effective);
        _stack.Add(go);
    }

    /// <summary>
    /// Any error reading the file's length gives 0 instead of stopping the page build.
    /// </summary>
    private static long SafeLength(string f) { try { return new FileInfo(f).Length; } catch { return 0; } }

    private async Task CreateAsync(string folder)
    {
        if (_sources.Count == 0) return;
        // A folder chosen here is also kept in _folder, so later builds show it.
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            var d = await PlatformBridge.Current.PickFolderAsync();
            if (string.IsNullOrEmpty(d)) return;
            folder = _folder = d;
        }

        var pw = _kind == ArchiveKind.Zip ? _pw : "";   // 7z/TAR/GZ don't encrypt
        // The Pro check comes before the match check, so non-Pro users see the Pro prompt and
        // never the mismatch toast.
        if (pw.Length > 0)
        {
            if (!ProManager.IsPro) { _host.ShowPro(new ProRequest("PRO_REASON_PASSWORD")); return; }
            if (pw != _pw2) { _host.Toast(L.T("PASSWORDS_DIFFER")); return; }
        }
        // A split is gated again here because the chip handler is not the only way _split can
        // become nonzero.
        if (_split > 0 && !ProManager.IsPro) { _host.ShowPro(new ProRequest("PRO_REASON_SPLIT")); return; }

        // An empty result, or a lone underscore, falls back to the suggested name.
        var name = SafePath.SafeSegment(_nameTouched.Trim());
        if (name.Length == 0 || name == "_") name = SuggestedName;
        // The extension is appended only when missing; "backup" with Zip becomes "backup" plus the
        // Zip extension.
        if (!name.EndsWith(Formats.NewExtension(_kind), StringComparison.OrdinalIgnoreCase))
            name += Formats.NewExtension(_kind);
        var outPath = Path.Combine(folder, name);

        // Declining the replace prompt ends the run with nothing written.
        if (File.Exists(outPath) && !await _host.ConfirmAsync(L.F("REPLACE_ARCHIVE", name), L.T("REPLACE"))) return;

        // The list is copied so adding or removing sources while the job runs does not touch the
        // work in progress.
        var sources = _sources.ToList();
        var opts = new BuildOptions
        {
            Kind = _kind,
            Level = _kind == ArchiveKind.Tar ? 0 : AppSettings.LevelValue(_level),
            Password = pw.Length > 0 ? pw : null,
            ZipCrypto = _zipCrypto,
            SplitBytes = SplitSizes[Math.Clamp(_split, 0, SplitSizes.Length - 1)],
        };
        // The setting is read once, before the run starts, for use inside the job.
        var skipJunk = AppSettings.SkipJunk;
        (bool Cancelled, BuildResult? Res) r;
        try
        {
            r = await _host.RunAsync(L.T("CREATING"), (p, ct) =>
            {
                // Skip the output itself when it's being added into one of the sources.
                var files = Builder.Collect(sources, skipJunk, ct)
                    .Where(i => !string.Equals(Path.GetFullPath(i.Source), Path.GetFullPath(outPath), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return Builder.Create(files, outPath, opts, p, ct);
            });
            // A cancelled run, or one that returns no result, ends here without showing the result
            // screen.
            if (r.Cancelled || r.Res is null) return;
            var res = r.Res;

            ReviewPrompt.OnGoodRun();
            var text = L.F("CREATED_TEXT", Path.GetFileName(res.OutputPath), L.P("N_FILES", res.Files), Fmt.Bytes(res.Bytes));
            // The "smaller by" note appears only when there was input and the archive came out
            // smaller than it.
            if (res.InputBytes > 0 && res.Bytes < res.InputBytes)
                text += " " + L.F("SMALLER_BY", Fmt.Change(res.InputBytes, res.Bytes));
            // The part count is added only when the output spans more than one part.
            if (res.Parts.Count > 1) text += "\n" + L.P("N_PARTS", res.Parts.Count);

            _showResult(L.T("CREATED_TITLE"), text, Array.Empty<string>(),
                L.T("SHOW_IN_FOLDER"), () => PlatformBridge.Current.ShowInExplorer(res.OutputPath), true);
        }
        catch (Exception ex) { _showResult(L.T("CREATE_FAILED"), ex.Message, Array.Empty<string>(), null, null, false); }
    }

    private void OnLoadedHook(object? sender, EventArgs e) { ProManager.Changed -= Build; ProManager.Changed += Build; }
    private void OnUnloadedHook(object? sender, EventArgs e) => ProManager.Changed -= Build;

    // ── Prefill so the Pro options render too ──
    public void ShotFill(IReadOnlyList<string> paths, ArchiveKind kind, bool password)
    {
        // Unlike Add, the paths are taken without existence or duplicate checks, and the format is
        // set directly without the GZip fallback.
        _sources.Clear();
        _sources.AddRange(paths);
        _kind = kind;
        _nameTouched = "";     // suggested from the sources
        // Both fields get the same text, so the match check in CreateAsync passes.
        if (password) _pw = _pw2 = "sample-password";
        Build();
    }

    /// <summary>
    /// Sizes are in bytes: shifting left by 20 multiplies by 1,048,576, so 100L &lt;&lt; 20 is
    /// 104,857,600. The order matches the split chip labels, with 0 meaning no split.
    /// </summary>
    private static readonly long[] SplitSizes = { 0, 100L << 20, 700L << 20, 2000L << 20, 4000L << 20 };
}
