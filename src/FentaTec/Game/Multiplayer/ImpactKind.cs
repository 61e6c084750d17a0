namespace FentaTec.Game.Multiplayer;

/// <summary>
/// What a replicated impact is (<see cref="ReplicatedImpact"/>); sent in three bits, so there are at
/// most eight kinds. Only a <see cref="Blast"/> carries a blast kind, radius and falloff.
/// </summary>
public enum ImpactKind
{
    /// <summary>A round striking a surface.</summary>
    Surface,
    /// <summary>A round striking flesh.</summary>
    Blood,
    /// <summary>A round replayed for a partner's view.</summary>
    Bullet,
    Blast,
    /// <summary>The sound of an explosion, with no blast to replay.</summary>
    Explosion,
    Ricochet,
    MineArmed,
    GrenadeBounce,
}
