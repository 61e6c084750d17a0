using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// The placed solids that carry other things, found by the task that owns their placement, and moved
/// onto the poses a pose source reports.
/// </summary>
public sealed class Igi2PlacedCarriers(
    IReadOnlyDictionary<WorldPlacement, Igi2RigidObject> solids,
    Func<WorldPlacement, (bool Found, Vector3d Position, Matrix3f Orientation)>? pose = null)
{
    private readonly IReadOnlyDictionary<WorldPlacement, Igi2RigidObject> _solids
        = solids ?? throw new ArgumentNullException(nameof(solids));

    /// <summary>
    /// A reused buffer so that each pose's orientation is copied without a new array per solid per
    /// call.
    /// </summary>
    private readonly float[] _orientation = new float[9];

    /// <summary>The solid of the first unattached placement owned by <paramref name="model"/>, or null.</summary>
    public IAttachParent? Carrier(GameTask model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Dictionary order decides which solid is returned when a task owns several unattached
        // placements.
        foreach (var (placement, solid) in _solids)
        {
            // Matched by reference, so an equal but distinct task finds nothing.
            if (ReferenceEquals(placement.Owner, model) && !placement.IsAttached)
            {
                return solid;
            }
        }
        return null;
    }

    /// <summary>Move every solid onto the pose reported for its placement, its position scaled to the
    /// engine's world units.</summary>
    /// <remarks>Nothing when there is no pose source; a placement whose pose is not found stays where it is.</remarks>
    public void Follow()
    {
        if (pose is null)
        {
            return;
        }
        foreach (var (placement, solid) in _solids)
        {
            var (found, position, orientation) = pose(placement);
            if (found)
            {
                // Poses are in metres; 4096 world units per metre, e.g. 2.5 m becomes 10240 units.
                solid.Position = position * 4096.0;
                orientation.CopyTo(_orientation);
                // Copies into the solid's own array, since Orientation has no setter and may be
                // shared by attach chains.
                _orientation.CopyTo(solid.Orientation, 0);
            }
        }
    }
}
