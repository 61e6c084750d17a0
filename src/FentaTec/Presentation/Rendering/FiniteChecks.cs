using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Guards for geometry built from simulation values: a vertex with a NaN or infinite coordinate is
/// dropped rather than sent to the device.
/// </summary>
internal static class FiniteChecks
{
    /// <summary>True when every component of <paramref name="value"/> is a finite number.</summary>
    public static bool IsFinite(Vector3f value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
