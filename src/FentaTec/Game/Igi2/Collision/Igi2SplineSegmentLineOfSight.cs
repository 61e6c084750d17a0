using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// Line of sight against one spline segment. The line is traced again and again against the
/// segment, each time a step past the last hit, and every front face met lowers the sight's
/// transparency by its material's transparency until nothing more is met or the sight is blocked.
/// </summary>
public static class Igi2SplineSegmentLineOfSight
{
    /// <summary>
    /// The distance the line is moved on past a hit before it is traced again.
    /// </summary>
    private const float Step = 40.96f;

    /// <summary>
    /// Adds the segment's effect to the sight; a sight already hit by other geometry is resumed
    /// past its recorded point rather than traced from its start.
    /// </summary>
    public static void Meet(Igi2SplineSegment segment, WorldLineOfSight sight)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(sight);
        var start = sight.Start;
        var end = sight.End;
        var dx = ((X87Single)end.X - (X87Single)start.X).F;
        var dy = ((X87Single)end.Y - (X87Single)start.Y).F;
        var dz = ((X87Single)end.Z - (X87Single)start.Z).F;
        // A zero-length sight has no direction to normalise, so it is left unchanged.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return;
        }
        if (sight.Includes is { } verdict && !verdict(segment.Owner))
        {
            return;
        }

        var length = X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy + (X87Single)dz * (X87Single)dz).F;
        var origin = start;
        float threshold;
        if (sight.IsHit)
        {
            // Resume a step past the point where the line already met the geometry.
            threshold = ((X87Single)length * (X87Single)sight.T).F;
            var factor = (X87Single)1 / (X87Single)length;
            var nx = ((X87Single)dx * factor).F;
            var ny = ((X87Single)dy * factor).F;
            var nz = factor * (X87Single)dz;
            var travel = (X87Single)threshold + (X87Single)Step;
            var backY = (travel * (X87Single)ny).F;
            var backZ = (travel * nz).F;
            origin = new Vector3d(
                ((X87Single)nx * travel + (X87Single)start.X).Value,
                ((X87Single)backY + (X87Single)start.Y).Value,
                ((X87Single)backZ + (X87Single)start.Z).Value);
        }
        else
        {
            threshold = length;
        }

        // Only one line is traced; its intersection object is reused each pass and cleared before
        // the next.
        var ray = new WorldLineTrace(1) { Includes = sight.Includes };
        var meet = ray.Intersections[0];
        ray.Ends[0] = end;
        meet.IsHit = false;
        while (true)
        {
            ray.Starts[0] = origin;
            Igi2SplineSegmentTrace.Trace(segment, ray);
            // Each pass starts Step beyond the last hit so the same face is not found again.
            if (!meet.IsHit)
            {
                return;
            }
            var mx = ((X87Single)meet.Position.X - (X87Single)start.X).F;
            var my = ((X87Single)meet.Position.Y - (X87Single)start.Y).F;
            var mz = (X87Single)meet.Position.Z - (X87Single)start.Z;
            var distance = X87Single.Sqrt((X87Single)mx * (X87Single)mx + (X87Single)my * (X87Single)my + mz * mz);
            // Nothing found lies ahead of a hit that already blocks the sight.
            if (sight.IsHit && distance.Value >= threshold && sight.Transparency <= 0f)
            {
                return;
            }
            var face = meet.EnterMaterial ?? meet.LeaveMaterial;
            // Only faces whose normal points against the sight's direction lower the transparency;
            // back faces met on leaving a solid are stepped over.
            if (face is { } material && ((X87Single)dz * (X87Single)meet.Normal.Z + (X87Single)dy * (X87Single)meet.Normal.Y + (X87Single)dx * (X87Single)meet.Normal.X).Value < 0)
            {
                sight.IsHit = true;
                sight.T = (distance / (X87Single)length).F;
                var weight = sight.Materials.TransparencyOf(material);
                // Transparencies multiply, so two materials of 0.5 leave 0.25; a factor of zero
                // ends the walk below.
                sight.Transparency = ((X87Single)sight.Transparency * (X87Single)weight).F;
                sight.Material = material;
                if (sight.Transparency == 0)
                {
                    return;
                }
            }

            // The threshold follows the latest hit, and later checks compare with it.
            threshold = distance.F;
            var scale = (X87Single)Step / (X87Single)length;
            var stepX = (X87Single)dx * scale;
            var stepY = (scale * (X87Single)dy).F;
            var stepZ = (scale * (X87Single)dz).F;
            origin = new Vector3d(
                (stepX + (X87Single)meet.Position.X).Value,
                ((X87Single)stepY + (X87Single)meet.Position.Y).Value,
                ((X87Single)stepZ + (X87Single)meet.Position.Z).Value);
            meet.IsHit = false;
        }
    }
}
