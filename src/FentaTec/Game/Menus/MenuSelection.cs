namespace FentaTec.Game.Menus;

/// <summary>
/// Up/down/left/right input against the menu window tree, moving a highlight between
/// interactive items.
/// </summary>
/// <remarks>
/// Generic over screens: a controller points it at whatever window tree it built and asks what
/// is selected.
/// </remarks>
public sealed class MenuSelection
{
    private readonly List<MenuWindowTask> _items = [];

    /// <summary>Raised when the highlight moves.</summary>
    public event EventHandler? Moved;

    /// <summary>The interactive items, in build order.</summary>
    public IReadOnlyList<MenuWindowTask> Items => _items;

    /// <summary>Index of the highlighted item, or <c>-1</c>.</summary>
    public int SelectedIndex { get; private set; } = -1;

    /// <summary>The highlighted item.</summary>
    public MenuWindowTask? Selected =>
        SelectedIndex >= 0 && SelectedIndex < _items.Count ? _items[SelectedIndex] : null;

    /// <summary>
    /// Collects the interactive items under a root window, in build order, and highlights the
    /// first.
    /// </summary>
    /// <remarks>
    /// A non-interactive window is not collected but descent continues into its children, so an
    /// interactive item nested inside a non-interactive one is still collected.
    /// </remarks>
    public void Rebuild(MenuWindowTask root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // Clears highlights on the old items first, so no stale item stays lit after the list is
        // replaced.
        foreach (MenuWindowTask item in _items)
        {
            item.IsHighlighted = false;
        }

        _items.Clear();
        Collect(root);

        // Reset before SetSelected, so the old index cannot clear a highlight on the new list. The
        // first selection raises no Moved.
        SelectedIndex = -1;
        if (_items.Count > 0)
        {
            SetSelected(0, raise: false);
        }
    }

    /// <summary>Selects an item by index.</summary>
    public void SetSelected(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _items.Count);
        SetSelected(index, raise: true);
    }

    /// <summary>
    /// Selects an item by identity – the pointer hovering it – raising <see cref="Moved"/> on a
    /// change.
    /// </summary>
    /// <returns><see langword="true"/> when the highlight moved.</returns>
    /// <remarks>
    /// Pointing and the arrow keys drive one highlight, and the last input wins: a later key
    /// press moves from the pointed-at item.
    /// </remarks>
    public bool SelectItem(MenuWindowTask? item)
    {
        if (item is null)
        {
            return false;
        }

        int index = _items.IndexOf(item);
        // Returns false for an item that is not collected, or is already selected, and raises no
        // event.
        if (index < 0 || index == SelectedIndex)
        {
            return false;
        }

        SetSelected(index);
        return true;
    }

    /// <summary>Moves to the next item, wrapping.</summary>
    public bool MoveNext()
    {
        if (_items.Count == 0)
        {
            return false;
        }

        // With nothing selected (-1), Next lands on item 0.
        int next = SelectedIndex + 1;
        if (next >= _items.Count)
        {
            next = 0;
        }

        SetSelected(next, raise: true);
        return true;
    }

    /// <summary>
    /// Moves to the previous item, wrapping.
    /// </summary>
    public bool MovePrevious()
    {
        if (_items.Count == 0)
        {
            return false;
        }

        // With nothing selected (-1), Previous wraps to the last item.
        int previous = SelectedIndex - 1;
        if (previous < 0)
        {
            previous = _items.Count - 1;
        }

        SetSelected(previous, raise: true);
        return true;
    }

    /// <summary>Interprets one menu input as selection behaviour.</summary>
    /// <remarks>
    /// <para>
    /// Next and Previous move the highlight. Enter, Right and Left act on the selected item.
    /// </para>
    /// <para>
    /// Returns the input to raise to the selected item: <see cref="MenuInputEvent.None"/> when
    /// the input is a move or there is nothing to act on.
    /// </para>
    /// </remarks>
    public MenuInputEvent Handle(MenuInputEvent input)
    {
        switch (input)
        {
            case MenuInputEvent.Next:
                MoveNext();
                return MenuInputEvent.None;

            case MenuInputEvent.Previous:
                MovePrevious();
                return MenuInputEvent.None;

            case MenuInputEvent.Enter:
            case MenuInputEvent.Right:
            case MenuInputEvent.Left:
                // Acting needs a highlighted item. Otherwise the input is swallowed.
                return Selected is null ? MenuInputEvent.None : input;

            default:
                return MenuInputEvent.None;
        }
    }

    /// <summary>
    /// Swaps Next and Right, Previous and Left on an upside-down screen, so what the moves
    /// bind to lands on the opposite arrow keys.
    /// </summary>
    public static MenuInputEvent SwapKeys(MenuInputEvent input)
    {
        return input switch
        {
            MenuInputEvent.Next => MenuInputEvent.Right,
            MenuInputEvent.Previous => MenuInputEvent.Left,
            MenuInputEvent.Right => MenuInputEvent.Next,
            MenuInputEvent.Left => MenuInputEvent.Previous,
            _ => input,
        };
    }

    private void SetSelected(int index, bool raise)
    {
        // The old item is read before the index changes. Reordering these steps would leave two
        // items highlighted.
        MenuWindowTask? previous = Selected;
        if (previous is not null)
        {
            previous.IsHighlighted = false;
        }

        SelectedIndex = index;
        MenuWindowTask? next = Selected;
        if (next is not null)
        {
            next.IsHighlighted = true;
        }

        if (raise)
        {
            Moved?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Collect(MenuWindowTask window)
    {
        foreach (MenuWindowTask child in window.Children.OfType<MenuWindowTask>())
        {
            // An interactive window ends descent, so items nested inside it are not collected.
            if (child.IsInteractive)
            {
                _items.Add(child);
            }
            else
            {
                Collect(child);
            }
        }
    }
}
