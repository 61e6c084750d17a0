using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.World;

/// <summary>A hit's shove: onto the player's body, then to the
/// senses.</summary>
internal static class HarmedPlayerBody
{
    public static void Shove(this IHarmedPlayer target, FentaTec.Game.Igi1.Player.PlayerCamera rig, float x, float y)
    {
        // The body takes the shove before the senses hear about it, so a sense sees the body
        // already moved.
        rig.Body.AddHitShove(x, y);
        target.Senses.Shoved(x, y);
    }
}
