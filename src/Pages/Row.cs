using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Zipport.Engine;
using Zipport.Services;

namespace Zipport.Pages;

/// <summary>
/// One row in the file list, built from an <see cref="ArchiveItem"/> at load time. Selection is kept on the row
/// so a change raises notifications for this row only.
/// </summary>
public sealed class Row : INotifyPropertyChanged
{
    private bool _selected;

    public required ArchiveItem Item { get; init; }
    /// <summary>Folder data for this row, if any.</summary>
    public FolderNode? Folder { get; init; }
    public required string Name { get; init; }
    /// <summary>Second display line — the full path for extracted/flattened results; empty on normal lists.</summary>
    public string Detail { get; init; } = "";
    /// <summary>
    /// False when Detail keeps its default empty string, which lets the second line hide on normal
    /// lists.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
    public required string Glyph { get; init; }
    public required Color GlyphColor { get; init; }
    public required string SizeText { get; init; }
    public required string DateText { get; init; }
    public required string TypeText { get; init; }
    public bool Locked { get; init; }
    public bool IsFolder => Item.IsFolder;

    public bool Selected
    {
        get => _selected;
        set
        {
            // Equal values return before raising anything, so re-selecting an already selected row
            // sends no notifications and the list does not redraw it.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new(nameof(Selected)));
            // Background, CheckGlyph and CheckColor are computed from _selected and have no
            // setters, so the list only learns they changed through these extra notifications;
            // dropping one leaves that visual stale.
            PropertyChanged?.Invoke(this, new(nameof(Background)));
            PropertyChanged?.Invoke(this, new(nameof(CheckGlyph)));
            PropertyChanged?.Invoke(this, new(nameof(CheckColor)));
        }
    }

    public Color Background => _selected ? Theme.Selection : Colors.Transparent;
    public string CheckGlyph => _selected ? Glyphs.CheckboxOn : Glyphs.Checkbox;

    public Color CheckColor => _selected ? Theme.Accent : Theme.TextFaint;

    public event PropertyChangedEventHandler? PropertyChanged;
}
