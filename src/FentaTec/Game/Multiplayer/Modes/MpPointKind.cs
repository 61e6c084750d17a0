namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>What a mode's <see cref="MpPoint"/> is for.</summary>
public enum MpPointKind
{
    /// <summary>A site where the bomb is planted.</summary>
    BombSite,
    /// <summary>Where a team may buy its loadout.</summary>
    BuyZone,
}
