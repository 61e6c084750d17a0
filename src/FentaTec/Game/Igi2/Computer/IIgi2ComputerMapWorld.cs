using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.Computer;

/// <summary>The live world the computer draws from and acts on.</summary>
public interface IIgi2ComputerMapWorld
{
    /// <summary>The ground straight below a point, if within the given reach.</summary>
    Vector3d? GroundBelow(Vector3d from, double distance);

    /// <summary>Traces the segment, reporting where it stopped, whether the shot got through, and what it hit.</summary>
    (Vector3d End, bool Clear, IIgi2CameraTarget? Hit) Trace(Vector3d start, Vector3d finish);

    /// <summary>A player's body, by client.</summary>
    IIgi2CameraTarget? Task(int id);

    /// <summary>Every player body the match has to place.</summary>
    IEnumerable<(Vector3d Position, IIgi2CameraTarget Task)> Humans { get; }

    /// <summary>Sets off any remote mine within reach of a point.</summary>
    bool DetonateRemoteMine(Vector3d at, double reachSquared);
}
