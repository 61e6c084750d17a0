/*
 * Models the clickable and text elements shown on the in-game computer panel. Each element shares
 * an id, a rectangle, selection and pick flags, and an event callback. Buttons choose a sprite
 * from their selection and press state. Text items hold a palette index and recompute their draw
 * colour whenever they are drawn.
 */
using System;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Computer;

public abstract class ComputerItem
{
    protected ComputerItem(int id, Action<ComputerItem, int> onEvent)
    {
        Id = id;
        OnEvent = onEvent;
    }

    public int Id { get; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public bool IsSelected { get; set; }
    public bool IsPicked { get; set; }
    public Action<ComputerItem, int> OnEvent { get; }
}

public sealed class ComputerButtonItem : ComputerItem
{
    public ComputerButtonItem(int id, float x, float y, ComputerSprites sprites, (float Width, float Height) size, Action<ComputerItem, int> onEvent)
        : base(id, onEvent)
    {
        Sprites = sprites;
        X = x;
        Y = y;
        Width = size.Width;
        Height = size.Height;
    }

    public ComputerSprites Sprites { get; }
    public bool IsDown { get; set; }
    public bool WasDown { get; set; }
    /// <summary>
    /// Down shows only while the item is both selected and pressed. A selected item that is not
    /// pressed shows Hover, and an unselected item always shows Normal, even if IsDown is set.
    /// </summary>
    public string Sprite => IsSelected && IsDown ? Sprites.Down : IsSelected ? Sprites.Hover : Sprites.Normal;
}

public sealed class ComputerTextItem : ComputerItem
{
    public ComputerTextItem(int id, float x, float y, string font, string text, (float Width, float Height) size, int color, Action<ComputerItem, int> onEvent)
        : base(id, onEvent)
    {
        Font = font;
        Text = text;
        Color = color;
        X = x;
        Y = y;
        Width = size.Width;
        Height = size.Height;
        // The colour is read from the palette once at construction, so it is valid before the
        // first Draw call.
        DrawColor = ComputerColors.Items[color];
    }

    public string Font { get; }
    public string Text { get; }
    public int Color { get; }
    public (float R, float G, float B) DrawColor { get; private set; }

    /// <summary>
    /// Returns the colour from before this call and stores the new one for the next call. A
    /// selected item is drawn at half the palette value plus 64, so a channel of 200 becomes 164
    /// and a channel of 0 becomes 64.
    /// </summary>
    public (float R, float G, float B) Draw()
    {
        var previous = DrawColor;
        var item = ComputerColors.Items[Color];
        DrawColor = IsSelected ? (item.R * 0.5f + 64f, item.G * 0.5f + 64f, item.B * 0.5f + 64f) : item;
        return previous;
    }
}
