using FentaTec.Core.Numerics;
using FentaTec.Engine.Level;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// One authored camera shot's parameters and link binding, decoded from a
/// registered Camera task.
/// </summary>
/// <param name="Position">Camera position.</param>
/// <param name="Alpha">Camera alpha angle.</param>
/// <param name="Beta">Camera beta angle.</param>
/// <param name="Gamma">Camera gamma angle.</param>
/// <param name="FieldOfView">Zoom factor on a 1.0 (normal field of view) scale.</param>
/// <param name="Duration">Seconds between this shot and the next path node; 0 switches instantly.</param>
/// <param name="LinkTaskId">The link-origin task's 1-based ordinal (-1 = unlinked).</param>
/// <param name="UpdateLink">Whether the link-origin reference is written back.</param>
/// <param name="TargetTaskId">The 1-based ordinal of the node aimed at; -1 when absent.</param>
/// <param name="UpdateTarget">Whether the target reference is written back.</param>
/// <param name="SmoothToNext">Interpolate between this shot and the next node across the duration.</param>
/// <param name="TimeOfDay">Time of day.</param>
/// <param name="Filter">Pipe-separated filter tags.</param>
/// <param name="Noise">Amount of noise.</param>
/// <param name="FilterColor">Filter colour.</param>
/// <param name="Shake">Amount of shake.</param>
/// <param name="LinkOrigin">Resolved link base position.</param>
/// <param name="LinkOriginOrientation">The link task's own origin orientation.</param>
internal sealed record EditCameraShot(
    Vector3d Position,
    float Alpha,
    float Beta,
    float Gamma,
    float FieldOfView,
    float Duration,
    int LinkTaskId,
    bool UpdateLink,
    int TargetTaskId,
    bool UpdateTarget,
    bool SmoothToNext,
    float TimeOfDay,
    string? Filter,
    float Noise,
    Vector3f FilterColor,
    float Shake,
    Vector3d LinkOrigin,
    Matrix3f LinkOriginOrientation);
