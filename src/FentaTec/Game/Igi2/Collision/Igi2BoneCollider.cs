using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A character's collision, whose line traces run through its bones.
/// </summary>
public sealed class Igi2BoneCollider : IWorldCollider
  {
    /// <summary>Creates the collision of a boned body.</summary>
    /// <param name="owner">What a hit on the collider reports as struck.</param>
    /// <param name="body">The body whose posed bones the traces run through.</param>
    public Igi2BoneCollider(object owner, IIgi2BonedBody body) {
      Owner = owner ?? throw new ArgumentNullException(nameof(owner));
      Body = body ?? throw new ArgumentNullException(nameof(body));
    }

    /// <inheritdoc/>
    public object Owner { get; }

    /// <summary>The body whose posed bones the traces run through.</summary>
    public IIgi2BonedBody Body { get; }

    /// <summary>The collision group of characters.</summary>
    public uint Group => Igi2CollisionWorld.HumanGroup;

    /// <inheritdoc/>
    public void NextZ(WorldLineTrace trace) {
    }

    /// <inheritdoc/>
    public void TraceLines(WorldLineTrace trace) {
      // Line traces are handed to the bone trace, which walks this character's posed bones.
      Igi2BoneTrace.Trace(this, trace);
    }
  }
