using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>A CrashGlass_Static pane independent of its MEF visual object.</summary>
public sealed class RetailGlassPane(GameTask owner, Vector3d positionUnits) {
    /// <summary>
    /// Task the pane belongs to.
    /// </summary>
    public GameTask Owner { get; } = owner;

    /// <summary>MEF visual origin.</summary>
    public Vector3d PositionUnits { get; } = positionUnits;

    /// <summary>
    /// Only this flag changes, and the MEF object's state is separate from it.
    /// </summary>
    public bool IsBroken { get; set; }
}
