using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>The footing the level knows where it is split into multiple areas.</summary>
public interface IIgi2GraphFooting
{
    /// <summary>Whether a footing ground is interior to this location.</summary>
    bool TryGetFooting(Vector3d from, WorldIntersection ground, out float light);
}
