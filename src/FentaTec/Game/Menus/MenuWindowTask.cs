/*
 * Base for menu windows that are laid out and hit-tested as a tree of tasks. Arrange measures the
 * child windows, picks a start cursor and step from LineUp, lets each child Place itself, then
 * recurses into every child. HitTestSubtree passes one pointer state through each child and owned
 * window depth-first, updating their held, active and clicked flags. LoadData, PrepareSubtree and
 * SaveData walk the tree parent first, and Run and Evaluate go through the nearest IMenuManager
 * ancestor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Input;

namespace FentaTec.Game.Menus;

/// <summary>
/// Off leaves positions alone except for per-child centring. The other modes stack children along
/// one axis, and the FillOut modes spread them between spacings at both edges.
/// </summary>
public enum MenuLineUpMode
{
    Off,
    VerticalTop,
    VerticalCentre,
    VerticalBottom,
    HorizontalLeft,
    HorizontalCentre,
    HorizontalRight,
    VerticalFillOut,
    HorizontalFillOut,
}

public abstract class MenuWindowTask : TickedTask
{
    public const int DefaultSpacing = 4;

    protected override void OnUpdate() => ForwardToChildren(TaskMessage.Update);

    protected MenuWindowTask()
    {
        LayoutSpacingX = DefaultSpacing;
        LayoutSpacingY = DefaultSpacing;
    }

    public int LayoutX { get; set; }
    public int LayoutY { get; set; }
    public int LayoutWidth { get; set; }
    public int LayoutHeight { get; set; }
    public int LayoutSpacingX { get; set; }
    public int LayoutSpacingY { get; set; }
    public MenuLineUpMode LineUp { get; set; }
    public bool CentreHorizontally { get; set; }
    public bool CentreVertically { get; set; }
    public virtual bool IsInteractive => false;

    /// <summary>
    /// A window that does not take the pointer has all its pointer flags cleared on every hit test.
    /// </summary>
    protected virtual bool TakesPointer => IsInteractive;

    public bool IsHighlighted { get; set; }

    public bool IsActive { get; private set; }

    public bool WasActive { get; private set; }

    /// <summary>
    /// True on the one hit test where the window becomes active after not being active before, such
    /// as the pointer moving onto it.
    /// </summary>
    public bool HasEntered => IsActive && !WasActive;

    public bool IsHeld { get; private set; }

    public bool WasClicked { get; private set; }

    public void SetClickedForTest(bool clicked) => WasClicked = clicked;

    public MenuWindowCommand? PendingCommand { get; set; }

    /// <summary>
    /// Walks up the parents on every read; the nearest IMenuManager wins, and the result is null if
    /// there is none.
    /// </summary>
    public IMenuManager? Manager
    {
        get
        {
            for (GameTask? task = Parent; task is not null; task = task.Parent)
            {
                if (task is IMenuManager manager)
                {
                    return manager;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Only MenuWindowTask children are visited, so windows below a non-window child are not
    /// reached.
    /// </summary>
    public void LoadData()
    {
        OnLoadData();
        foreach (MenuWindowTask child in Children.OfType<MenuWindowTask>())
        {
            child.LoadData();
        }
    }

    public void PrepareSubtree()
    {
        OnPrepare();
        foreach (MenuWindowTask child in Children.OfType<MenuWindowTask>())
        {
            child.PrepareSubtree();
        }
    }

    protected virtual void OnPrepare() { }

    public void SaveData()
    {
        OnSaveData();
        foreach (MenuWindowTask child in Children.OfType<MenuWindowTask>())
        {
            child.SaveData();
        }
    }

    protected virtual void OnLoadData() { }

    protected virtual void OnSaveData() { }

    protected void Run(string source)
    {
        // Does nothing when there is no manager.
        Manager?.RunAction(source, this);
    }

    protected double Evaluate(string source)
    {
        // Returns 0.0 when there is no manager.
        return Manager?.EvaluateReal(source, this) ?? 0.0;
    }

    public bool HitTest(MenuPointer pointer)
    {
        return HitTest(pointer, opening: false);
    }

    public bool HitTest(MenuPointer pointer, bool opening)
    {
        ArgumentNullException.ThrowIfNull(pointer);

        // When opening is true the window counts as already active, so HasEntered stays false for
        // a window that opens under the pointer.
        WasActive = IsActive || opening;
        if (!TakesPointer)
        {
            WasActive = false;
            IsActive = false;
            IsHeld = false;
            WasClicked = false;
            return false;
        }

        // Edges are exclusive: with LayoutX 10 and width 100, only x from 11 to 109 is inside.
        bool inside = pointer.X > LayoutX
            && pointer.Y > LayoutY
            && pointer.X < LayoutX + LayoutWidth
            && pointer.Y < LayoutY + LayoutHeight;

        // A hold starts only with a press inside, then lasts while the button stays down, even if
        // the pointer leaves.
        bool held = (pointer.IsDown && IsHeld) || (pointer.Pressed && inside);
        // A click needs the hold from the previous test plus a release inside. Pressing outside
        // and releasing inside is not a click, and neither is dragging out and releasing outside.
        bool click = IsHeld && pointer.Released && inside;
        IsHeld = held;
        // While the button is down only the holding window is active; with the button up, any
        // window under the pointer is active.
        IsActive = (!pointer.IsDown || held) && inside;
        WasClicked = click;
        OnPointer(pointer, inside);

        return click;
    }

    protected virtual void OnPointer(MenuPointer pointer, bool inside) { }

    public virtual IEnumerable<MenuWindowTask> OwnedWindows => Array.Empty<MenuWindowTask>();

    public MenuWindowTask? HitTestSubtree(MenuPointer pointer)
    {
        return HitTestSubtree(pointer, opening: false);
    }

    public MenuWindowTask? HitTestSubtree(MenuPointer pointer, bool opening)
    {
        ArgumentNullException.ThrowIfNull(pointer);

        MenuWindowTask? clicked = null;
        // Owned windows are tested after the children. Every window is tested so that each updates
        // its flags.
        foreach (MenuWindowTask window in Children.OfType<MenuWindowTask>().Concat(OwnedWindows))
        {
            if (window.HitTest(pointer, opening))
            {
                clicked = window;
            }

            // A deeper or later click replaces an earlier one, so the result is the last clicked
            // window in depth-first order.
            clicked = window.HitTestSubtree(pointer, opening) ?? clicked;
        }

        return clicked;
    }

    /// <summary>
    /// By default a window reports its current size. A window that returns false is left out of the
    /// totals, but Place still positions it.
    /// </summary>
    public virtual bool Measure(out int width, out int height)
    {
        width = LayoutWidth;
        height = LayoutHeight;
        return true;
    }

    public void Arrange()
    {
        MenuWindowTask[] visible = [.. Children.OfType<MenuWindowTask>()];

        bool horizontal = false;
        bool vertical = false;
        int x = 0;
        int y = 0;
        int xStep = 0;
        int yStep = 0;

        if (LineUp is not MenuLineUpMode.Off)
        {
            int totalWidth = 0, totalHeight = 0, count = 0;
            foreach (MenuWindowTask child in visible)
            {
                if (child.Measure(out int childWidth, out int childHeight))
                {
                    totalWidth += childWidth;
                    totalHeight += childHeight;
                    count++;
                }
            }

            switch (LineUp)
            {
                case MenuLineUpMode.VerticalTop:
                    yStep = LayoutSpacingY;
                    y = LayoutY + yStep;
                    vertical = true;
                    break;
                case MenuLineUpMode.VerticalCentre:
                    // Splits the free height into count + 1 equal gaps. With height 100 and two
                    // children of 20, the step is 20 and the children start at LayoutY+20 and
                    // LayoutY+60.
                    yStep = (LayoutHeight - totalHeight) / (count + 1);
                    y = LayoutY + yStep;
                    vertical = true;
                    break;
                case MenuLineUpMode.VerticalBottom:
                    yStep = LayoutSpacingY;
                    // Works back from the bottom edge. With height 100, spacing 4 and two children
                    // of 20, the first starts at LayoutY+52 and the last ends 4 above the edge.
                    y = LayoutY + LayoutHeight - count * yStep - totalHeight;
                    vertical = true;
                    break;
                case MenuLineUpMode.HorizontalLeft:
                    xStep = LayoutSpacingX;
                    x = LayoutX + xStep;
                    horizontal = true;
                    break;
                case MenuLineUpMode.HorizontalCentre:
                    xStep = (LayoutWidth - totalWidth) / (count + 1);
                    x = LayoutX + xStep;
                    horizontal = true;
                    break;
                case MenuLineUpMode.HorizontalRight:
                    xStep = LayoutSpacingX;
                    x = LayoutX + LayoutWidth - count * xStep - totalWidth;
                    horizontal = true;
                    break;
                case MenuLineUpMode.VerticalFillOut:
                    y = LayoutY + LayoutSpacingY;
                    // Math.Max stops a single child from dividing by zero. With height 100,
                    // spacing 4 and three children of 20, the step is (100-8-60)/2 = 16, giving
                    // rows at 4, 40 and 76. Any remainder from the integer division is left at the
                    // far edge.
                    yStep = (LayoutHeight - 2 * LayoutSpacingY - totalHeight) / Math.Max(1, count - 1);
                    vertical = true;
                    break;
                case MenuLineUpMode.HorizontalFillOut:
                    x = LayoutX + LayoutSpacingX;
                    xStep = (LayoutWidth - 2 * LayoutSpacingX - totalWidth) / Math.Max(1, count - 1);
                    horizontal = true;
                    break;
                default:
                    break;
            }
        }

        foreach (MenuWindowTask child in visible)
        {
            child.Place(this, horizontal, vertical, ref x, ref y, xStep, yStep);
        }

        // Children arrange their own children only after this window has placed all of them, using
        // their new positions.
        foreach (MenuWindowTask child in visible)
        {
            child.Arrange();
        }
    }

    /// <summary>
    /// On a stacked axis, Place puts the window at the shared cursor. Otherwise it centres the
    /// window on the parent when that centre flag is set, and if neither applies the coordinate is
    /// unchanged. Sizes are never changed.
    /// </summary>
    public void Place(
        MenuWindowTask parent,
        bool horizontal,
        bool vertical,
        ref int xCursor,
        ref int yCursor,
        int xStep,
        int yStep)
    {
        ArgumentNullException.ThrowIfNull(parent);

        if (horizontal)
        {
            LayoutX = xCursor;
            // Moves the shared cursor past this window plus the gap, so the next sibling starts
            // after it.
            xCursor += xStep + LayoutWidth;
        }
        else if (CentreHorizontally)
        {
            // Shifting right by one halves the slack, rounding down. A parent at 0 with width 100
            // and a child of width 40 gives LayoutX 30, and a child wider than its parent gets a
            // negative offset.
            LayoutX = parent.LayoutX + ((parent.LayoutWidth - LayoutWidth) >> 1);
        }

        if (vertical)
        {
            LayoutY = yCursor;
            yCursor += yStep + LayoutHeight;
        }
        else if (CentreVertically)
        {
            LayoutY = parent.LayoutY + ((parent.LayoutHeight - LayoutHeight) >> 1);
        }
    }
}
