using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A character's collision, whose line traces run through its bones.
/// </summary>
public sealed class Igi2BoneCollider : IWorldCollider
  {
    /// <inheritdoc/>
    public void NextZ(WorldLineTrace trace) {
    }

    /// <inheritdoc/>
    public void TraceLines(WorldLineTrace trace) {
      // Line traces are handed to the bone trace, which walks this character's posed bones.
      Igi2BoneTrace.Trace(this, trace);
    }
  }
