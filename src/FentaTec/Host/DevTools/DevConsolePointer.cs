using FentaTec.Input;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>The mouse in console space - drag a panel by its title bar, close it with its button, click a CVar row, pick a completion from the suggestion bar. The keyboard belongs to <see cref="PromptEditor"/>. <see cref="Position"/> is where the pointer last was.</summary>
internal sealed class DevConsolePointer
{
    private readonly DevConsolePanels _panels;
    private readonly PromptEditor _editor;
    private readonly ContextMenu _menu;

    public DevConsolePointer(DevConsolePanels panels, PromptEditor editor, ContextMenu menu)
    {
        _panels = panels;
        _editor = editor;
        _menu = menu;
    }

    /// <summary>Where the pointer is, for the console panel's fake cursor.</summary>
    public UiVec2 Position { get; private set; }

    /// <summary>Gathers one frame of pointer input into the windows and routes a click or wheel to whatever is under it.</summary>
    public void Update(InputState input, UiVec2 viewport)
    {
        // Before Build runs there is no layer, and every pointer input is ignored.
        if (_panels.Layer is not { } layer)
        {
            return;
        }

        var mouse = input.Mouse;
        var at = new UiVec2(mouse.X, mouse.Y);
        var pressed = mouse.WasPressed(MouseButton.Left);
        Position = at;

        if (_menu.IsOpen)
        {
            _menu.HoveredIndex = _menu.ItemAt(at, _panels.Theme!.RowHeight);
            if (pressed)
            {
                // Invoke reports false for a divider or a greyed entry: the point fell on nothing it could act on, so the menu is simply gone. One click, one outcome.
                if (!_menu.Invoke(_menu.HoveredIndex))
                {
                    _menu.Close();
                }

                // While a menu is open, a left click always ends the frame here, so it cannot also
                // land on a panel behind the menu.
                return;
            }

            // A right click while the menu is open closes it, then carries on to the check below,
            // which opens a new menu where the pointer is now.
            if (mouse.WasPressed(MouseButton.Right))
            {
                _menu.Close();
            }
        }

        if (mouse.WasPressed(MouseButton.Right))
        {
            OpenContextMenu(at);
            return;
        }

        // A suggestion or a palette entry is the top thing under the cursor, so it is tested before the bars behind it.
        if (pressed && HandleFloatingClick(at))
        {
            return;
        }

        // An active scrollbar drag or log selection holds the pointer for the whole drag. The
        // window layer is skipped, so dragging across a title bar neither moves nor raises that
        // window.
        if (HandleScrollBar(at, mouse, pressed) || HandleLogSelection(at, mouse, pressed))
        {
            return;
        }

        // The layer sees the pointer before the click handlers run, so a press raises and focuses
        // the window before rows or toggles react to it.
        layer.UpdatePointer(mouse, viewport);

        // Dragging or resizing are not the same as editing: the watch panel grows to fit what it holds until the user says otherwise.
        if (layer.Active == _panels.WatchWindow && (layer.ActiveRegion & WindowRegion.AnyEdge) != 0)
        {
            _panels.WatchAutoHeight = false;
        }

        if (pressed)
        {
            HandlePanelClick(at);
        }

        if (mouse.WheelDelta != 0f)
        {
            HandleWheel(at, mouse.WheelDelta);
        }
    }

    /// <summary>Drives the log's scrollbar: a press on the thumb arms a drag, a press on the track jumps and arms one, and the drag holds while the button does. Claimed only when the console is open and the point is where the bar is - both bars only exist then.</summary>
    private bool HandleScrollBar(UiVec2 point, MouseState mouse, bool pressed)
    {
        var body = _panels.Body;
        // While the console panel is closed, the scrollbar is ignored. This includes a drag that
        // was in progress when the panel closed.
        if (body is null || _panels.ConsoleWindow is not { IsOpen: true })
        {
            return false;
        }

        if (body.IsScrollDragging)
        {
            if (mouse.IsDown(MouseButton.Left))
            {
                body.DragScroll(point);
            }
            else
            {
                body.EndScrollDrag();
            }

            return true;
        }

        return pressed && body.BeginScrollDrag(point);
    }

    /// <summary>Routes presses over the console's log to its selection: a press starts one, a held button extends it, a release ends it.</summary>
    private bool HandleLogSelection(UiVec2 point, MouseState mouse, bool pressed)
    {
        if (_panels.Body is not { } body || _panels.ConsoleWindow is not { IsOpen: true } window)
        {
            return false;
        }

        if (body.Selection.IsDragging)
        {
            if (mouse.IsDown(MouseButton.Left))
            {
                body.ExtendSelect(point);
            }
            else
            {
                body.EndSelect();
            }

            return true;
        }

        // A press inside the console's frame that the log itself rejects, such as one on the title
        // bar or the prompt, does not start a selection.
        if (pressed && window.Frame.Contains(point))
        {
            if (body.BeginSelect(point))
            {
                _panels.Layer?.Raise(window);
                return true;
            }
        }

        // Any press the log did not consume ends the selection.
        if (pressed)
        {
            body.ClearSelection();
        }

        return false;
    }

    /// <summary>Builds and opens the right-click menu with whatever applies where the pointer is: the log's own actions over an open console, nothing anywhere else.</summary>
    private void OpenContextMenu(UiVec2 point)
    {
        if (_panels.Body is not { } body || _panels.ConsoleWindow is not { IsOpen: true } window || !window.Frame.Contains(point))
        {
            return;
        }

        var model = _panels.Model;
        var hasSelection = body.Selection.IsActive;
        // Copy is greyed out when no clipboard writer is set. Select all and Clear are always
        // enabled.
        var canCopy = _editor.WriteClipboard is not null;

        _menu.Open(point,
        [
            new ContextMenuItem("Copy", () => _editor.WriteClipboard?.Invoke(body.SelectedText()), IsEnabled: hasSelection && canCopy),
            new ContextMenuItem("Copy all", () => _editor.WriteClipboard?.Invoke(body.AllVisibleText()), IsEnabled: canCopy),
            new ContextMenuItem("Select all", body.SelectAllLines),
            new ContextMenuItem("Paste", () => _editor.PasteFromClipboard(model), IsEnabled: _editor.ReadClipboard is not null),
            new ContextMenuItem("Clear", () => { body.ClearSelection(); model.ClearScrollback(); }),
        ]);
    }

    /// <summary>A click on a floating surface - a suggestion row or a palette entry - accepts that entry, like a shell's tab list. It sits on top, so it is tested first. Returns whether it was claimed, so the click does not also land in a window behind.</summary>
    private bool HandleFloatingClick(UiVec2 point)
    {
        if (_panels.PaletteWindow is { IsOpen: true } paletteWindow && _panels.Palette is { } palette)
        {
            var entry = palette.EntryAt(point);
            // A negative result means the point hit no entry, so the click falls through to the
            // suggestion bar and the windows.
            if (entry >= 0)
            {
                palette.SelectedIndex = entry;
                _panels.RunPaletteSelection();
                return true;
            }
        }

        var model = _panels.Model;
        if (_panels.ConsoleWindow is { IsOpen: true } && _panels.Body is { } body
            && model.SelectSuggestion(body.SuggestionAt(point)))
        {
            model.AcceptSuggestion();
            _editor.ResetBlink();
            return true;
        }

        return false;
    }

    /// <summary>Routes a click by where it fell: inspector rows, the log's severity filter and find field, or CVar rows.</summary>
    private void HandlePanelClick(UiVec2 point)
    {
        // A click inside the inspector's frame never reaches the panels behind it, even when it
        // lands between rows.
        if (_panels.Inspector is { } inspector && _panels.InspectorWindow is { IsOpen: true } inspectorWindow
            && inspectorWindow.Frame.Contains(point))
        {
            var clicked = inspector.RowAt(point);
            if (clicked >= 0)
            {
                inspector.SelectedIndex = clicked;
            }

            return;
        }

        if (_panels.Body is { } body && _panels.ConsoleWindow is { IsOpen: true } consoleWindow && consoleWindow.Frame.Contains(point))
        {
            var model = _panels.Model;

            // A toggle flips the filter for that severity, so each click shows a severity if it
            // was hidden and hides it if it was shown.
            for (var index = 0; index < body.SeverityToggles.Count; index++)
            {
                if (body.SeverityToggles[index].Contains(point))
                {
                    var severity = ConsoleBody.SeverityAt(index);
                    model.Filter.SetSeverity(severity, !model.Filter.IsSeverityShown(severity));
                    return;
                }
            }

            if (body.FindRect.Contains(point))
            {
                _panels.FindFocused = true;
                return;
            }

            // Any other click inside the console moves keyboard focus out of the find field. A
            // click outside the console leaves find focus as it was.
            _panels.FindFocused = false;
        }

        if (_panels.CVars is { } cvars && _panels.CVarWindow is { IsOpen: true } window && window.Frame.Contains(point))
        {
            var row = cvars.RowAt(point);
            if (row >= 0)
            {
                var wasSelected = row == cvars.SelectedIndex;
                cvars.SelectedIndex = row;

                // A second click on the selected row cycles its value, and one that cannot be cycled opens its text editor.
                if (wasSelected && !cvars.IsEditing && !cvars.CycleSelected())
                {
                    cvars.BeginEdit();
                }

                _editor.ResetBlink();
            }
        }
    }

    /// <summary>The wheel scrolls whichever list is under the cursor: the inspector's rows, the CVar browser's, or the log.</summary>
    private void HandleWheel(UiVec2 point, float wheel)
    {
        const int linesPerNotch = 3;

        if (_panels.Inspector is { } inspector && _panels.InspectorWindow is { IsOpen: true } inspectorWindow
            && inspector.Rows.Bounds.Contains(point))
        {
            // The wheel value is negated and turned into rows. Three rows per notch means a delta
            // of 1 scrolls the list up by 3 rows.
            inspector.Rows.ScrollByRows(-wheel * linesPerNotch);
            return;
        }

        if (_panels.CVars is { } cvars && _panels.CVarWindow is { IsOpen: true } cvarWindow
            && cvars.Rows.Bounds.Contains(point))
        {
            cvars.Rows.ScrollByRows(-wheel * linesPerNotch);
            return;
        }

        // The console's own log, but only when the point is over the log: the inspector and browser already returned above when their rows were under the cursor.
        if (_panels.Body is { } body && _panels.ConsoleWindow is { IsOpen: true } consoleWindow
            && body.Log.Bounds.Contains(point))
        {
            // Casting to int drops the fraction. With three lines per notch, a wheel delta below
            // 1/3 in either direction scrolls the log by nothing.
            _panels.Model.Scroll((int)(wheel * linesPerNotch), _panels.VisibleLines);
        }
    }
}
