using Zipport.Engine;

namespace Zipport.Pages;

/// <summary>
/// Section lists the places Navigate can target; ToolKind names the tools shown under Tools.
/// </summary>
public enum Section { Home, Create, Tools, Settings }
public enum ToolKind { Batch, Hashes, Join, Convert }

/// <summary>
/// what a page is allowed to ask of the window. pages don't hold refs to each other,
/// don't navigate themselves, and don't own dialogs — all of that is the host's job.
/// </summary>
public interface IHost
{
    void Navigate(Section section);
    void ShowPro(ProRequest request);
    void Confirm(string message, string yesText, Action onYes);
    Task<bool> ConfirmAsync(string message, string yesText);
    void Toast(string text);
    void Prompt(string title, Action<string> onOk, bool secret = false, string initial = "");
    /// <summary>
    /// wrong is true when a password was already tried and rejected; a null result has to be
    /// handled by the caller.
    /// </summary>
    Task<string?> AskPasswordAsync(string fileName, bool wrong);
    Task OpenArchiveAsync(string path);
    void CreateFrom(IReadOnlyList<string> paths);
    /// <summary>
    /// RunAsync gives work a progress sink and a token. The tuple reports whether the run was
    /// cancelled, with Result left at its default value when no value came back.
    /// </summary>
    Task<(bool Cancelled, T? Result)> RunAsync<T>(string title, Func<IProgress<WorkProgress>, CancellationToken, T> work);
    (ConflictChoice Choice, bool ApplyAll) AskConflict(ConflictQuestion q);
}
