namespace FentaTec.Game.Igi2.Computer;

using System;

/// <summary>
/// One item of an <see cref="Igi2Computer"/> screen page: a hit-testable field with colours and
/// sprites. It can carry the page's link-chained input focus and issue an activation when chosen.
/// </summary>
public sealed class Igi2ComputerMenuItem
{
    /// <summary>Creates an item with the given identifier and activation callback.</summary>
    /// <param name="id">The item identifier.</param>
    /// <param name="activated">The action invoked when the item is chosen.</param>
    public Igi2ComputerMenuItem(int id, Action<Igi2ComputerMenuItem, Igi2ComputerActivation>? activated = null)
    {
        Id = id;
        Activated = activated;
    }

    /// <summary>The identifier the link chains refer to the item by.</summary>
    public int Id { get; }

    /// <summary>The identifier gained by moving upwards, 0 for none.</summary>
    public int LinkUp { get; set; }

    /// <summary>The identifier gained by moving downwards, 0 for none.</summary>
    public int LinkDown { get; set; }

    /// <summary>The identifier gained by moving leftwards, 0 for none.</summary>
    public int LinkLeft { get; set; }

    /// <summary>The identifier gained by moving rightwards, 0 for none.</summary>
    public int LinkRight { get; set; }

    /// <summary>True when the item is disabled.</summary>
    public bool IsDisabled { get; set; }

    /// <summary>True when the item holds the page's focus.</summary>
    public bool IsActive { get; set; }

    /// <summary>True when the item was chosen in the current pass (settled between update passes).</summary>
    public bool IsActivated { get; set; }

    /// <summary>The on-screen left edge, published by the renderer.</summary>
    public float X { get; set; }

    /// <summary>The on-screen top edge, published by the renderer.</summary>
    public float Y { get; set; }

    /// <summary>The on-screen width, published by the renderer.</summary>
    public float Width { get; set; }

    /// <summary>The on-screen height, published by the renderer.</summary>
    public float Height { get; set; }

    /// <summary>The item's colour.</summary>
    public Igi2ComputerColour Colour { get; set; }

    /// <summary>The highlighted colour used while the item holds the focus.</summary>
    public Igi2ComputerColour HighlightColour { get; set; }

    /// <summary>The sprite names the item plays through, in order.</summary>
    public string[]? Sprites { get; set; }

    /// <summary>The font a text item renders its literal with.</summary>
    public string Font { get; set; } = "font3.fnt";

    /// <summary>The item's literal text; empty when it carries none.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>True while the activation currently delivered to the item holds a press edge.</summary>
    public bool IsPressed { get; set; }

    /// <summary>True when a prior pass delivered a press edge to the item.</summary>
    public bool WasPressed { get; set; }

    /// <summary>The action invoked when the item is chosen, if any.</summary>
    public Action<Igi2ComputerMenuItem, Igi2ComputerActivation>? Activated { get; }

    /// <summary>True when the given point falls inside the item's published bounds.</summary>
    public bool Contains(int x, int y)
    {
        // Truncating toward zero rounds the edges: X = 10.7, Width = 5.6 gives left 10 and right
        // 16.
        int left = (int)X;
        int top = (int)Y;
        int right = (int)(Width + X);
        int bottom = (int)(Height + Y);

        // Both edges are inclusive, so a point on the right or bottom border is inside, and a
        // zero-size item still holds its one point.
        return x >= left && x <= right && y >= top && y <= bottom;
    }
}
