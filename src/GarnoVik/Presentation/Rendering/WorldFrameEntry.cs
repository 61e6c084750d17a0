using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Per-frame record for one placement's draw. Skip is checked first, and a skipped entry draws
/// nothing even when WasDestroyed is set.
/// </summary>
internal struct WorldFrameEntry
{
    /// <summary>Declared-but-not-loaded placement whose resource WLT is absent or undecodable: render nothing.
    /// Precedence: <see cref="WasDestroyed"/>.</summary>
    public bool Skip;
    /// <summary>Damaged object leaving the retained world this tick (debris pool additions). Render gone.</summary>
    public bool WasDestroyed;
    /// <summary>
    /// Variant, Clip and Rotor are only read for entries that are not skipped.
    /// </summary>
    public int Variant;
    public bool HasRotor;
    public bool IsRotor;  // true when this entry is the rotor blades sub-draw
    public bool Moving;
    public ViewClip? Clip;
    public ResolvedWorldModel Model;
    public WorldPlacement Displayed;
    public Vector3d Position;
    public Matrix3f Orientation;
    public RotorDrawState Rotor;
}
