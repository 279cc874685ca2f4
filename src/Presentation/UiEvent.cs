using System.Linq;

namespace PCOptimizer.Presentation;

/// <summary>A structured, localisable log line: the <see cref="Code"/> travels through the
/// stream as data and is rendered to text in the UI (never assembled English).</summary>
internal sealed record UiEvent(string Code, object?[] Args, string Severity = "Info",
    string? Technical = null)
{
    /// <summary>
    /// Bools render as the catalogue's Yes/No text; other arguments pass through unchanged.
    /// </summary>
    internal string Render(UiCatalog t) => t.Get(Code, Args.Select(a => a switch
        { bool b => t[b ? "Yes" : "No"], _ => a }).ToArray());
}

/// <summary>
/// Label is looked up again on every read.
/// </summary>
internal sealed class NavRow(UiCatalog t, string key, string glyph) : Notify
{   public string Key { get; } = key; public string Label => t[key]; public string Glyph { get; } = glyph; }
