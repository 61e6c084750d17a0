using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// What the retained-layout editor asked for this frame: the working layout, whether the editor is
/// open, and the boxes the elements were drawn in.
/// </summary>
public sealed class HudLayoutOverrides
{
    public HudLayoutOverrides(TouchLayout layout)
    {
        // A layout is required from the start, so draws can resolve placements without null
        // checks.
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
    }

    /// <summary>The overrides currently in force, if any.</summary>
    public static HudLayoutOverrides Current { get; set; }

    /// <summary>The working layout the runtime draws from while the editor is open.</summary>
    public TouchLayout Layout { get; set; }

    /// <summary>Whether the layout-menu editor is open at all this frame (unset: stock drawing, hidden-authored elements included).</summary>
    public bool Editing { get; set; }

    /// <summary>
    /// The element's drawn box this frame, keyed by element; written by <see cref="HudDrawContext.Report"/>.
    /// </summary>
    public Dictionary<HudElement, UiRect> Boxes { get; } = new();

    /// <summary>
    /// Elements the editor has hidden with the layout menu's visibility toggle.
    /// </summary>
    public HashSet<HudElement> Unshown { get; } = [];

    /// <summary>
    /// Pixels per layout offset unit at <paramref name="height"/>: offsets are authored in 1080p units.
    /// </summary>
    public static float Unit(float height) => height / 1080f;

    /// <summary>
    /// The nominal box <paramref name="element"/> covers around <paramref name="anchor"/>, with
    /// <paramref name="px"/> pixels per design pixel; the default strip is centred on the anchor when
    /// <paramref name="centred"/>, and starts at it otherwise.
    /// </summary>
    public static UiRect NominalBox(HudElement element, UiVec2 anchor, float px, bool centred)
    {
        // Sizes are in design pixels scaled by px; with Y rising, the Vitals and Weapon boxes
        // extend downward from their anchor by their own height, and Weapon ends at the anchor's
        // X.
        return element switch
        {
            HudElement.Vitals => new UiRect(anchor.X, anchor.Y - (146f * px), 72f * px, 146f * px),
            HudElement.Weapon => new UiRect(anchor.X - (232f * px), anchor.Y - (146f * px), 232f * px, 146f * px),
            HudElement.Inventory => new UiRect(anchor.X, anchor.Y, 300f * px, 112f * px),
            HudElement.Actions => new UiRect(anchor.X - (34f * px), anchor.Y - (4f * px), 68f * px, 64f * px),
            HudElement.Progress => new UiRect(anchor.X - (186f * px), anchor.Y - (6f * px), 372f * px, 22f * px),
            HudElement.Timer => new UiRect(anchor.X - (52f * px), anchor.Y, 104f * px, 32f * px),
            _ => new UiRect(centred ? anchor.X - (190f * px) : anchor.X, anchor.Y, 380f * px, 26f * px),
        };
    }
}
