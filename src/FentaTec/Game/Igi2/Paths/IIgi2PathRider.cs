using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Paths;

/// <summary>A task that can ride an animation-driven spline path.</summary>
public interface IIgi2PathRider
{
    /// <summary>Where the rider stands, in metres.</summary>
    Vector3d CurrentPosition { get; }

    /// <summary>Writes the rider's placement from the ride transform.</summary>
    void Ride(Vector3d position, IReadOnlyList<float> orientation, int tick);

    /// <summary>Attaches the rider to the task, which asks it to take the path's updates.</summary>
    void Connect(Igi2SplinePathGuideTask guide);
}
