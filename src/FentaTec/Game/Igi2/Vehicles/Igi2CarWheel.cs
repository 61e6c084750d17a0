using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>
/// One of a <see cref="Igi2VehicleBase"/>'s four wheels (Task_Car_Wheel).
/// </summary>
public sealed class Igi2CarWheel
{
    /// <summary>
    /// Whether the wheel is still fitted; contact and suspension are computed only for fitted wheels.
    /// </summary>
    public bool IsAttached { get; set; }

    /// <summary>
    /// Whether the suspension line found the ground this frame.
    /// </summary>
    public bool IsContact { get; set; }

    /// <summary>
    /// The surface normal under the wheel, in the car's own frame.
    /// </summary>
    public Vector3f ContactNormal { get; set; }

    /// <summary>
    /// Where the suspension line met the ground, in the car's own frame.
    /// </summary>
    public Vector3f ContactPoint { get; set; }

    /// <summary>
    /// The wheel's attachment to the car, or <c>null</c> until the TrackCar file has supplied one.
    /// </summary>
    public MefAttachment? Attachment { get; set; }

    /// <summary>
    /// The wheel model name (<c>WheelModel1</c>).
    /// </summary>
    public string Model { get; set; }

    /// <summary>
    /// The wheel's radius, in world units.
    /// </summary>
    public float Radius { get; set; }

    /// <summary>
    /// Camber: the wheel's lean about the axle.
    /// </summary>
    public double Roll { get; set; }

    /// <summary>
    /// Wheel speed about its axle, in radians.
    /// </summary>
    public double SpinRate { get; set; }

    /// <summary>
    /// Steer angle about vertical.
    /// </summary>
    public double Steer { get; set; }
}
