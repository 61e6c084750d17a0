using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
namespace FentaTec.Game.Igi1.Player;
/// <summary>
/// Places a squad member's camera at a distance behind the locally controlled character, sharing its view origin and aiming where it aims.
/// </summary>
/// <remarks>
/// The camera sits back, up and to the right of the eye. A wall between the eye and that
/// spot pulls it in, keeping a small clearance off the wall.
/// </remarks>
public sealed class TeammateView
{
    private const double BackMetres = 1.6;
    private const double UpMetres = 0.3;
    private const double RightMetres = 0.45;
    private const double KeepOffMetres = 0.2;
    private const double UnitsPerMetre = 4096;
    private (Vector3d Position, float Yaw, float Pitch) _previous, _current;
    public bool IsActive { get; private set; }
    /// <summary>Takes it on where it is, so a jump between frames does not draw across them.</summary>
    public void Follow(Vector3d eye, float yaw, float pitch)
    {
        // 16384 units is 4 metres at 4096 units per metre.
        const double teleportInUnits = 16384;
        var jumped = !IsActive || Vector3d.Distance(eye, _current.Position) > teleportInUnits;
        // After a jump, both ends of the blend are the new spot, so nothing is drawn in between.
        _previous = jumped ? (eye, yaw, pitch) : _current;
        _current = (eye, yaw, pitch);
        IsActive = true;
    }
    public void Reset() => IsActive = false;
    /// <summary>The squad member's camera for a fraction of a tick between ticks.</summary>
    /// <remarks>
    /// An angle is shortest between the two angles rather than straight between their values,
    /// so one a turn past the top produces a step around it rather than one all the way round.
    /// The pitch is not wrapped.
    /// </remarks>
    public Camera3D Present(float alpha, WorldRayCast? walls)
    {
        var at = _previous.Position + (_current.Position - _previous.Position) * (double)alpha;
        // IEEERemainder keeps the turn within -pi to pi. For example, going from 3.0 to -3.0 is a
        // step of about +0.28, not -6.0.
        var turn = MathF.IEEERemainder(_current.Yaw - _previous.Yaw, MathF.PI * 2);
        var yaw = _previous.Yaw + turn * alpha;
        var pitch = float.Lerp(_previous.Pitch, _current.Pitch, alpha);
        var orientation = Camera3D.LookRotation(yaw, pitch);
        var metres = WorldScene.ToMetres(at);
        var forward = new Vector3d(orientation.M31, orientation.M32, orientation.M33);
        var right = new Vector3d(orientation.M11, orientation.M12, orientation.M13);
        // The spot sits 1.6 m behind the eye, 0.45 m to its right and 0.3 m up.
        var point = metres - forward * BackMetres + right * RightMetres + new Vector3d(0, 0, UpMetres);
        // Pulled in short of a wall between the eye and the spot.
        var position = point;
        var where = default(WorldRayHit);
        // The cast runs in map units, from the eye to the spot.
        if (walls is not null && walls(at, WorldScene.ToUnits(point), out where))
        {
            var distance = Vector3d.Distance(metres, point);
            // For example, a hit 4096 units off is 1 m, which leaves 0.8 m after the clearance.
            // Never below zero.
            var limit = Math.Max(0, where.Distance / UnitsPerMetre - KeepOffMetres);
            // The wall can only pull the camera in, never push it out.
            if (limit < distance) position = metres + (point - metres) * (limit / distance);
        }
        return new(position, orientation);
    }
}
