using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// One tracer still on screen, whether the shot that started it is still in
/// flight or not.
/// </summary>
public sealed class GunShotTracer
{
    public required Vector3d Start { get; init; }

    public required Vector3d End { get; init; }

    /// <summary>
    /// StartDistance and EndDistance lie along the shot line between Start and End; Range is the
    /// length that line covers.
    /// </summary>
    public float StartDistance { get; init; }

    public float EndDistance { get; init; }

    public float Range { get; init; }

    public required AmmoType Ammunition { get; init; }

    public object? Shooter { get; init; }

    /// <summary>
    /// Counted down by the caller while the tracer stays on screen.
    /// </summary>
    public int Life { get; set; }
}
