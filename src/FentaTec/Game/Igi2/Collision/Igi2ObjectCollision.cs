using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// Which collision owners a rigid trace passes through: every <see cref="Igi2Human"/>, and wires and
/// pickups while nothing holds them (depth 0).
/// </summary>
public static class Igi2ObjectCollision
{
    private static readonly System.Collections.Generic.HashSet<string> Through = new(System.StringComparer.Ordinal)
    {
        "Wire", "GunPickup", "AmmoPickup", "GenericPickup",
    };

    public static bool PassesThrough(object owner)
    {
        // Humans are passed through whatever their depth or type name.
        if (owner is Igi2.Humans.Igi2Human)
        {
            return true;
        }
        // Names match by exact, case-sensitive comparison; an attached owner (depth 1) of these
        // types still blocks.
        return owner is Igi2CollisionOwner { Depth: 0, TypeName: var type } && Through.Contains(type);
    }
}
