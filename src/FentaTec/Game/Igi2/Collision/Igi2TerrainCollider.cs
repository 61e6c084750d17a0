/*
 * Lets a terrain surface act as a ground collider. NextZ treats each trace line as vertical: it
 * samples the terrain height under the line's start X and Y, and records a hit when that height
 * lies between the line's two Z values, outside every discard box, and no farther than any hit
 * already held. TraceLines passes general line traces to Igi2TerrainLineTrace, and LevelMaterial
 * turns a sampled material id into a game material slot.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A terrain surface as a ground collider: each trace line is dropped
/// vertically onto the sampled terrain height.
/// </summary>
public sealed partial class Igi2TerrainCollider : IWorldGroundCollider
{
    private readonly Igi2TerrainSurface _surface;

    /// <summary>The game material slots a terrain material may name.</summary>
    private const int MaterialSlots = Igi2GameMaterials.Rows;

    public Igi2TerrainCollider(Igi2TerrainSurface surface, object owner)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <inheritdoc/>
    public object Owner { get; }

    public void NextZ(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        var origin = _surface.Origin;
        for (var line = 0; line < trace.Count; line++)
        {
            var start = trace.Starts[line];
            var endZ = trace.Ends[line].Z;
            var localY = (float)(start.Y - origin.Y);
            var localX = (float)(start.X - origin.X);
            // A failed sample returns from the whole method, so this line and all later ones keep
            // whatever they already held.
            if (!Igi2TerrainVertex.TrySample(_surface.Tiles, localX, localY, out var sample))
            {
                return;
            }

            var surfaceZ = (double)((X87Single)sample.RelativeZ + origin.Z);
            // The two Z values are ordered so the range test works whether the line runs up or
            // down.
            var top = start.Z <= endZ ? endZ : start.Z;
            var bottom = start.Z <= endZ ? start.Z : endZ;
            // Distance is measured from the start: start Z 10, end Z -5 and surface 3 give a hit
            // at distance 7.
            var distance = X87Single.Abs((X87Single)start.Z - (X87Single)surfaceZ).Value;
            if (!(surfaceZ >= bottom && surfaceZ <= top))
            {
                continue;
            }

            if (Igi2DiscardBox.AnyContains(_surface.DiscardBoxes, localX, localY))
            {
                continue;
            }

            var intersection = trace.Intersections[line];
            // An equal distance keeps the earlier hit.
            if (intersection.IsHit && !(distance < intersection.Distance))
            {
                continue;
            }

            intersection.IsHit = true;
            intersection.HitObject = this;
            // The hit keeps the start's X and Y with only Z from the terrain; the end's X and Y
            // play no part.
            intersection.Position = new Vector3d(start.X, start.Y, surfaceZ);
            intersection.LocalPosition = new Vector3f(localX, localY, (float)((X87Single)surfaceZ - origin.Z));
            intersection.Distance = distance;
            intersection.Light = sample.Light;
            intersection.IsDoubleFace = false;
            intersection.EnterMaterial = LevelMaterial(sample.Material);
            intersection.LeaveMaterial = null;
            intersection.Normal = sample.Normal;
            intersection.LocalNormal = sample.Normal;
        }
    }

    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        Igi2TerrainLineTrace.Trace(this, _surface, trace);
    }

    /// <summary>
    /// Null unless the id is in the surface's material map and its game material is within 0 to
    /// MaterialSlots - 1.
    /// </summary>
    public int? LevelMaterial(byte id) =>
        _surface.Materials.TryGetValue(id, out var material) &&
        material.GameMaterial >= 0 && material.GameMaterial < MaterialSlots
            ? material.GameMaterial
            : null;
}
