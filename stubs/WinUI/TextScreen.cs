// Stand-in for the window on Windows: a text screen. It prints the window's visual tree whenever it
// changes and takes one typed command a line (click, type, toggle, drop, wait, quit). It is also the
// platform bridge: pickers ask on the screen and take the next input line as their answer.
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Zipport.Services;

namespace Microsoft.Maui;

public sealed partial class TextScreen(TextWriter output) : IPlatformBridge
{
    /// <summary>Icon code points print as their name in Glyphs; the first name of a code point wins.</summary>
    private static readonly Dictionary<char, string> GlyphNames = typeof(Zipport.Pages.Glyphs)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .GroupBy(f => ((string)f.GetValue(null)!)[0])
        .ToDictionary(g => g.Key, g => g.First().Name);

    private Window? _window;
    private string _shown = "";
    private TaskCompletionSource<string>? _answer;
    private Entry? _focused;

    public event Action<IReadOnlyList<string>>? Dropped;
    public event EventHandler<HotkeyEventArgs>? Hotkey { add { } remove { } }
    public event Action<bool>? DragHover { add { } remove { } }
    public event Action<double>? CtrlWheel { add { } remove { } }
    public bool IsFullScreen => false;
    public bool CtrlDown => false;
    public bool ShiftDown => false;

    /// <summary>Reads commands until quit or the end of input, printing the screen as it changes.</summary>
    public async Task RunAsync(TextReader input)
    {
        var lines = Channel.CreateUnbounded<string>();
        new Thread(() =>
        {
            while (input.ReadLine() is { } line) lines.Writer.TryWrite(line);
            lines.Writer.TryComplete();
        }) { IsBackground = true }.Start();
        while (true)
        {
            var next = lines.Reader.WaitToReadAsync().AsTask();
            PrintIfChanged();
            while (!next.IsCompleted)
            {
                await Task.WhenAny(next, Task.Delay(200));
                PrintIfChanged();
            }
            if (!await next || !lines.Reader.TryRead(out var command)) return;
            output.WriteLine("> " + command);
            if (!await Handle(command)) return;
            await Task.Delay(100);
        }
    }

    /// <summary>One input line: the answer to a waiting picker, else a command. False for quit.</summary>
    public async Task<bool> Handle(string line)
    {
        if (_answer is { } answer)
        {
            _answer = null;
            answer.TrySetResult(line.Trim());
            return true;
        }
        var split = line.Trim().Split(' ', 2);
        var (verb, rest) = (split[0], split.Length > 1 ? split[1].Trim() : "");
        switch (verb)
        {
            case "quit": return false;
            case "click":
                if (Find<Button>(rest) is { IsEnabled: true } button) button.SendClicked();
                else output.WriteLine($"no enabled button '{rest}'");
                break;
            case "type":
                var parts = rest.Split(' ', 2);
                if (Find<Entry>(parts[0]) is not { } entry) output.WriteLine($"no entry '{parts[0]}'");
                else if (Focus(entry)) entry.Text = parts.Length > 1 ? parts[1] : "";
                else output.WriteLine($"'{parts[0]}' refused the focus");
                break;
            case "toggle":
                if (Find<Switch>(rest) is { } toggle) toggle.IsToggled = !toggle.IsToggled;
                else output.WriteLine($"no switch '{rest}'");
                break;
            case "drop":
                Dropped?.Invoke(Paths(rest));
                break;
            case "wait":
                for (var end = DateTime.UtcNow.AddSeconds(60); !Render().Contains(rest, StringComparison.Ordinal); await Task.Delay(100))
                {
                    PrintIfChanged();
                    if (DateTime.UtcNow <= end) continue;
                    output.WriteLine($"gave up waiting for '{rest}'");
                    break;
                }
                break;
            default:
                output.WriteLine("commands: click ID|TEXT, type ID TEXT, toggle ID, drop PATH..., wait TEXT, quit");
                break;
        }
        PrintIfChanged();
        return true;
    }

    /// <summary>Focus the way the platform gives it: Focused is raised, and an Unfocus there takes it back.</summary>
    private bool Focus(Entry entry)
    {
        if (_focused is { } old && old != entry) ((IView)old).IsFocused = false;
#pragma warning disable CS0618 // the platform's side of focus requests
        EventHandler<VisualElement.FocusRequestArgs> request = (_, e) => { ((IView)entry).IsFocused = e.Focus; e.Result = true; };
        entry.FocusChangeRequested += request;
        entry.Focus();
        entry.FocusChangeRequested -= request;
#pragma warning restore CS0618
        _focused = entry.IsFocused ? entry : null;
        return entry.IsFocused;
    }

    /// <summary>The top-most visible match by AutomationId, or for buttons by their text.</summary>
    private T? Find<T>(string key) where T : VisualElement =>
        Visible(_window?.Page).OfType<T>().LastOrDefault(v => v.AutomationId == key || v is Button b && Glyphed(b.Text) == key);

    private static IEnumerable<IVisualTreeElement> Visible(IVisualTreeElement? element)
    {
        if (element is null or VisualElement { IsVisible: false }) yield break;
        yield return element;
        foreach (var child in element.GetVisualChildren())
            foreach (var e in Visible(child)) yield return e;
    }

    public string Render()
    {
        var text = new StringBuilder();
        if (_window?.Page is { } page) Render(page, text);
        return text.ToString();
    }

    /// <summary>A row of plain views prints on one line; anything else is walked into.</summary>
    private static void Render(IVisualTreeElement element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (Leaf(element) is { } line)
        {
            if (line.Length > 0) text.AppendLine(line);
            return;
        }
        var children = element.GetVisualChildren().Where(c => c is not VisualElement { IsVisible: false }).ToList();
        if (element is Grid or HorizontalStackLayout or FlexLayout && children.Count > 0 && children.All(c => Leaf(c) is not null))
            text.AppendLine(string.Join("   ", children.Select(Leaf).Where(l => l!.Length > 0)));
        else
            foreach (var child in children) Render(child, text);
    }

    private static string? Leaf(IVisualTreeElement element) => element switch
    {
        Label label => Glyphed(label.Text),
        Button button => $"[{Glyphed(button.Text)}] #{button.AutomationId}{(button.IsEnabled ? "" : " (disabled)")}"
            + (SemanticProperties.GetDescription(button) is { Length: > 0 } d && d != button.Text ? " — " + d : ""),
        Entry entry => $"<{entry.AutomationId}: {(string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : entry.IsPassword ? new string('•', entry.Text.Length) : entry.Text)}>",
        Switch toggle => $"({(toggle.IsToggled ? "on" : "off")}) #{toggle.AutomationId}",
        Border { Content: { } content } => Leaf(content),
        ProgressBar bar => $"[{new string('#', (int)(bar.Progress * 20)),-20}]",
        _ => null,
    };

    private static string Glyphed(string? text) =>
        string.Concat((text ?? "").Select(c => GlyphNames.TryGetValue(c, out var name) ? $"[{name}]" : c.ToString()));

    private void PrintIfChanged()
    {
        var screen = Render();
        if (screen == _shown) return;
        _shown = screen;
        output.Write("──────── screen ────────\n" + screen);
    }

    private Task<string> AskAsync(string question)
    {
        PrintIfChanged();
        output.WriteLine(question);
        _answer = new TaskCompletionSource<string>();
        return _answer.Task;
    }

    /// <summary>Paths as typed: separated by spaces, or in double quotes when they hold one.</summary>
    private static List<string> Paths(string text) => PathPattern().Matches(text).Select(m => m.Value.Trim('"')).ToList();

    [GeneratedRegex("\"[^\"]*\"|\\S+")]
    private static partial Regex PathPattern();

    public void Attach(Window window) => _window = window;

    public void SetFullScreen(bool on) { }

    public void BringToFront() => output.WriteLine("(window brought to the front)");

    public async Task<string?> PickFolderAsync() => await AskAsync("pick a folder (empty cancels):") is { Length: > 0 } path ? path : null;

    public Task<IReadOnlyList<string>> PickArchivesAsync(bool multiple) => PickFilesAsync(multiple);

    public async Task<IReadOnlyList<string>> PickFilesAsync(bool multiple)
    {
        var paths = Paths(await AskAsync(multiple ? "pick files (empty cancels):" : "pick a file (empty cancels):"));
        return multiple ? paths : paths.Take(1).ToList();
    }

    public async Task<string?> PickSavePathAsync(string suggestedFileName, string extension, string typeName) =>
        await AskAsync($"save {typeName} ({extension}) as, suggested {suggestedFileName} (empty cancels):") is { Length: > 0 } path ? path : null;

    public void ShowInExplorer(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? path;
        output.WriteLine($"(explorer shows {folder} with {Path.GetFileName(path)} selected)");
        foreach (var entry in Directory.GetFileSystemEntries(folder).Order(StringComparer.Ordinal)) output.WriteLine("  " + Path.GetFileName(entry));
    }

    public void OpenFile(string path) => output.WriteLine($"(opens {path})");

    public void OpenUri(string uri) => output.WriteLine($"(opens {uri})");

    public Task RequestReviewAsync()
    {
        output.WriteLine("(the store's review dialog would show)");
        return Task.CompletedTask;
    }
}
