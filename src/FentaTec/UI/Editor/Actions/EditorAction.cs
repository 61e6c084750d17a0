using System;

namespace FentaTec.UI.Editor.Actions;

/// <summary>One verb the application can perform. The menu bar's <c>Cutscene / Add camera</c>,
/// Ctrl+Z, the right-click menu's <c>Insert</c>, the tool picker's <c>Hand</c> and a toolbar button are
/// all this object.</summary>
/// <remarks>
/// An action owns the shortcut that fires it.
/// </remarks>
public sealed class EditorAction
{
    public EditorAction(string id, string title, Action execute)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(execute);
        Id = id;
        Title = title;
        Execute = execute;
    }

    public string Id { get; }
    public string Title { get; init; }

    /// <summary><see cref="Title"/> when <c>null</c>. Undo and Redo name the step they act on,
    /// which is known only at the moment of the click.</summary>
    public Func<string>? DynamicTitle { get; init; }

    /// <summary>A submenu's caption — <c>Camera</c>, <c>Tone map</c> — rather than a verb.</summary>
    public string Category { get; init; } = string.Empty;

    public Action Execute { get; }

    /// <summary>Settable so that a shortcut can be rebound without a second dictionary of current
    /// chords.</summary>
    public KeyChord? Shortcut { get; set; }

    public string? Icon { get; init; }

    /// <summary>Disables the menu row and the toolbar button together.</summary>
    public Func<bool>? CanExecute { get; init; }
    public Func<bool>? IsChecked { get; init; }

    /// <summary>
    /// The delegate is called on every read, so the menu shows the title as it is at draw time.
    /// </summary>
    public string CurrentTitle => DynamicTitle?.Invoke() ?? Title;
    public bool IsEnabled => CanExecute?.Invoke() ?? true;
    public bool Checked => IsChecked?.Invoke() ?? false;

    /// <returns><c>false</c> if <see cref="CanExecute"/> declines. A caught exception reaches the
    /// editor's sink and reports <see langword="true"/> — the action was attempted.</returns>
    public bool TryExecute()
    {
        // A disabled action consumes nothing, which lets TryShortcut try another binding.
        if (!IsEnabled) return false;
        try { Execute(); }
        catch (Exception ex) when (Table?.Failed is { } failed && ex is not OutOfMemoryException)
        {
            failed(this, ex);
        }
        return true;
    }

    /// <summary>
    /// Set only by ActionTable.Add. An action never added has no sink.
    /// </summary>
    internal ActionTable? Table { get; set; }
}
