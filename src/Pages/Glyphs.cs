namespace Zipport.Pages;

public static class Glyphs
{
    /// <summary>
    /// Because these are const, the compiler copies each value into any code that uses it, so a
    /// changed value reaches another assembly only after that assembly is rebuilt.
    /// </summary>
    public const string Photo = "\uE8B9";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string Settings = "\uE713";

    /// <summary>
    /// Star and StarFill differ by one code point, as do Checkbox and CheckboxOn further down.
    /// </summary>
    public const string Star = "\uE734";
    public const string StarFill = "\uE735";

    public const string Back = "\uE72B";
    public const string Left = "\uE76B";
    public const string Right = "\uE76C";
    public const string Up = "\uE70E";
    public const string Down = "\uE70D";
    public const string MoveUp = "\uE74A";
    public const string MoveDown = "\uE74B";

    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string Fit = "\uE9A6";
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string Rotate = "\uE7AD";
    public const string RotateLeft = "\uE80C";

    public const string Info = "\uE946";
    public const string Delete = "\uE74D";
    public const string Close = "\uE711";
    public const string Add = "\uE710";
    public const string Check = "\uE8FB";
    public const string CheckMark = "\uE73E";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string SelectAll = "\uE8B3";
    public const string Document = "\uE8A5";
    public const string Page = "\uE7C3";
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE783";
    public const string Calendar = "\uE787";
    public const string Shield = "\uEA18";
    public const string Rename = "\uE8AC";
    public const string Eye = "\uE7B3";
    public const string Globe = "\uE774";
    public const string Clear = "\uE894";
    public const string Refresh = "\uE72C";
    public const string Link = "\uE71B";
    public const string Upload = "\uE898";
    /// <summary>
    /// Square, further down, holds this same character, but it is a separate constant, so editing
    /// Checkbox leaves Square unchanged.
    /// </summary>
    public const string Checkbox = "\uE739";
    public const string CheckboxOn = "\uE73A";
    public const string Pictures = "\uE91B";
    public const string More = "\uE712";
    public const string Search = "\uE721";
    public const string Copy = "\uE8C8";

    public const string Save = "\uE74E";
    public const string SaveAs = "\uE792";
    public const string Undo = "\uE7A7";
    public const string Redo = "\uE7A6";
    /// <summary>
    /// Merge holds the same character as Copy. Insert also matches Document, and Compress matches
    /// BackToWindow. Each is its own constant, so changing one value does not change its twin.
    /// </summary>
    public const string Merge = "\uE8C8";
    public const string Split = "\uE8C6";
    public const string Organize = "\uE8A9";
    public const string Compress = "\uE73F";
    public const string Sign = "\uE70F";
    public const string Numbers = "\uE8FD";
    public const string Stamp = "\uEB42";
    public const string Ocr = "\uE8FE";
    public const string Text = "\uE8E4";
    public const string Reader = "\uE736";
    public const string Tools = "\uE90F";
    public const string Sidebar = "\uE90C";
    public const string Font = "\uE8D2";
    public const string Pen = "\uE76D";
    public const string Insert = "\uE8A5";
    public const string Pdf = "\uEA90";
    public const string Square = "\uE739";

    public const string Recent = "\uE823";
    public const string Archive = "\uE7B8";
    public const string Download = "\uE896";
    public const string Home = "\uE80F";
    public const string Key = "\uE8D7";
    public const string Test = "\uE9D5";
    public const string Convert = "\uE8AB";
    /// <summary>
    /// Join repeats Link's character, Batch repeats Organize's, and Hash, below, repeats Key's.
    /// </summary>
    public const string Join = "\uE71B";
    public const string Batch = "\uE8A9";
    public const string OpenFile = "\uE8E5";
    public const string Music = "\uE8D6";
    public const string Video = "\uE714";
    public const string Code = "\uE943";

    /// <summary>
    /// UpFolder is declared with its own literal rather than as a reference to MoveUp, so the two
    /// values can drift apart if only one is edited.
    /// </summary>
    public const string UpFolder = "\uE74A"; // MoveUp
    public const string Sort = "\uE8CB";
    public const string Hash = "\uE8D7";
}
