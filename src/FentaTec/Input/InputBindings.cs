using System;
using System.Collections.Generic;

namespace FentaTec.Input;

/// <summary>
/// Maps action names (for example <c>"navigate/back"</c>) to one or more
/// keyboard scancodes. Modules look an action up by name rather than hard-coding
/// a key.
/// </summary>
public sealed class InputBindings
{
    /// <summary>
    /// Action names ignore case, so "Navigate/Back" and "navigate/back" share one key list.
    /// </summary>
    readonly Dictionary<string, List<KeyCode>> _bindings =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All action names that have at least one binding.</summary>
    public IReadOnlyCollection<string> Actions => _bindings.Keys;

    /// <summary>
    /// Binds a key to an action, appending it if the action already has
    /// other bindings.
    /// </summary>
    /// <param name="action">Action name.</param>
    /// <param name="key">Keyboard key.</param>
    public void Bind(string action, KeyCode key)
    {
        // Null, empty and whitespace-only names are rejected here, but Clear and the lookup
        // methods accept any name and simply find nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        if (!_bindings.TryGetValue(action, out List<KeyCode>? keys))
        {
            keys = [];
            _bindings[action] = keys;
        }

        // A key that is already bound is ignored, so binding the same key twice adds no duplicate
        // and keeps the original order.
        if (!keys.Contains(key))
        {
            keys.Add(key);
        }
    }

    /// <summary>Removes every binding on an action.</summary>
    public bool Clear(string action) => _bindings.Remove(action);

    /// <summary>Keys bound to an action, in binding order.</summary>
    public IReadOnlyList<KeyCode> GetKeys(string action) =>
        _bindings.TryGetValue(action, out List<KeyCode>? keys)
            ? keys.AsReadOnly()
            : [];

    /// <summary>True while any key bound to the action is held.</summary>
    public bool IsDown(KeyboardState keyboard, string action)
    {
        ArgumentNullException.ThrowIfNull(keyboard);
        // Each bound key is checked through the keyboard, so capture makes every action read as
        // not held.
        return _bindings.TryGetValue(action, out List<KeyCode>? keys)
            && keys.Exists(keyboard.IsDown);
    }

    /// <summary>True on the frame any key bound to the action was pressed.</summary>
    public bool WasPressed(KeyboardState keyboard, string action)
    {
        ArgumentNullException.ThrowIfNull(keyboard);
        // A press on any one bound key counts, so two keys pressed together on the same frame
        // count as a single action press.
        return _bindings.TryGetValue(action, out List<KeyCode>? keys)
            && keys.Exists(keyboard.WasPressed);
    }
}
