using FentaTec.Core.Numerics;

namespace FentaTec.Audio;

/// <summary>
/// Where the listener hears from.
/// </summary>
public readonly record struct AudioListenerState
{
    /// <summary>The listener's position in metres.</summary>
    public Vector3d Position { get; init; }

    /// <summary>
    /// World-from-listener rotation: column 1 is the listener's right,
    /// column 2 what it faces and column 3 its up.
    /// </summary>
    public Matrix3f Orientation { get; init; }

    /// <summary>World units per <em>second</em>, for Doppler.</summary>
    public Vector3f Velocity { get; init; }

    /// <summary>The silent-game default: at the origin, with the identity orientation, not moving.</summary>
    public static AudioListenerState Default => new()
    {
        Position = Vector3d.Zero,
        Orientation = Matrix3f.Identity,
        Velocity = default
    };

    /// <summary>
    /// These read the columns, so they are world-space directions only if Orientation is
    /// world-from-listener.
    /// </summary>
    public Vector3f Forward => Orientation.Column2;
    public Vector3f Up => Orientation.Column3;
    public Vector3f Right => Orientation.Column1;

    /// <summary>
    /// The listener state for a view matrix.
    /// </summary>
    /// <param name="positionMetres">The eye's position in metres.</param>
    /// <param name="worldToView">
    /// The view rotation; the velocity is left at zero.
    /// </param>
    public static AudioListenerState FromViewRotation(
        Vector3d positionMetres, Matrix3f worldToView) =>
        new()
        {
            Position = positionMetres,
            // The view's right, forward and up rows become the result's columns.
            Orientation = Matrix3f.FromRows(
                worldToView.Row1,
                worldToView.Row3,
                worldToView.Row2).Transposed()
        };
}
