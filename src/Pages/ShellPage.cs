/*
 * Hosts the whole window: one root grid stacks the body, the toast column and any dialog layers,
 * with later children drawn over earlier ones. The body shows the single Create view, which is
 * kept for the page's lifetime, or a result screen, or an archive listing, and the last two lead
 * back to Create. Files from the platform bridge are split into archives to open and other files
 * to add to Create. Long work goes through RunAsync, which shows a cancellable progress dialog,
 * and worker threads can block on AskConflict until the user answers on the UI thread.
 */
using Zipport.Engine;
using Zipport.Services;
using L = Zipport.Services.Localizer;

namespace Zipport.Pages;

/// <summary>
/// The window's page and the pages' <see cref="IHost"/>: it swaps what the body shows, routes files
/// handed to the app, and draws every dialog as a card over the page on <see cref="Theme.Scrim"/>.
/// </summary>
public sealed class ShellPage : ContentPage, IHost
{
    /// <summary>
    /// The body, the toast column and every dialog layer share one cell; dialogs are added last, so
    /// they cover everything under them.
    /// </summary>
    private readonly Grid _root = [];
    private readonly ContentView _body = new();
    private readonly VerticalStackLayout _toasts = new() { Spacing = 8, Margin = 24, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Center };
    /// <summary>
    /// Built once and reused by every Navigate, so files added earlier stay listed after a result
    /// or archive screen is left.
    /// </summary>
    private readonly CreateView _create;

    public ShellPage()
    {
        BackgroundColor = Theme.Background;
        // ShowResult is handed in so the Create view can end its runs on the result screen.
        _create = new CreateView(this, ShowResult);
        _root.Add(_body);
        _root.Add(_toasts);
        Content = _root;
        // Create is shown before pending files are routed, so an opened archive replaces it and
        // other files land in a list already on screen.
        Navigate(Section.Create);
        // Subscribed before the stash is taken, so no activation falls between the two.
        PlatformBridge.FilesActivated += Route;
        Route(PlatformBridge.TakePendingFiles());
        // Dropped files go straight to the Create list, without the archive split that Route
        // makes.
        if (PlatformBridge.Current is { } bridge) bridge.Dropped += CreateFrom;
    }

    /// <summary>Archives the engine reads are opened; every other file goes to the Create list.</summary>
    private void Route(IReadOnlyList<string> files)
    {
        // Splits by CanRead: for [a.zip, b.txt, c.7z], the false group holds b.txt and the true
        // group holds a.zip and c.7z.
        var archives = files.ToLookup(ArchiveReader.CanRead);
        if (archives[false].Any()) CreateFrom(archives[false].ToList());
        // Only the first archive is opened; the Create list is filled before it, and the archive
        // view takes the body once listing ends.
        if (archives[true].FirstOrDefault() is { } archive) _ = OpenArchiveAsync(archive);
    }

    /// <summary>Create is the only page this build has, so every section shows it.</summary>
    public void Navigate(Section section) => _body.Content = _create;

    public void CreateFrom(IReadOnlyList<string> paths)
    {
        // Navigate comes first so the list that receives the paths is the one on screen.
        Navigate(Section.Create);
        _create.Add(paths);
    }

    public void ShowPro(ProRequest request)
    {
        // The first entry becomes the primary button, so Buy is highlighted; the async lambdas run
        // as fire-and-forget handlers after the dialog has gone.
        var actions = new List<(string, string, Action)>
        {
            ("Pro_Buy", L.T("PRO_BUY"), async () => Toast((await ProManager.PurchaseAsync(yearly: false)).Message)),
            ("Pro_Key", L.T("PRO_ENTER_KEY"), () => Prompt(L.T("PRO_KEY_TITLE"), key => Toast(L.T(ProManager.ActivateKey(key) ? "PRO_KEY_OK" : "PRO_KEY_BAD")))),
            ("Pro_Restore", L.T("PRO_RESTORE"), async () => Toast(L.T(await ProManager.RestoreAsync() ? "PRO_RESTORED" : "PRO_NOT_FOUND"))),
        };
        // The way on without Pro sits just before Close; a key without an Alternative gives a
        // button that only closes.
        if (request.AlternativeKey is { } alternative) actions.Add(("Pro_Alternative", L.T(alternative), request.Alternative ?? (() => { })));
        actions.Add(("Dialog_Close", L.T("CLOSE"), () => { }));
        ShowDialog([Ui.SectionTitle(L.T("PRO_TITLE")), Ui.Text(L.T(request.ReasonKey), 15, Theme.TextDim)], [.. actions]);
    }

    public async void Confirm(string message, string yesText, Action onYes)
    {
        // onYes runs only after Yes; Cancel resolves false and nothing runs.
        if (await ConfirmAsync(message, yesText)) onYes();
    }

    public Task<bool> ConfirmAsync(string message, string yesText)
    {
        var answer = new TaskCompletionSource<bool>();
        // No close handle is kept, so the task completes only through these two buttons; a click
        // removes the layer, so only one of them can fire.
        ShowDialog([Ui.Text(message, 15)], ("Dialog_Yes", yesText, () => answer.TrySetResult(true)), ("Dialog_Cancel", L.T("CANCEL"), () => answer.TrySetResult(false)));
        return answer.Task;
    }

    public void Toast(string text)
    {
        var toast = new Border { Content = Ui.Text(text, 14), BackgroundColor = Theme.Surface3, Padding = new(16, 10), Stroke = Theme.Stroke };
        _toasts.Add(toast);
        // Each toast leaves four seconds after it was added, so several stack bottom-centre and go
        // in the order they came.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () => _toasts.Remove(toast));
    }

    public async void Prompt(string title, Action<string> onOk, bool secret = false, string initial = "")
    {
        // An empty box still calls onOk; only Cancel, which gives null, skips it.
        if (await PromptAsync(title, null, secret, initial) is { } text) onOk(text);
    }

    /// <summary>
    /// A wrong earlier try adds a warning line; the box masks the text in both cases.
    /// </summary>
    public Task<string?> AskPasswordAsync(string fileName, bool wrong) =>
        PromptAsync(L.F("PASSWORD_FOR", fileName), wrong ? L.T("PASSWORD_WRONG") : null, true, "");

    /// <summary>A text box in a dialog; null when cancelled.</summary>
    private Task<string?> PromptAsync(string title, string? warning, bool secret, string initial)
    {
        var answer = new TaskCompletionSource<string?>();
        var entry = new Entry { IsPassword = secret, Text = initial, FontSize = 15, TextColor = Theme.Text, BackgroundColor = Theme.Surface2 }.Id("Dialog_Entry");
        List<View> body = [Ui.SectionTitle(title), entry];
        // The warning goes between the title and the box.
        if (warning is not null) body.Insert(1, Ui.Text(warning, 14, Theme.Danger));
        // Ok turns a null Text into "", so only Cancel yields null.
        ShowDialog(body, ("Dialog_Ok", L.T("OK"), () => answer.TrySetResult(entry.Text ?? "")), ("Dialog_Cancel", L.T("CANCEL"), () => answer.TrySetResult(null)));
        return answer.Task;
    }

    public async Task OpenArchiveAsync(string path)
    {
        // Any failure other than a cancel, such as an unreadable archive, becomes a failure result
        // screen with no list and no action.
        try
        {
            // The listing never reports progress, so the dialog shows just the title and Cancel;
            // after a cancel the body stays as it was.
            var (cancelled, items) = await RunAsync(L.T("OPENING"), (_, ct) => ArchiveReader.List(path, ct));
            if (!cancelled && items is not null) ShowArchive(path, items);
        }
        catch (Exception ex) { ShowResult(L.T("OPEN_FAILED"), ex.Message, [], null, null, false); }
    }

    /// <summary>
    /// Shows the title, the progress and Cancel while the work runs on the pool. A cancelled run
    /// gives (true, default); any other exception reaches the caller.
    /// </summary>
    public async Task<(bool Cancelled, T? Result)> RunAsync<T>(string title, Func<IProgress<WorkProgress>, CancellationToken, T> work)
    {
        using var cts = new CancellationTokenSource();
        var bar = new ProgressBar { ProgressColor = Theme.Accent };
        var status = Ui.Caption("").Id("Run_Status");
        // Created on the UI thread, Progress<T> posts reports from the pool thread back to it, so
        // the bar and status update there; a fraction of 0.42 shows as 42 % in the localizer's
        // culture, followed by the item.
        var progress = new Progress<WorkProgress>(p =>
        {
            bar.Progress = p.Fraction;
            status.Text = $"{p.Fraction.ToString("P0", L.Culture)}  {p.Item}";
        });
        // Cancel removes the dialog at once and then signals the token; the work stops when it
        // next checks it.
        var close = ShowDialog([Ui.SectionTitle(title), bar, status], ("Run_Cancel", L.T("CANCEL"), cts.Cancel));
        // The when filter treats a cancellation as such only if this source was cancelled; any
        // other OperationCanceledException reaches the caller. The finally removes the dialog
        // again, which does nothing if Cancel already removed it.
        try { return (false, await Task.Run(() => work(progress, cts.Token))); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return (true, default); }
        finally { close(); }
    }

    /// <summary>Called by a worker; it waits while the user answers on the UI thread.</summary>
    public (ConflictChoice Choice, bool ApplyAll) AskConflict(ConflictQuestion q)
    {
        // The dialog is built on the main thread while this thread waits, so this must be called
        // off the UI thread: there the queued dialog could never run and the wait would not end.
        var answer = new TaskCompletionSource<(ConflictChoice, bool)>();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The apply-to-all switch is read when a choice is clicked, not when the dialog opens.
            var (allRow, all) = Ui.SwitchRow("Conflict_All", L.T("APPLY_TO_ALL"), "", false);
            // One button per ConflictChoice in enum order, so Replace is primary; ids and text
            // keys come from the member name, for example KeepBoth gives Conflict_KeepBoth and
            // CONFLICT_KEEPBOTH.
            ShowDialog([Ui.SectionTitle(L.T("CONFLICT_TITLE")), Ui.Text(q.Path, 14, Theme.TextDim), allRow],
                [.. Enum.GetValues<ConflictChoice>().Select(c => ($"Conflict_{c}", L.T("CONFLICT_" + c.ToString().ToUpperInvariant()), (Action)(() => answer.TrySetResult((c, all.IsToggled)))))]);
        });
        // Blocks the worker until one of the buttons sets the result.
        return answer.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Draws a dialog over the page. Each action is a button that closes the dialog and then runs;
    /// the first one is the primary. The returned action closes it from code.
    /// </summary>
    private Action ShowDialog(IEnumerable<View> body, params (string Id, string Text, Action OnClick)[] actions)
    {
        var card = new VerticalStackLayout { Spacing = 12 };
        foreach (var view in body) card.Add(view);
        var layer = new Grid { BackgroundColor = Theme.Scrim };
        var buttons = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        foreach (var (id, text, onClick) in actions)
        {
            // The first button added is the primary; the rest are subtle.
            var button = buttons.Count == 0 ? Ui.Primary(id, text, null, 38) : Ui.Subtle(id, text, null, 38);
            button.Margin = new(0, 0, 8, 8);
            // The layer is removed before onClick runs, so an action may open a new dialog without
            // that one being removed too.
            button.Clicked += (_, _) => { _root.Remove(layer); onClick(); };
            buttons.Add(button);
        }
        card.Add(buttons);
        var frame = Ui.Card(card, 22, null, 14);
        frame.MaximumWidthRequest = 520;
        frame.VerticalOptions = LayoutOptions.Center;
        layer.Add(frame);
        _root.Add(layer);
        // Removing a layer that a click already removed does nothing, so callers may still call
        // this afterwards.
        return () => _root.Remove(layer);
    }

    /// <summary>The end of a run: what came of it, its action (such as Show in folder) and Close.</summary>
    private void ShowResult(string title, string text, IReadOnlyList<string> list, string? actionText, Action? action, bool ok)
    {
        var stack = new VerticalStackLayout { Spacing = 14, Padding = new(26, 22), MaximumWidthRequest = 900 };
        stack.Add(Ui.Glyph(ok ? Glyphs.CheckMark : Glyphs.Error, 40, ok ? Theme.Success : Theme.Danger));
        stack.Add(Ui.PageTitle(title));
        stack.Add(Ui.Text(text, 15, ok ? Theme.TextDim : Theme.Danger));
        foreach (var line in list) stack.Add(Ui.Caption(line));
        var buttons = new HorizontalStackLayout { Spacing = 8 };
        // The action button appears only when both text and action are given, and it always
        // carries the open-folder glyph.
        if (actionText is not null && action is not null)
        {
            var run = Ui.Primary("Result_Action", actionText, Glyphs.FolderOpen, 40);
            run.Clicked += (_, _) => action();
            buttons.Add(run);
        }
        var close = Ui.Secondary("Result_Close", L.T("CLOSE"), null, 40);
        // Close goes back to the kept Create view with its list as it was.
        close.Clicked += (_, _) => Navigate(Section.Create);
        buttons.Add(close);
        stack.Add(buttons);
        // Replaces the body rather than adding a layer, so the screen stays until Close or another
        // navigation.
        _body.Content = new ScrollView { Content = stack };
    }

    private void ShowArchive(string path, List<ArchiveItem> items)
    {
        var stack = new VerticalStackLayout { Spacing = 4, Padding = new(26, 22) };
        var back = Ui.Subtle("Archive_Back", L.T("BACK_TO_CREATE"), Glyphs.Back, 34);
        back.HorizontalOptions = LayoutOptions.Start;
        back.Clicked += (_, _) => Navigate(Section.Create);
        stack.Add(back);
        stack.Add(Ui.PageTitle(Path.GetFileName(path)));
        stack.Add(Ui.Caption(L.P("N_ENTRIES", items.Count)));
        foreach (var item in items)
        {
            var row = ToRow(item, items);
            // Six columns in the order filled below: glyph, name, size, date, type, and a lock
            // mark only for encrypted entries.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(30), new ColumnDefinition(GridLength.Star), new ColumnDefinition(90),
                    new ColumnDefinition(150), new ColumnDefinition(110), new ColumnDefinition(24),
                },
                ColumnSpacing = 8,
                Padding = new(8, 4),
                BackgroundColor = row.Background,
            };
            grid.Add(Ui.Glyph(row.Glyph, 16, row.GlyphColor), 0, 0);
            grid.Add(Ui.Text(row.Name, 14), 1, 0);
            grid.Add(Ui.Caption(row.SizeText), 2, 0);
            grid.Add(Ui.Caption(row.DateText), 3, 0);
            grid.Add(Ui.Caption(row.TypeText), 4, 0);
            if (row.Locked) grid.Add(Ui.Glyph(Glyphs.Lock, 14, Theme.Warning), 5, 0);
            stack.Add(grid);
        }
        _body.Content = new ScrollView { Content = stack };
    }

    private static Row ToRow(ArchiveItem item, List<ArchiveItem> all)
    {
        // Counts entries at any depth under the folder: for "docs/" with "docs/a.txt", "docs/img/"
        // and "docs/img/b.png" that is 3. The folder's own path also starts with "docs/", so the i
        // != item check keeps it out.
        var folder = item.IsFolder ? new FolderNode(item.Path, all.Count(i => i != item && i.Path.StartsWith(item.Path.TrimEnd('/') + "/", StringComparison.Ordinal))) : null;
        var extension = Path.GetExtension(item.Name);
        // The name column shows the full path without its trailing slash, so nesting shows in the
        // text; the type comes from the short name's extension, so "report.pdf" gives PDF, while
        // no extension or a bare dot gives the plain type.
        return new Row
        {
            Item = item,
            Folder = folder,
            Name = item.Path.TrimEnd('/'),
            Glyph = folder is null ? Glyphs.Document : Glyphs.Folder,
            GlyphColor = folder is null ? Theme.TextDim : Theme.FolderColor,
            SizeText = folder is null ? Formatter.Bytes(item.Size) : L.P("N_ITEMS", folder.Items),
            DateText = item.Modified is { } date ? Formatter.DateTime(date) : "",
            TypeText = folder is not null ? L.T("TYPE_FOLDER") : extension.Length > 1 ? L.F("TYPE_FILE", extension[1..].ToUpperInvariant()) : L.T("TYPE_PLAIN"),
            Locked = item.Encrypted,
        };
    }
}
