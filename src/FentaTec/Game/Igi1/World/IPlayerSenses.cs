using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>What a touch of damage makes the player see and hear: the shake,
/// the flash, the blow, the grunt.</summary>
public interface IPlayerSenses
{
    void Grunt();
    void Blow();
    /// <summary>The hit shake.</summary>
    void HitShake();
    /// <summary>
    /// The shake's size in units and radians, for the given number of ticks.
    /// </summary>
    void Shake(float positionUnits, float angleRadians, int ticks);
    /// <summary>The flash, toward the blow.</summary>
    void FlashFrom(Vector3f travel);
    /// <summary>Four at the corners.</summary>
    void FlashCorners();
    /// <summary>One at the center.</summary>
    void FlashCentre();
    /// <summary>A sound definition by name.</summary>
    void Sound(string definition);
    /// <summary>
    /// Called with the fall that ended the player's life.
    /// </summary>
    void Died(in PlayerFall fall);
    /// <summary>
    /// Called when the player is brought back after Died.
    /// </summary>
    void Revived();
    /// <summary>The momentum's shove. Does nothing by default.</summary>
    void Shoved(float x, float y) { }
}
