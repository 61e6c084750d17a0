using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>One retail helicopter ground contact.</summary>
public sealed class RetailHeliSkid {
    /// <summary>
    /// Stores a skid tip in the body frame with its travel and bottom-out limits, which stay fixed.
    /// </summary>
    public RetailHeliSkid(Vector3d local, float travel, float bottomOut) {
        Local = local;
        Travel = travel;
        BottomOut = bottomOut;
    }

    /// <summary>Tip position in the body's own frame.</summary>
    public Vector3d Local { get; }

    /// <summary>
    /// Suspension travel allowed at this tip.
    /// </summary>
    public float Travel { get; }

    /// <summary>
    /// Limit at which the skid bottoms out.
    /// </summary>
    public float BottomOut { get; }

    /// <summary>The tip's current position.</summary>
    public Vector3d World { get; set; }
}
