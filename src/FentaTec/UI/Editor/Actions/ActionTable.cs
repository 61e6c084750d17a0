using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.UI.Editor.Actions;

/// <summary>The menu bar, the context menu and <c>Controls →</c> all read one of these.</summary>
public sealed class ActionTable
{
    /// <summary>
    /// Keyed by the case-sensitive id, so "Edit.Undo" and "edit.undo" are two separate actions.
    /// </summary>
    private readonly Dictionary<string, EditorAction> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the chord each action had when it was added. Later rebinds never change it, so it
    /// stays the reference for reset and save.
    /// </summary>
    private readonly Dictionary<string, KeyChord?> _defaults = new(StringComparer.Ordinal);

    public IReadOnlyCollection<EditorAction> All => _byId.Values;

    /// <summary>
    /// Receives exceptions thrown by an action's body. While this is null, those exceptions
    /// propagate to the caller of TryExecute.
    /// </summary>
    public Action<EditorAction, Exception>? Failed { get; set; }

    public EditorAction Add(EditorAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!_byId.TryAdd(action.Id, action))
            throw new ArgumentException($"An action '{action.Id}' is already registered.", nameof(action));

        // Captured at registration, so a Shortcut set in an object initializer becomes the factory
        // default.
        _defaults[action.Id] = action.Shortcut;
        action.Table = this;
        return action;
    }

    public KeyChord? DefaultShortcut(string id) => _defaults.GetValueOrDefault(id);

    /// <summary>Assigns <paramref name="shortcut"/> to <paramref name="id"/> and returns the other actions
    /// bound to the same chord, so the editor can say what it now clashes with.</summary>
    public IReadOnlyList<EditorAction> Rebind(string id, KeyChord? shortcut)
    {
        // An unknown id throws KeyNotFoundException rather than being ignored.
        var action = _byId[id];
        action.Shortcut = shortcut;
        // Unbinding (null) can never clash, so no scan is needed.
        if (shortcut is not { } chord) return [];

        var taken = new List<EditorAction>();
        // Clashes are reported, not prevented: both actions keep the chord and TryShortcut decides
        // between them.
        taken.AddRange(_byId.Values.Where(other =>
            !ReferenceEquals(other, action) && other.Shortcut == chord));
        return [.. taken];
    }

    /// <summary>Puts every action back on its factory chord.</summary>
    public void ResetBindings()
    {
        foreach (var (id, shortcut) in _defaults)
            _byId[id].Shortcut = shortcut;
    }

    /// <summary><c>id=Ctrl+O;id=;id=Del</c>. Only the actions whose chord <em>differs</em> from the
    /// factory one are written, so <see cref="LoadBindings"/> of an absent line keeps the default
    /// and renaming the id it refers to loses the binding rather than misassigning it.</summary>
    public string SaveBindings()
    {
        // A null chord formats as empty, so an unbound action is written "id=" and loads back as
        // unbound.
        return string.Join(';', _byId.Values
            .Where(a => a.Shortcut != _defaults[a.Id])
            .Select(a => $"{a.Id}={a.Shortcut}"));
    }

    public void LoadBindings(string? text)
    {
        // Resetting first means any id absent from the text ends up on its default, not on a stale
        // rebind.
        ResetBindings();
        foreach (var pair in (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = pair.IndexOf('=');
            // Entries with no '=' or nothing before it, and ids no longer registered, are skipped.
            if (eq <= 0 || !_byId.TryGetValue(pair[..eq], out var action)) continue;

            var value = pair[(eq + 1)..];
            // An empty value means explicitly unbound, which is different from an absent entry.
            try { action.Shortcut = value.Length == 0 ? null : KeyChord.Parse(value); }
            catch (FormatException) { /* a chord we no longer parse keeps its default */ }
        }
    }

    public EditorAction this[string id] => _byId[id];

    /// <summary>Runs the action the chord is bound to, if there is one.</summary>
    public bool TryShortcut(in FentaTec.UI.Editor.Input.KeyEvent e)
    {
        // The first enabled action bound to the chord wins. A disabled one falls through to the
        // next, so clashing bindings act by enumeration order.
        foreach (var action in _byId.Values)
            if (action.Shortcut is { } chord && chord.Matches(e) && action.TryExecute())
                return true;
        return false;
    }
}
