using System;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Engine.Tasks;

namespace FentaTec.Editor.Viewport;

/// <summary>One mission parameter that means a box in the world, and the scale it is stored at.</summary>
internal readonly record struct TaskVolume(MissionParameter Parameter, bool StoresHalf, double MetresPerStored)
{
    /// <summary>
    /// What box a task draws, if it draws one: an ambient area's <c>Size</c>, or a
    /// <c>Dimensions</c> parameter, which a mission may also spell <c>Dimentions</c>.
    /// </summary>
    /// <remarks>
    /// A <c>Size</c> holds the half-extent in metres; <c>Dimensions</c> holds the full extent in
    /// units of 1/4096 metre.
    /// </remarks>
    public static TaskVolume? Of(MissionTask task)
    {
        // Size is only taken as a box for an AmbientArea with a float-vector Size; any other Size
        // falls through to Dimensions.
        MissionParameter? size = task.FindParameter("Size");
        if (size?.Declaration?.Type == ScriptParamType.Real32x3 && task.TypeName.Equals("AmbientArea", StringComparison.OrdinalIgnoreCase))
        {
            return new TaskVolume(size, StoresHalf: true, MetresPerStored: 1d);
        }

        // The correctly spelt name is tried first, so it wins if a task has both.
        MissionParameter? dimensions = task.FindParameter("Dimensions") ?? task.FindParameter("Dimentions");

        return dimensions?.Declaration?.Type == ScriptParamType.Int32
            ? new TaskVolume(dimensions, StoresHalf: false, MetresPerStored: 1d / 4096d)
            : null;
    }

    /// <summary>The half-extent, or null while the value is not three numbers.</summary>
    public Vector3d? HalfMetres()
    {
        if (!Parameter.TryGetNumbers(out double[]? v) || v.Length != 3)
        {
            return null;
        }

        // Dimensions: 8192 stored gives 8192 / 4096 / 2 = 1 metre of half-extent.
        double scale = MetresPerStored * (StoresHalf ? 1d : 0.5d);

        // Signs are dropped, so a negative stored extent reads as the same box.
        return new Vector3d(System.Math.Abs(v[0]) * scale, System.Math.Abs(v[1]) * scale, System.Math.Abs(v[2]) * scale);
    }

    public double[] Stored(Vector3d halfMetres)
    {
        // Inverse of the HalfMetres scale; for Dimensions 1 metre half-extent stores 8192. Values
        // are not rounded here.
        double perMetre = 1d / (MetresPerStored * (StoresHalf ? 1d : 0.5d));

        return new[] { halfMetres.X * perMetre, halfMetres.Y * perMetre, halfMetres.Z * perMetre };
    }

    /// <summary>Where a local point lies in the world, given the task's centre and orientation.</summary>
    public static Vector3d ToWorld(Vector3d centre, Matrix3f orientation, Vector3d local) => centre + orientation.Transposed().Transform(local);
}
