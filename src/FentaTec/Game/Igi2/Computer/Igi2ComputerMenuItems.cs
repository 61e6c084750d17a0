namespace FentaTec.Game.Igi2.Computer;

using System;
using System.Collections.Generic;

/// <summary>
/// Owns the ordered items of an <see cref="Igi2Computer"/> screen page. It hit-tests the cursor
/// against the on-screen bounds the renderer publishes and routes arrow-button movement along
/// the items' link chains. It also issues each item its activation.
/// </summary>
public sealed class Igi2ComputerMenuItems
{
    /// <summary>
    /// Build order matters: hit-testing, Pass and a missing active item all go through this list
    /// front to back, so the first item is the default for Move.
    /// </summary>
    private readonly List<Igi2ComputerMenuItem> _items = new();

    private Igi2ComputerButtons _buttons;
    private Igi2ComputerButtons _previousButtons;
    private int _mouseX;
    private int _mouseY;
    private int _previousMouseX;
    private int _previousMouseY;
    private bool _isForced;

    /// <summary>The items, in build order.</summary>
    public IReadOnlyList<Igi2ComputerMenuItem> Items => _items;

    /// <summary>Adds an item and returns it.</summary>
    public Igi2ComputerMenuItem Add(Igi2ComputerMenuItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        _items.Add(item);
        return item;
    }

    /// <summary>The first active item, or null when no item is active.</summary>
    public Igi2ComputerMenuItem? Active => _items.Find(static i => i.IsActive);

    /// <summary>Finds an item by its identifier.</summary>
    public Igi2ComputerMenuItem? Find(int id) => _items.Find(i => i.Id == id);

    /// <summary>
    /// Publishes a frame's cursor position and held buttons. The update compares these values
    /// with the previous frame's to find movement and newly pressed buttons.
    /// </summary>
    public void SetInput(int mouseX, int mouseY, Igi2ComputerButtons buttons)
    {
        // The previous values must be shifted before the new ones are stored, or Run would see
        // zero movement and no button edges.
        _previousMouseX = _mouseX;
        _previousMouseY = _mouseY;
        _previousButtons = _buttons;

        _mouseX = mouseX;
        _mouseY = mouseY;
        _buttons = buttons;
    }

    /// <summary>
    /// Forces the item with the given identifier active with idle input. The next update pass
    /// ignores the mouse and keeps the active item.
    /// </summary>
    /// <param name="id">The item's identifier.</param>
    public void Activate(int id)
    {
        // Settle first so items activated in the prior pass stay active instead of being cleared
        // by the forced pass.
        Settle();

        var forced = new Igi2ComputerActivation(id);
        // The forced activation has idle input, so Deliver sees no arrow edges and marks only the
        // matching item activated.
        Pass(in forced);
        _isForced = true;
    }

    /// <summary>Runs one update pass: every item settles, then the activation for the frame's input is passed.</summary>
    public void Run()
    {
        Settle();

        // Edges are buttons held now but not last frame; a held button yields its edge once. With
        // Fire and Up held both frames, edges is None.
        Igi2ComputerButtons edges = _buttons & ~_previousButtons;
        int deltaX = _mouseX - _previousMouseX;
        int deltaY = _mouseY - _previousMouseY;

        // Holding Fire runs the hit-test even without mouse movement, so a click with a still
        // cursor still reaches the item under it.
        if (!_isForced && (deltaX != 0 || deltaY != 0 || (_buttons & Igi2ComputerButtons.Select) != 0))
        {
            var active = Active;

            if (deltaX != 0 || deltaY != 0 || active is null)
            {
                // Focus follows the mouse; outside every item nothing is selected.
                int identifier = 0;

                foreach (var item in _items)
                {
                    // Overlapping items each get their own pass; the last hit in list order is
                    // what stays active, since every pass clears the others.
                    if (item.Contains(_mouseX, _mouseY))
                    {
                        foreach (var other in _items)
                        {
                            other.IsActivated = false;
                        }

                        identifier = item.Id;

                        var con = new Igi2ComputerActivation(
                            identifier, _mouseX, _mouseY, _buttons, edges);

                        Pass(in con);
                    }
                }

                // With the cursor outside every item, identifier 0 matches no item, so this pass
                // clears every item's focus.
                if (identifier == 0)
                {
                    var activation = new Igi2ComputerActivation(
                        0, _mouseX, _mouseY, _buttons, edges);

                    Pass(in activation);
                }
            }
            else
            {
                // Without mouse movement the active item keeps the activation.
                var activation = new Igi2ComputerActivation(
                    active.Id, _mouseX, _mouseY, _buttons, edges);

                Pass(in activation);
            }
        }
        else
        {
            // A forced activation holds for one pass only.
            _isForced = false;

            // Without movement or Fire, or after a forced pass, the active item still receives the
            // frame's edges so arrow keys can move it.
            if (Active is { } active)
            {
                var activation = new Igi2ComputerActivation(
                    active.Id, _mouseX, _mouseY, _buttons, edges);

                Pass(in activation);
            }
        }
    }

    /// <summary>Keeps items activated in the previous pass active and clears their activated flag.</summary>
    private void Settle()
    {
        foreach (var item in _items)
        {
            // IsActivated is set during a pass and read here before the next one, so a chosen item
            // keeps focus across passes until another pass clears it.
            item.IsActive = item.IsActivated || item.IsActive;
            item.IsActivated = false;
        }
    }

    /// <summary>
    /// Moves the active item along the given arrow button's link chain and focuses the target.
    /// With no active item the first item is chosen. Disabled items are skipped. A link of zero
    /// or a missing identifier refuses the move.
    /// </summary>
    /// <param name="link">The arrow button.</param>
    /// <returns>True when the move completed.</returns>
    public bool Move(Igi2ComputerButtons link)
    {
        var previous = Active;
        Igi2ComputerMenuItem? current;

        if (previous is null)
        {
            current = _items.Find(static i => !i.IsDisabled);
        }
        else
        {
            current = previous;

            // Disabled targets are skipped by following their own link in the same direction. A
            // cycle made only of disabled items never ends.
            do
            {
                int identifier = link switch
                {
                    Igi2ComputerButtons.Up => current.LinkUp,
                    Igi2ComputerButtons.Down => current.LinkDown,
                    Igi2ComputerButtons.Left => current.LinkLeft,
                    _ => current.LinkRight
                };

                if (identifier == 0)
                {
                    return false;
                }

                current = Find(identifier);

                if (current is null)
                {
                    return false;
                }
            }
            while (current.IsDisabled);
        }

        if (current is null)
        {
            return false;
        }

        // The activation carries no edges, so delivering it cannot recurse back into Move.
        var activation = new Igi2ComputerActivation(current.Id);
        Deliver(current, in activation);

        if (previous is not null)
        {
            // Delivering to the previous item, whose identifier differs, clears its IsActive and
            // still invokes its callback.
            Deliver(previous, in activation);
        }

        return true;
    }

    /// <summary>Issues every item that activation in sequence (activations may add items).</summary>
    private void Pass(in Igi2ComputerActivation activation)
    {
        // A snapshot copy lets callbacks add items without breaking the loop; items added here
        // miss this activation.
        foreach (var item in _items.ToArray())
        {
            Deliver(item, in activation);
        }
    }

    private void Deliver(Igi2ComputerMenuItem item, in Igi2ComputerActivation activation)
    {
        // Every non-matching or disabled item loses focus; that is how a single pass moves focus
        // to one item.
        if (activation.MenuItem != item.Id || item.IsDisabled)
        {
            item.IsActive = false;
        }
        else
        {
            Igi2ComputerButtons edges = activation.EdgeButtons;

            if ((edges & Igi2ComputerButtons.Up) != 0)
            {
                Move(Igi2ComputerButtons.Up);
                // An arrow edge moves focus instead of choosing the item, and returns before the
                // callback runs.
                return;
            }
            else if ((edges & Igi2ComputerButtons.Down) != 0)
            {
                Move(Igi2ComputerButtons.Down);
                return;
            }
            else if ((edges & Igi2ComputerButtons.Left) != 0)
            {
                Move(Igi2ComputerButtons.Left);
                return;
            }
            else if ((edges & Igi2ComputerButtons.Right) != 0)
            {
                Move(Igi2ComputerButtons.Right);
                return;
            }
            else
            {
                item.IsActivated = true;
            }
        }

        // Non-matching and disabled items also reach here, so callbacks must check MenuItem
        // against their own Id.
        item.Activated?.Invoke(item, activation);
    }
}
