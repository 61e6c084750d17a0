using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// The shot a cut-scene asks the viewport to render this presentation frame.
/// </summary>
/// <param name="Camera">
/// The shot to render — the authored pose, or the player's eye and view for a looking-through-eyes
/// cut-scene.
/// </param>
/// <param name="FieldOfView">The field-of-view value in effect.</param>
/// <param name="ViewportHeightFactor">The last value pushed to the field-of-view channel's divider.</param>
/// <param name="Filter">The filter of the cut-scene in effect.</param>
/// <param name="FilterNoise">The noise term in effect.</param>
/// <param name="FilterColor">The filter's color term in effect.</param>
/// <param name="TimeOfDay">The time-of-day value in effect.</param>
/// <param name="Scene">The scene the draw transferred a snapshot of.</param>
/// <param name="ShotIndex">The ordinal of this shot among the scripted cut-scene shots.</param>
public sealed record CutsceneFrame(
    Camera3D Camera,
    float FieldOfView,
    float ViewportHeightFactor,
    string Filter,
    float FilterNoise,
    Vector3f FilterColor,
    float TimeOfDay,
    ICutsceneScene Scene,
    int ShotIndex)
{
    /// <summary>Whether the binocular overlay is up.</summary>
    public bool BinocularOverlayVisible { get; init; }
}
