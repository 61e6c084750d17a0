using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>
/// A retained widget. Layout follows the WPF contract this toolkit borrows. <see cref="Measure"/> receives
/// the space the parent is offering and reports the smallest rectangle the element needs (for text this is
/// the wrapped size, hence the parameter). <see cref="Arrange"/> receives the final rectangle and never
/// revisits it. Children are plain composition: the widget draws its own background and uses
/// <see cref="ClipRect"/> to keep its children inside whichever part of itself it wants to expose.
/// </summary>
public abstract class UiElement
{
    private Visibility visibility;

    private readonly List<UiElement> children = new();

    /// <summary>The parent, or null at the root of a tree.</summary>
    public UiElement Parent { get; private set; }

    /// <summary>Whether the element is shown. A collapsed element is not drawn or hit tested and takes no space.</summary>
    public Visibility Visibility
    {
        get => visibility;
        set
        {
            // Collapsing clears the bounds at once, including every descendant's, so a stale
            // rectangle is never hit tested before the next arrange.
            visibility = value;
            if (value == Visibility.Collapsed)
            {
                ClearBounds();
            }
        }
    }

    /// <summary>The element's children, in draw order.</summary>
    public IReadOnlyList<UiElement> Children => children;

    /// <summary>The explicit width in pixels, or NaN to let the element choose.</summary>
    public float Width { get; set; } = float.NaN;

    /// <summary>The explicit height in pixels, or NaN to let the element choose.</summary>
    public float Height { get; set; } = float.NaN;

    /// <summary>Lower bound applied to the chosen width.</summary>
    public float MinWidth { get; set; }

    /// <summary>Lower bound applied to the chosen height.</summary>
    public float MinHeight { get; set; }

    /// <summary>Upper bound applied to the chosen width.</summary>
    public float MaxWidth { get; set; } = float.PositiveInfinity;

    /// <summary>Upper bound applied to the chosen height.</summary>
    public float MaxHeight { get; set; } = float.PositiveInfinity;

    /// <summary>Outside space taken around the element.</summary>
    public Thickness Margin { get; set; }

    /// <summary>How the element sits inside the rectangle given to it.</summary>
    public HorizontalAlignment HorizontalAlignment { get; set; }

    /// <summary>How the element sits inside the rectangle given to it.</summary>
    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>Whether hit testing considers this element and its children at all.</summary>
    public bool IsHitTestVisible { get; set; } = true;

    /// <summary>
    /// When true, the hit test never reports this element itself, though its children can still be hit.
    /// </summary>
    public bool IsHitTestTransparent { get; set; }

    /// <summary>The size chosen during the last <see cref="Measure"/>, margin and constraints included.</summary>
    public UiVec2 DesiredSize { get; private set; }

    /// <summary>The rectangle given in the last <see cref="Arrange"/>; empty until then and while collapsed.</summary>
    public UiRect Bounds { get; private set; }

    /// <summary>The part of <see cref="Bounds"/> left after every clipping ancestor's <see cref="ClipRect"/>.</summary>
    public UiRect VisibleBounds
    {
        get
        {
            UiRect visible = Bounds;
            // The walk stops once nothing is left, since a further intersection cannot enlarge an
            // empty rectangle.
            for (UiElement ancestor = Parent; ancestor != null && !visible.IsEmpty; ancestor = ancestor.Parent)
            {
                if (ancestor.ClipsChildren)
                {
                    visible = visible.Intersect(ancestor.ClipRect);
                }
            }
            return visible;
        }
    }

    /// <summary>Stable name for finding an element again.</summary>
    public string Id { get; set; }

    /// <summary>Appends a child that is not yet in any tree and returns it.</summary>
    public UiElement AddChild(UiElement child)
    {
        ArgumentNullException.ThrowIfNull(child);
        // An element has one parent; moving it needs an explicit RemoveChild first, or two parents
        // would both draw and lay it out.
        if (child.Parent != null)
        {
            throw new InvalidOperationException("The element is already in a tree; remove it first.");
        }
        child.Parent = this;
        children.Add(child);
        return child;
    }

    /// <summary>Removes a child; false when it was not one.</summary>
    public bool RemoveChild(UiElement child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (children.Remove(child))
        {
            child.Parent = null;
            return true;
        }
        return false;
    }

    /// <summary>Removes every child.</summary>
    public void ClearChildren()
    {
        foreach (UiElement child in children)
        {
            child.Parent = null;
        }
        children.Clear();
    }

    /// <summary>Measures the element against the space it is offered and stores the result in <see cref="DesiredSize"/>.</summary>
    public void Measure(LayoutContext context, UiVec2 available)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The context is kept even when collapsed, so a later Arrange on a collapsed element never
        // throws for want of one.
        Context = context;
        if (Visibility == Visibility.Collapsed)
        {
            DesiredSize = UiVec2.Zero;
            return;
        }
        Thickness margin = context.Px(Margin);
        float minW = context.Px(MinWidth);
        float minH = context.Px(MinHeight);
        // An infinite maximum skips the pixel conversion, so it stays infinite whatever the
        // context's scale.
        float maxW = float.IsPositiveInfinity(MaxWidth) ? float.PositiveInfinity : context.Px(MaxWidth);
        float maxH = float.IsPositiveInfinity(MaxHeight) ? float.PositiveInfinity : context.Px(MaxHeight);
        // The margin is taken off the offer before the content is measured, and an oversized
        // margin leaves zero, never a negative size.
        float inner = Math.Max(0f, available.X - margin.Horizontal);
        float outer = Math.Max(0f, available.Y - margin.Vertical);
        // An explicit size is what the content is offered, even past the available space;
        // otherwise the offer is the available space, capped by the maximum.
        float offerW = float.IsNaN(Width) ? Math.Min(inner, maxW) : Math.Clamp(context.Px(Width), minW, maxW);
        float offerH = float.IsNaN(Height) ? Math.Min(outer, maxH) : Math.Clamp(context.Px(Height), minH, maxH);
        UiVec2 content = MeasureContent(context, new UiVec2(offerW, offerH));
        float w = float.IsNaN(Width) ? content.X : context.Px(Width);
        float h = float.IsNaN(Height) ? content.Y : context.Px(Height);
        w = Math.Clamp(w, minW, maxW);
        h = Math.Clamp(h, minH, maxH);
        // The margin is added back, so the parent sees the outer size; Arrange takes it off again.
        DesiredSize = new UiVec2(w + margin.Horizontal, h + margin.Vertical);
    }

    /// <summary>Measures the widget against the space it is offered and arranges it into that space in one call,
    /// the shortest correct spelling of <c>Measure</c> followed by <c>Arrange</c>, and what a caller reaches for
    /// when it does not keep the desired size around.</summary>
    public void Place(LayoutContext context, UiRect rect)
    {
        // Measure gets only the size; the position is used by Arrange alone.
        Measure(context, rect.Size);
        Arrange(rect);
    }

    /// <summary>Places the widget inside <paramref name="finalRect"/> after its margin, honouring its alignment and chosen size.</summary>
    public void Arrange(UiRect finalRect)
    {
        if (Visibility == Visibility.Collapsed)
        {
            ClearBounds();
            return;
        }
        LayoutContext context = Context ?? throw new InvalidOperationException("Arrange was called before Measure.");
        Thickness margin = context.Px(Margin);
        UiRect inner = finalRect.Deflate(margin);
        // DesiredSize includes the margin, so subtracting it gives the element's own chosen size.
        float desiredW = DesiredSize.X - margin.Horizontal;
        float desiredH = DesiredSize.Y - margin.Vertical;
        bool fixedW = !float.IsNaN(Width);
        bool fixedH = !float.IsNaN(Height);
        // A fixed size ignores Stretch and is shrunk only when the rectangle is too small; a free
        // size fills the rectangle only under Stretch.
        float w = fixedW ? Math.Min(inner.Width, desiredW) : HorizontalAlignment == HorizontalAlignment.Stretch ? inner.Width : Math.Min(inner.Width, desiredW);
        float h = fixedH ? Math.Min(inner.Height, desiredH) : VerticalAlignment == VerticalAlignment.Stretch ? inner.Height : Math.Min(inner.Height, desiredH);
        float x = HorizontalAlignment switch
        {
            HorizontalAlignment.Center => inner.X + ((inner.Width - w) * 0.5f),
            HorizontalAlignment.Right => inner.Right - w,
            _ => inner.X
        };
        float y = VerticalAlignment switch
        {
            VerticalAlignment.Center => inner.Y + ((inner.Height - h) * 0.5f),
            VerticalAlignment.Bottom => inner.Bottom - h,
            _ => inner.Y
        };
        Bounds = new UiRect(x, y, w, h);
        // Children are arranged only after Bounds is set, so their VisibleBounds and an overridden
        // ClipRect see this frame's rectangle.
        ArrangeContent(context, Bounds);
    }

    private void ClearBounds()
    {
        Bounds = UiRect.Empty;
        foreach (UiElement child in children)
        {
            child.ClearBounds();
        }
    }

    /// <summary>Draws the element and its children; the element clips its children by overriding <see cref="ClipsChildren"/> and <see cref="ClipRect"/>.</summary>
    public void Draw(UiPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        // Anything other than Visible skips drawing for the whole subtree, including overlays.
        if (Visibility != Visibility.Visible)
        {
            return;
        }
        OnDraw(painter);
        // ClipsChildren is read once, so the push and the pop stay paired even if it changes while
        // the children draw.
        bool clip = ClipsChildren;
        if (clip)
        {
            painter.PushClip(ClipRect);
        }
        foreach (UiElement child in children)
        {
            child.Draw(painter);
        }
        if (clip)
        {
            painter.PopClip();
        }
        // Overlays paint outside the clip and after the children, so a child's dropdown can cover its
        // siblings rather than being trimmed to the child's bounds.
        OnDrawOverlay(painter);
    }

    /// <summary>Advances animation and per-frame state for the element and its children.</summary>
    public void Update(float elapsedSeconds)
    {
        OnUpdate(elapsedSeconds);
        foreach (UiElement child in children)
        {
            child.Update(elapsedSeconds);
        }
    }

    /// <summary>
    /// Hit tests the tree, front to back: children are asked first (they draw later, so they are in
    /// front), and among children the last one added wins, matching draw order.
    /// </summary>
    public UiElement HitTest(UiVec2 point)
    {
        if (Visibility != Visibility.Visible || !IsHitTestVisible || !Bounds.Contains(point))
        {
            return null;
        }
        // Children are tried last to first, the reverse of draw order, so the topmost one wins.
        // A point outside this element's clip cannot reach any child, as none is drawn there.
        for (int i = ClipsChildren && !ClipRect.Contains(point) ? -1 : children.Count - 1; i >= 0; i--)
        {
            UiElement hit = children[i].HitTest(point);
            if (hit != null)
            {
                return hit;
            }
        }
        // A transparent element lets the point fall through to an earlier sibling or its parent
        // while still allowing its own children to be hit.
        return IsHitTestTransparent ? null : this;
    }

    /// <summary>Measures intrinsic content minus margin; the outer wrapper applies the element's sizing, margin and alignment.</summary>
    protected virtual UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => UiVec2.Zero;

    /// <summary>Arranges the content into its rectangle; containers place each child with <c>child.Place(context, childRect)</c>.</summary>
    protected virtual void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
    }

    /// <summary>Draws this element's own appearance, before its children; clip state is whatever leaked in from ancestors.</summary>
    protected virtual void OnDraw(UiPainter painter)
    {
    }

    /// <summary>Draws this element's own floating content, after its children have been drawn.</summary>
    protected virtual void OnDrawOverlay(UiPainter painter)
    {
    }

    /// <summary>Whether children are painted only within <see cref="ClipRect"/>, as a panel or a dropdown list needs.</summary>
    protected virtual bool ClipsChildren => false;

    /// <summary>The rectangle children are clipped to when <see cref="ClipsChildren"/> is true.</summary>
    protected virtual UiRect ClipRect => Bounds;

    /// <summary>Advances element-specific state; container children are updated by the wrapper.</summary>
    protected virtual void OnUpdate(float elapsedSeconds)
    {
    }

    /// <summary>Climbs the parent chain, this element included, to the nearest element of type T.</summary>
    public T FindAncestor<T>() where T : UiElement
    {
        for (UiElement element = this; element != null; element = element.Parent)
        {
            if (element is T match)
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>Whether this element or one of its ancestors is the given element itself (same reference).</summary>
    public bool IsWithin(UiElement candidate)
    {
        for (UiElement element = this; element != null; element = element.Parent)
        {
            if (ReferenceEquals(element, candidate))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Depth-first search by <see cref="Id"/> through the whole subtree, this element included.</summary>
    public UiElement FindById(string id)
    {
        // With a null id this also matches the first element whose Id was never set.
        if (Id == id)
        {
            return this;
        }
        foreach (UiElement child in children)
        {
            UiElement found = child.FindById(id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>A depth-first walk of this element and its descendants, in draw order.</summary>
    public System.Collections.Generic.IEnumerable<UiElement> Descendants()
    {
        yield return this;
        foreach (UiElement child in children)
        {
            foreach (UiElement descendant in child.Descendants())
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Plays a named cue if the tree from here up has a sink attached (the host runtime attaches one).
    /// Walking up means a pane under the shell reaches the window's sink without being handed it.
    /// </summary>
    public void PlaySound(string name)
    {
        // The nearest sink wins, so a subtree can have its own sink in place of one further up;
        // with none in the chain the cue is dropped.
        for (UiElement element = this; element != null; element = element.Parent)
        {
            IUiSoundSink sink = element.Sounds;
            if (sink != null)
            {
                sink.Play(name);
                return;
            }
        }
    }

    /// <summary>The sound sink for this element's subtree; the host runtime attaches its own.</summary>
    public IUiSoundSink Sounds { get; set; }

    /// <summary>The context from the last <see cref="Measure"/>, for the subclasses' own sizing and events.</summary>
    protected LayoutContext Context { get; private set; }
}
