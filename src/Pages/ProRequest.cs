namespace Zipport.Pages;

/// <summary>
/// Why a page asks for Pro (a string key the prompt shows), and the way on without it where there
/// is one: AlternativeKey names its button, Alternative runs when it is picked.
/// </summary>
public sealed class ProRequest(string reasonKey)
{
    public string ReasonKey { get; } = reasonKey;
    public string? AlternativeKey { get; init; }
    public Action? Alternative { get; init; }
}
