using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Sectors;

/// <summary>The sphere a building's rooms make together: the smallest one that holds each room's.</summary>
public static class SectorInsideSphere
{
    /// <summary>
    /// The spheres merged one after another into the smallest sphere holding both it and the next, or
    /// <see langword="null"/> when there are none.
    /// </summary>
    public static (Vector3f Centre, float Radius)? Merge(IReadOnlyList<(Vector3f Centre, float Radius)> spheres)
    {
        ArgumentNullException.ThrowIfNull(spheres);
        if (spheres.Count == 0)
        {
            return null;
        }

        (Vector3f centre, float radius) = spheres[0];
        for (int i = 1; i < spheres.Count; i++)
        {
            (Vector3f next, float nextRadius) = spheres[i];
            double dx = next.X - centre.X, dy = next.Y - centre.Y, dz = next.Z - centre.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A sphere already inside the other leaves the larger one as it is.
            if (distance + nextRadius <= radius)
            {
                continue;
            }

            if (distance + radius <= nextRadius)
            {
                (centre, radius) = (next, nextRadius);
                continue;
            }

            // The merged sphere spans from the far side of one to the far side of the other.
            double merged = (distance + radius + nextRadius) * 0.5;
            double along = (merged - radius) / distance;
            centre = new Vector3f((float)(centre.X + dx * along), (float)(centre.Y + dy * along),
                (float)(centre.Z + dz * along));
            radius = (float)merged;
        }

        return (centre, radius);
    }
}
