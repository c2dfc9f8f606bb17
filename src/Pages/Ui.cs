/*
 * Makes labels, buttons, cards, chips and switch rows with fixed fonts, sizes and theme colours,
 * and tags each control with an AutomationId through the Id extension. Pages call these factories
 * and wire the returned controls themselves: ChipGroup and SwitchRow hand back a row for layout
 * plus the buttons or switch, to read or restyle later.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Zipport.Services;

namespace Zipport.Pages;

/// <summary>
/// The few building blocks every page draws with, so sizes, colours and ids stay the same
/// everywhere. Ids go on AutomationId, where UI automation finds them.
/// </summary>
public static class Ui
{
    /// <summary>The Windows icon font that holds the <see cref="Glyphs"/> code points.</summary>
    public const string IconFont = "Segoe Fluent Icons";

    /// <summary>
    /// Returns the same view so the id can be set at the end of an object initializer, as the
    /// factories below do.
    /// </summary>
    public static T Id<T>(this T view, string id) where T : Element
    {
        view.AutomationId = id;
        return view;
    }

    public static Label PageTitle(string text) => Text(text, 28, Theme.Text, FontAttributes.Bold);

    public static Label SectionTitle(string text) => Text(text, 16, Theme.Text, FontAttributes.Bold);

    public static Label Caption(string text) => Text(text, 13, Theme.TextFaint);

    /// <summary>
    /// A null colour falls back to Theme.Text; every label wraps at word boundaries.
    /// </summary>
    public static Label Text(string text, double size, Color? color = null, FontAttributes attributes = FontAttributes.None) =>
        new() { Text = text, FontSize = size, TextColor = color ?? Theme.Text, FontAttributes = attributes, LineBreakMode = LineBreakMode.WordWrap };

    public static Label Glyph(string glyph, double size, Color color) =>
        new() { Text = glyph, FontFamily = IconFont, FontSize = size, TextColor = color, VerticalOptions = LayoutOptions.Center };

    /// <summary>A square glyph button; the tooltip is also what a screen reader says.</summary>
    public static Button Icon(string id, string glyph, string tooltip, double size, double glyphSize, bool accent)
    {
        // CornerRadius is half the size, cut to an int, which makes the button round: size 36
        // gives 18. An accent button is filled, any other is transparent with dim text.
        var b = new Button
        {
            Text = glyph, FontFamily = IconFont, FontSize = glyphSize, WidthRequest = size, HeightRequest = size, Padding = 0,
            CornerRadius = (int)(size / 2), TextColor = accent ? Theme.OnAccent : Theme.TextDim, BackgroundColor = accent ? Theme.Accent : Colors.Transparent,
        }.Id(id);
        ToolTipProperties.SetText(b, tooltip);
        // Setting the same text as description means the tooltip and the screen reader never
        // disagree.
        SemanticProperties.SetDescription(b, tooltip);
        return b;
    }

    public static Button Primary(string id, string text, string? glyph, double height) => Button(id, text, glyph, height, Theme.Accent, Theme.OnAccent);

    public static Button Secondary(string id, string text, string? glyph, double height) => Button(id, text, glyph, height, Theme.Surface3, Theme.Text);

    public static Button Subtle(string id, string text, string? glyph, double height) => Button(id, text, glyph, height, Colors.Transparent, Theme.TextDim);

    /// <summary>
    /// A transparent background, as Subtle uses, gets a border 1 wide so the button still shows its
    /// edge; filled buttons get none. A given glyph is drawn in the text colour, so it matches the
    /// label.
    /// </summary>
    private static Button Button(string id, string text, string? glyph, double height, Color background, Color foreground) => new Button
    {
        Text = text, FontSize = 14, HeightRequest = height, Padding = new(16, 0), CornerRadius = 8,
        BackgroundColor = background, TextColor = foreground, BorderColor = Theme.Stroke, BorderWidth = background == Colors.Transparent ? 1 : 0,
        ImageSource = glyph is null ? null : new FontImageSource { Glyph = glyph, FontFamily = IconFont, Size = 14, Color = foreground },
    }.Id(id);

    /// <summary>
    /// A null background falls back to Theme.Surface.
    /// </summary>
    public static Border Card(View content, double padding, Color? background, double radius) => new()
    {
        Content = content, Padding = padding, BackgroundColor = background ?? Theme.Surface,
        Stroke = Theme.Stroke, StrokeThickness = 1, StrokeShape = new RoundRectangle { CornerRadius = radius },
    };

    /// <summary>
    /// One-of-many chips. Chip i gets the id "{id}_{i}"; the picked one says so to screen readers.
    /// </summary>
    public static (View Row, IReadOnlyList<Button> Chips) ChipGroup(string id, IReadOnlyList<string> labels, int selected, Action<int> onPick)
    {
        var row = new FlexLayout { Wrap = FlexWrap.Wrap };
        var chips = new List<Button>();
        for (var i = 0; i < labels.Count; i++)
        {
            // Copies the loop counter, so each chip's handler reports its own index and not the
            // counter's final value.
            var index = i;
            // A selected index outside the labels leaves every chip unselected.
            var on = i == selected;
            var chip = new Button
            {
                Text = labels[i], FontSize = 13, HeightRequest = 32, Padding = new(14, 0), CornerRadius = 16, Margin = new(0, 0, 8, 8),
                BackgroundColor = on ? Theme.AccentSoft : Theme.Surface2, TextColor = on ? Theme.Accent : Theme.TextDim,
                BorderColor = on ? Theme.Accent : Theme.Stroke, BorderWidth = 1,
            }.Id($"{id}_{i}");
            SemanticProperties.SetDescription(chip, on ? Localizer.F("CHIP_SELECTED", labels[i]) : labels[i]);
            // A click only reports the index; nothing here restyles the chips, so the caller
            // restyles the returned list or rebuilds the group to show a new pick.
            chip.Clicked += (_, _) => onPick(index);
            row.Add(chip);
            chips.Add(chip);
        }
        return (row, chips);
    }

    /// <summary>The small "PRO" mark beside options that need Pro.</summary>
    public static View ProChip(double size) => new Border
    {
        Content = Text(Localizer.T("PRO"), size, Theme.OnAccent, FontAttributes.Bold),
        BackgroundColor = Theme.Accent, Padding = new(6, 1), StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = 6 }, VerticalOptions = LayoutOptions.Center,
    };

    public static (View Row, Switch Switch) SwitchRow(string id, string title, string sub, bool value)
    {
        var texts = new VerticalStackLayout { Spacing = 2 };
        texts.Add(Text(title, 14));
        // An empty sub adds no caption line.
        if (sub.Length > 0) texts.Add(Caption(sub));
        var toggle = new Switch { IsToggled = value, OnColor = Theme.Accent }.Id(id);
        SemanticProperties.SetDescription(toggle, title);
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        row.Add(texts, 0, 0);
        row.Add(toggle, 1, 0);
        // The switch is returned so callers can read IsToggled later, as the conflict dialog does
        // when a button is clicked.
        return (row, toggle);
    }
}
