using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

// The player's personalised placement of the touch surface as DATA. Nothing here knows a GPU or a
// view: the editor edits a TouchLayout and the loop asks it where each control should be.
//
// `Controls` holds only the placements the player has MOVED: an unmoved control has no entry and
// `DefaultOf` is its placement.
//
// Values live in LAYOUT units and the anchors are WINDOW EDGES, so nothing is pinned to a
// particular panel's logical size.

/// <summary>One control's placed geometry: the edge each axis is measured from, how far from it, and
/// how large.
/// <para>
/// The anchor is a <see cref="HudEdgeX"/>/<see cref="HudEdgeY"/> on each axis and the offset runs
/// INWARD from it — <c>EdgeX.Right</c> with <c>X = 96</c> puts the control 96 layout px in from the
/// window's right edge, whatever the window's size.
/// </para>
/// </summary>
public readonly record struct TouchPlacement(HudEdgeX EdgeX, float X, HudEdgeY EdgeY, float Y, float Scale = 1f, float Opacity = 1f, bool Visible = true);

/// <summary>A HUD readout's placed geometry: a nudge off its anchored home and a scale.
/// </summary>
public readonly record struct HudPlacement(float Dx = 0f, float Dy = 0f, float Scale = 1f, float Opacity = 1f, bool Visible = true)
{
    /// <summary>Where a readout sits when the player has never moved it — nothing off, full size.</summary>
    public static HudPlacement Default { get; } = new(0f, 0f, 1f, 1f, true);
}

/// <summary>An EXTRA touch button — one the player added to the surface — with where it sits. The
/// default surface has none.</summary>
public readonly record struct TouchExtra(TouchControlId Kind, TouchPlacement Placement);

/// <summary>The complete personalised surface a player has made — their stick mode, every button
/// they moved or resized, every HUD readout they nudged, and any buttons they added.</summary>
public sealed class TouchLayout
{
    public Dictionary<TouchControlId, TouchPlacement> Controls { get; } = new();
    public Dictionary<HudElement, HudPlacement> Hud { get; } = new();
    public List<TouchExtra> Extras { get; } = new();

    /// <summary>The smallest scale a control is ever drawn at.</summary>
    public const float MinScale = 0.5f;

    /// <summary>The largest scale a control is ever drawn at.</summary>
    public const float MaxScale = 2f;

    /// <summary>A control is never turned fully transparent by its opacity alone.</summary>
    public const float MinOpacity = 0.1f;
    /// <summary>The corner tier's round knob's radius before its scale — one place, so
    /// <see cref="DesignRadius"/> and the corner defaults' spacing cannot disagree.</summary>
    private const float CornerRadius = 36f;

    /// <summary>The matches tier's round knob's radius — one place for the same reason as
    /// <see cref="CornerRadius"/>.</summary>
    private const float MatchRadius = 40f;

    /// <summary>How many extra buttons one layout may carry.</summary>
    public const int MaxExtras = 24;

    /// <summary>How the thumbstick behaves.</summary>
    public TouchStickMode StickMode { get; set; }

    /// <summary>Whether the player has made no changes at all — the built-in arrangement.</summary>
    public bool IsDefault => Controls.Count == 0 && Hud.Count == 0 && Extras.Count == 0 && StickMode == TouchStickMode.Floating;

    /// <summary>Add one extra button of <paramref name="kind"/> at <paramref name="placement"/> and
    /// return its index, or -1 when the kind is none or the surface is full (<see cref="MaxExtras"/>).</summary>
    /// <remarks>A fresh button is never hidden, and its placement is bounded like any other.</remarks>
    public int Add(TouchControlId kind, TouchPlacement placement)
    {
        // A None kind or a full list adds nothing. Callers must check for -1 before indexing
        // Extras.
        if (kind == TouchControlId.Stick || Extras.Count >= MaxExtras)
        {
            return -1;
        }
        // Visible is forced after bounding, so an added button always starts on screen, even if
        // the given placement was hidden.
        Extras.Add(new TouchExtra(kind, Bounded(placement) with { Visible = true }));
        return Extras.Count - 1;
    }

    /// <summary>Move / resize the extra at <paramref name="index"/>; an index off the list is
    /// ignored.</summary>
    public void SetExtra(int index, TouchPlacement placement)
    {
        // Out-of-range indexes are ignored silently, not thrown, so a stale index from the editor
        // has no effect.
        if (index >= 0 && index < Extras.Count)
        {
            var extra = Extras[index];
            // Only the placement is replaced, and the kind stays the same. The struct is written
            // back because indexing a List returns a copy.
            extra = extra with { Placement = Bounded(placement) };
            Extras[index] = extra;
        }
    }

    /// <summary>The bounded form of a placement: scale and opacity clamped to their limits.</summary>
    private static TouchPlacement Bounded(TouchPlacement placement) => placement with
    {
        Scale = Math.Clamp(placement.Scale, MinScale, MaxScale),
        Opacity = Math.Clamp(placement.Opacity, MinOpacity, 1f),
    };

    /// <summary>The centre of <paramref name="placement"/> in layout space, given the safe rect it
    /// anchors to.
    /// </summary>
    public static UiVec2 CentreOf(TouchPlacement placement, LayoutContext context)
    {
        // A null context throws here, before any arithmetic, and is never treated as an empty
        // rect.
        ArgumentNullException.ThrowIfNull(context);
        var safe = context.SafeRect;
        // Any EdgeX other than Left or Centre is measured inward from the right edge, and likewise
        // any EdgeY other than Top or Middle from the bottom. A Centre or Middle offset is signed,
        // so a negative value moves the control left of centre or up from the middle.
        var x = placement.EdgeX switch
        {
            HudEdgeX.Left => safe.X + context.Px(placement.X),
            HudEdgeX.Centre => safe.X + safe.Width * 0.5f + context.Px(placement.X),
            _ => safe.Right - context.Px(placement.X),
        };
        var y = placement.EdgeY switch
        {
            HudEdgeY.Top => safe.Y + context.Px(placement.Y),
            HudEdgeY.Middle => safe.Y + safe.Height * 0.5f + context.Px(placement.Y),
            _ => safe.Bottom - context.Px(placement.Y),
        };
        return new UiVec2(x, y);
    }

    /// <summary>Re-anchor <paramref name="placement"/> so it sits at layout-space
    /// <paramref name="centre"/>, re-deriving the nearest edge per axis from where it landed (a
    /// drop in the top-left third becomes a left/top anchor) — the inverse of
    /// <see cref="CentreOf"/>.</summary>
    public static TouchPlacement MovedTo(TouchPlacement placement, UiVec2 centre, LayoutContext context)
    {
        // The same null check as in CentreOf, for the same reason.
        ArgumentNullException.ThrowIfNull(context);
        var safe = context.SafeRect;
        // Layout px, not design px: anchors are stored in the same space `Px` multiplies up from.
        var scale = MathF.Max(context.Scale, 0.0001f);
        // Dividing by at least 1 keeps a zero-width or zero-height safe rect from producing
        // infinity or NaN. Any drop then still lands in a third and gets an anchor.
        var normalisedX = (centre.X - safe.X) / Math.Max(1f, safe.Width);
        var normalisedY = (centre.Y - safe.Y) / Math.Max(1f, safe.Height);
        // Thirds of the safe rect choose the anchor. At a width of 900, a centre at 250 is Left,
        // at 450 it is Centre and at 700 it is Right. A value exactly on 1/3 or 2/3 counts as
        // Centre.
        var edgeX = normalisedX < 1f / 3f ? HudEdgeX.Left : normalisedX > 2f / 3f ? HudEdgeX.Right : HudEdgeX.Centre;
        var edgeY = normalisedY < 1f / 3f ? HudEdgeY.Top : normalisedY > 2f / 3f ? HudEdgeY.Bottom : HudEdgeY.Middle;
        // Each offset inverts the matching arm of CentreOf, so that CentreOf(MovedTo(p, c, ctx),
        // ctx) gives back c. Right and Bottom subtract the other way round because their offsets
        // run inward.
        var offsetX = edgeX switch
        {
            HudEdgeX.Left => (centre.X - safe.X) / scale,
            HudEdgeX.Centre => (centre.X - safe.X - safe.Width * 0.5f) / scale,
            _ => (safe.Right - centre.X) / scale,
        };
        var offsetY = edgeY switch
        {
            HudEdgeY.Top => (centre.Y - safe.Y) / scale,
            HudEdgeY.Middle => (centre.Y - safe.Y - safe.Height * 0.5f) / scale,
            _ => (safe.Bottom - centre.Y) / scale,
        };
        // Scale, Opacity and Visible carry over from the incoming placement untouched. Only the
        // anchor and the offsets change.
        return placement with { EdgeX = edgeX, X = offsetX, EdgeY = edgeY, Y = offsetY };
    }

    /// <summary>A control's DESIGN radius at scale 1.
    /// </summary>
    public static float DesignRadius(TouchControlId id) => id switch
    {
        TouchControlId.Stick => 120f,
        TouchControlId.Fire => 110f,
        TouchControlId.FireLeft => 68f,
        TouchControlId.Scope or TouchControlId.Reload or TouchControlId.Jump => 62f,
        TouchControlId.Crouch or TouchControlId.Peek or TouchControlId.Use or TouchControlId.Drop => 50f,
        TouchControlId.Weapon => 52f,
        TouchControlId.Scoreboard or TouchControlId.Buy or TouchControlId.Team => MatchRadius,
        TouchControlId.Flashlight or TouchControlId.WalkRun => 46f,
        TouchControlId.PreviousWeapon or TouchControlId.WeaponWheel => 42f,
        _ => CornerRadius,
    };

    /// <summary>Whether a control draws as a drag-to-act CARD rather than a round knob.</summary>
    public static bool IsCard(TouchControlId id) => id == TouchControlId.Weapon;

    /// <summary>The <see cref="TouchButton"/> a control dispatches. <see langword="null"/> for the
    /// stick, which is analog, not a button, and for any control without a button.</summary>
    public static TouchButton? ButtonOf(TouchControlId id) => id switch
    {
        TouchControlId.Stick => null,
        TouchControlId.Fire or TouchControlId.FireLeft => TouchButton.Fire,
        TouchControlId.Scope => TouchButton.Scope,
        TouchControlId.Reload => TouchButton.Reload,
        TouchControlId.Jump => TouchButton.Jump,
        TouchControlId.Crouch => TouchButton.Crouch,
        TouchControlId.Peek => TouchButton.Peek,
        TouchControlId.Use => TouchButton.Use,
        TouchControlId.Weapon => TouchButton.Weapon,
        TouchControlId.Pause => TouchButton.Pause,
        TouchControlId.Map => TouchButton.Map,
        TouchControlId.Binoculars => TouchButton.Binoculars,
        TouchControlId.ZoomIn => TouchButton.ZoomIn,
        TouchControlId.ZoomOut => TouchButton.ZoomOut,
        TouchControlId.Talk => TouchButton.Talk,
        TouchControlId.Chat => TouchButton.Chat,
        TouchControlId.Scoreboard => TouchButton.Scoreboard,
        TouchControlId.Buy => TouchButton.Buy,
        TouchControlId.Team => TouchButton.Team,
        TouchControlId.Drop => TouchButton.Drop,
        TouchControlId.Flashlight => TouchButton.Flashlight,
        TouchControlId.WalkRun => TouchButton.WalkRun,
        TouchControlId.PreviousWeapon => TouchButton.PreviousWeapon,
        TouchControlId.WeaponWheel => TouchButton.WeaponWheel,
        TouchControlId.QuickSave => TouchButton.QuickSave,
        TouchControlId.QuickLoad => TouchButton.QuickLoad,
        _ => null,
    };

    /// <summary>Whether a control aims rather than fires.</summary>
    public static bool Aims(TouchControlId id) => id is TouchControlId.Fire or TouchControlId.WeaponWheel;

    /// <summary>Whether a control may be hidden — exactly one may not: the pause affordance is how a
    /// player reaches the Pause menu, and hiding it would strand them in the game.
    /// </summary>
    public static bool CanHide(TouchControlId id) => id != TouchControlId.Pause;

    /// <summary>A control's display name; controls without their own name use the enum's.</summary>
    public static string Name(TouchControlId id) => id switch
    {
        TouchControlId.Stick => "Move stick",
        TouchControlId.Fire => "Fire",
        TouchControlId.FireLeft => "Left fire",
        TouchControlId.Scope => "Sight",
        TouchControlId.Use => "Use",
        TouchControlId.Weapon => "Weapon",
        TouchControlId.Map => "Map computer",
        TouchControlId.ZoomIn => "Zoom in",
        TouchControlId.ZoomOut => "Zoom out",
        TouchControlId.Talk => "Voice",
        TouchControlId.Buy => "Shop",
        TouchControlId.WalkRun => "Walk / run",
        TouchControlId.PreviousWeapon => "Previous weapon",
        TouchControlId.WeaponWheel => "Weapon wheel",
        TouchControlId.QuickSave => "Quick save",
        TouchControlId.QuickLoad => "Quick load",
        _ => id.ToString(),
    };

    /// <summary>A HUD element's display name.</summary>
    public static string Name(HudElement element) => element switch
    {
        HudElement.Vitals => "Health",
        HudElement.Weapon => "Weapon readout",
        HudElement.Inventory => "Weapons carried",
        HudElement.Actions => "Action prompt",
        HudElement.Progress => "Progress bar",
        HudElement.Timer => "Mission clock",
        HudElement.Messages => "Messages",
        _ => element.ToString(),
    };

    // The readouts in stack order (top down).
    public static readonly IReadOnlyList<HudElement> Readouts =
    [
        HudElement.Vitals, HudElement.Weapon, HudElement.Inventory,
        HudElement.Actions, HudElement.Progress, HudElement.Timer, HudElement.Messages,
    ];
    /// <summary>Every control the layout names, in the order the editor lists and cycles them.</summary>
    public static IReadOnlyList<TouchControlId> AllControls { get; } = Enum.GetValues<TouchControlId>();

    // The two top-edge rows: the corner row anchored right, the match row mirrored on the left.
    private static readonly TouchControlId[] CornerRow = new[] { TouchControlId.Pause, TouchControlId.Map, TouchControlId.Binoculars, TouchControlId.Talk, TouchControlId.Chat };
    /// <summary>
    /// Order matters: position within the array sets each default's step along its row.
    /// </summary>
    private static readonly TouchControlId[] MatchRow = new[] { TouchControlId.Scoreboard, TouchControlId.Buy, TouchControlId.Team };

    /// <summary>Where a control sits when the player has never moved it. Controls of the two
    /// top-edge rows step along their row, skipping members the player has moved and, when
    /// <paramref name="offered"/> is given, members it does not offer.</summary>
    public TouchPlacement DefaultOf(TouchControlId id, Func<TouchControlId, bool>? offered = null)
    {
        // These defaults are fixed and ignore Controls and offered. Only the two top-edge rows
        // depend on the layout's state.
        switch (id)
        {
            case TouchControlId.Stick:
                return new(HudEdgeX.Left, 250f, HudEdgeY.Bottom, 230f);
            case TouchControlId.Fire:
                return new(HudEdgeX.Right, 300f, HudEdgeY.Bottom, 230f);
            case TouchControlId.Scope:
                return new(HudEdgeX.Right, 470f, HudEdgeY.Bottom, 400f);
            case TouchControlId.Reload:
                return new(HudEdgeX.Right, 505f, HudEdgeY.Bottom, 190f);
            case TouchControlId.Jump:
                return new(HudEdgeX.Right, 300f, HudEdgeY.Bottom, 430f);
            case TouchControlId.Crouch:
                return new(HudEdgeX.Right, 110f, HudEdgeY.Bottom, 170f);
            case TouchControlId.Peek:
                return new(HudEdgeX.Right, 110f, HudEdgeY.Bottom, 315f);
            case TouchControlId.ZoomIn:
                return new(HudEdgeX.Right, 110f, HudEdgeY.Bottom, 600f);
            case TouchControlId.ZoomOut:
                return new(HudEdgeX.Right, 110f, HudEdgeY.Bottom, 495f);
            case TouchControlId.FireLeft:
                return new(HudEdgeX.Left, 250f, HudEdgeY.Bottom, 540f);
            // The weapon card sits dead centre at the bottom.
            case TouchControlId.Weapon:
                return new(HudEdgeX.Centre, 0f, HudEdgeY.Bottom, 90f);
            case TouchControlId.Use:
                return new(HudEdgeX.Centre, 0f, HudEdgeY.Bottom, 250f);
            case TouchControlId.Drop:
                return new(HudEdgeX.Right, 660f, HudEdgeY.Bottom, 330f);
            // These four start hidden; the player turns them on.
            case TouchControlId.Flashlight:
                // These start hidden. Set preserves Visible = false for them because CanHide
                // allows it.
                return new TouchPlacement(HudEdgeX.Right, 650f, HudEdgeY.Bottom, 170f)
                    with { Visible = false };
            case TouchControlId.WalkRun:
                return new TouchPlacement(HudEdgeX.Left, 480f, HudEdgeY.Bottom, 150f)
                    with { Visible = false };
            case TouchControlId.PreviousWeapon:
                return new TouchPlacement(HudEdgeX.Centre, -200f, HudEdgeY.Bottom, 90f)
                    with { Visible = false };
            case TouchControlId.WeaponWheel:
                return new TouchPlacement(HudEdgeX.Centre, 200f, HudEdgeY.Bottom, 90f)
                    with { Visible = false };
            // Quick save and quick load sit near the top-right corner and are off by default.
            case TouchControlId.QuickSave:
                // The three trailing arguments are Scale 1, Opacity 1 and Visible false. The 94 px
                // gap between the two matches their spacing along the corner row.
                return new(HudEdgeX.Right, 80f, HudEdgeY.Top, 190f, 1f, 1f, false);
            case TouchControlId.QuickLoad:
                return new(HudEdgeX.Right, 174f, HudEdgeY.Top, 190f, 1f, 1f, false);
        }

        // The corner row (right) and the match row (left): each run starts 80 px in from its edge
        // and steps by 2.6 times its knob's radius.
        var onEdge = Array.IndexOf(CornerRow, id) >= 0;
        var row = onEdge ? CornerRow : MatchRow;
        // The corner row steps 36 * 2.6 = 93.6 px, so Pause, Map and Binoculars sit at 80, 173.6
        // and 267.2 px in from the right. The match row steps 40 * 2.6 = 104 px.
        var dimension = (onEdge ? CornerRadius : MatchRadius) * 2.6f;
        // A step counts only row members BEFORE `id` that the player has not moved and that are
        // offered.
        var occupied = 0;
        foreach (var member in row)
        {
            // Stopping at id means only earlier members count. The first member of a row always
            // sits at 80.
            if (member == id) break;
            if (!Controls.ContainsKey(member) && (offered is null || offered(member))) occupied++;
        }
        return new(onEdge ? HudEdgeX.Right : HudEdgeX.Left,
            80f + occupied * dimension, HudEdgeY.Top, 80f);
    }

    /// <summary>The effective placement of <paramref name="id"/>: the player's own if they recorded
    /// one, the default otherwise — so the editor's Reset is just "remove the entry".</summary>
    public TouchPlacement Resolve(TouchControlId id, Func<TouchControlId, bool>? offered = null) =>
        Controls.TryGetValue(id, out var placement) ? placement : DefaultOf(id, offered);

    /// <summary>The effective placement of a readout; the default is neither off nor scaled.</summary>
    public HudPlacement Resolve(HudElement element) =>
        Hud.TryGetValue(element, out var placement) ? placement : HudPlacement.Default;

    /// <summary>Record a control's placement. Scale and opacity are bounded, and a control that
    /// cannot be hidden stays visible.</summary>
    public void Set(TouchControlId id, TouchPlacement placement)
    {
        // This is the same clamping as Bounded, plus the CanHide rule. A hidden Pause is stored as
        // visible, so the Pause menu always stays reachable.
        placement = placement with
        {
            Scale = Math.Clamp(placement.Scale, MinScale, MaxScale),
            Opacity = Math.Clamp(placement.Opacity, MinOpacity, 1f),
            Visible = placement.Visible || !CanHide(id),
        };
        // A recorded placement replaces any earlier one and takes over from DefaultOf in Resolve.
        Controls[id] = placement;
    }

    /// <summary>Record a readout's placement; the neutral placement (<c>Default</c>) removes the
    /// entry, so a readout reset to its home stops being a record at all.</summary>
    public void Set(HudElement element, HudPlacement placement)
    {
        placement = placement with
        {
            Scale = Math.Clamp(placement.Scale, MinScale, MaxScale),
            Opacity = Math.Clamp(placement.Opacity, MinOpacity, 1f),
        };
        // The comparison happens after clamping. A placement that clamps to the neutral one is
        // removed as well, which keeps IsDefault true after a reset.
        if (placement == HudPlacement.Default)
        {
            Hud.Remove(element);
        }
        else
        {
            Hud[element] = placement;
        }
    }

    /// <summary>An independent copy — what the editor works through, so cancelling discards it by
    /// the simple rule that the copy is what gets saved only on confirm.</summary>
    public TouchLayout Clone()
    {
        // Controls, Hud and Extras have no setters, so the copy is filled entry by entry. Every
        // entry is a readonly record struct, so copying by value fully separates the clone's edits
        // from the original.
        var copy = new TouchLayout { StickMode = StickMode };
        foreach (var (control, placement) in Controls)
        {
            copy.Controls[control] = placement;
        }
        foreach (var (element, placement) in Hud)
        {
            copy.Hud[element] = placement;
        }
        // Extras keeps its order in the copy, so indexes that Add returned still refer to the same
        // buttons.
        copy.Extras.AddRange(Extras);
        return copy;
    }
}
