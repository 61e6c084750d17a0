using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// What one entry of the visibility sweep needs in order to be decided, and the two
/// switches that decide whether it is registered where it is drawn.
/// Each key is its own: two keys are equal only when they are the same instance.
/// </summary>
public sealed record Igi2VisibilityKey(
    Igi2VisibilityKind Kind, int LevelId, string Model, Vector3d Position, int Room, Vector3d Centre, float Radius)
{
    /// <summary>Whether the object is registered in its room's list.</summary>
    public bool RegistersInRooms { get; init; }

    /// <summary>Whether the object is drawn without the room test.</summary>
    public bool SkipsRoomTest { get; init; }

    /// <summary>
    /// Reference identity lets two entries with the same fields be tracked as separate entries in
    /// sets and dictionaries.
    /// </summary>
    public bool Equals(Igi2VisibilityKey? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
